/*
 * Holds a player's identity, play and win counts, xp, level and rating, and converts them to and
 * from XML. loadFromServerXML fills the full profile, including the session token, from a server
 * reply. serializePublicXML writes a subset that carries the token's SHA-1 hash in place of the
 * token, and deserializePublicXML reads exactly that subset back. The counts live in SafeInt
 * wrappers and are reached through plain int properties.
 */
using UnityEngine;
using System.Xml;

public class UserProfile : MonoBehaviour
{
    // user ID
    public bool isKongregateUser = false;
    public string username = string.Empty;
    public string uid = string.Empty;
    // playing authentication token, used to access protected APIs
    public string session_token = string.Empty;
    // hash of session_token, visibile by other players
    public string public_session_token = string.Empty;

    // play/win count, protected to prevent overwriting
    [SerializeField]
    SafeInt _nPlays_guard = new SafeInt(-1);
    [SerializeField]
    SafeInt _nPlays_thief = new SafeInt(-1);
    [SerializeField]
    SafeInt _nWins_guard = new SafeInt(-1);
    [SerializeField]
    SafeInt _nWins_thief = new SafeInt(-1);

    [SerializeField]
    SafeInt _xp = new SafeInt(0);
    [SerializeField]
    SafeInt _level = new SafeInt(0);

    // glicko rating
    [SerializeField]
    SafeInt _rating = new SafeInt(0);

    public string clan = string.Empty;
    public string creationDate = string.Empty;

    public int nPlays_guard
    {
        get
        {
            return _nPlays_guard.val;
        }
        set
        {
            _nPlays_guard.val = value;
        }
    }

    public int nPlays_thief
    {
        get
        {
            return _nPlays_thief.val;
        }
        set
        {
            _nPlays_thief.val = value;
        }
    }

    public int nWins_guard
    {
        get
        {
            return _nWins_guard.val;
        }
        set
        {
            _nWins_guard.val = value;
        }
    }

    public int nWins_thief
    {
        get
        {
            return _nWins_thief.val;
        }
        set
        {
            _nWins_thief.val = value;
        }
    }

    public int xp
    {
        get { return _xp.val; }
        set { _xp.val = value; }
    }
    public int level
    {
        get { return _level.val; }
        set { _level.val = value; }
    }

    public int rating
    {
        get { return _rating.val; }
        set { _rating.val = value; }
    }

    /// <summary>
    /// Totals over both teams; before any load, the -1 defaults give -2.
    /// </summary>
    public int nWins { get { return nWins_guard + nWins_thief; } }
    public int nPlays { get { return nPlays_guard + nPlays_thief; } }

    /// <summary>
    /// Expects a root p with children u, uid, xp, lv, npg, npt, nwg, nwt, clan and rt, plus
    /// optional t and cd. Any other missing child makes SelectSingleNode return null and the
    /// InnerText access throw, and a non-numeric count makes int.Parse throw; fields assigned
    /// before the failure keep their new values.
    /// </summary>
    public void loadFromServerXML(string xmlData)
    {
        XmlDocument xmlDoc = new XmlDocument();
        // A null resolver stops the parser from fetching external resources that the XML refers
        // to.
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(xmlData);

        // session token might be not present
        if(xmlDoc.SelectSingleNode("/p/t") != null)
        {
            session_token = xmlDoc.SelectSingleNode("/p/t").InnerText;
            // Recomputed whenever a token arrives, so the public hash always matches the stored
            // token.
            public_session_token = Utils.CreateSha1Hash(session_token);
        }

        username = xmlDoc.SelectSingleNode("/p/u").InnerText;
        uid = xmlDoc.SelectSingleNode("/p/uid").InnerText;
        xp = int.Parse(xmlDoc.SelectSingleNode("/p/xp").InnerText);
        level = int.Parse(xmlDoc.SelectSingleNode("/p/lv").InnerText);
        nPlays_guard = int.Parse(xmlDoc.SelectSingleNode("/p/npg").InnerText);
        nPlays_thief = int.Parse(xmlDoc.SelectSingleNode("/p/npt").InnerText);
        nWins_guard = int.Parse(xmlDoc.SelectSingleNode("/p/nwg").InnerText);
        nWins_thief = int.Parse(xmlDoc.SelectSingleNode("/p/nwt").InnerText);
        clan = xmlDoc.SelectSingleNode("/p/clan").InnerText;
        rating = int.Parse(xmlDoc.SelectSingleNode("/p/rt").InnerText);

        if (xmlDoc.SelectSingleNode("/p/cd") != null)
        {
            creationDate = xmlDoc.SelectSingleNode("/p/cd").InnerText;
        }
    }

    /// <summary>
    /// Values go in as text nodes, so markup characters in a name or clan are escaped rather than
    /// parsed.
    /// </summary>
    private void xmlAppend(XmlDocument doc, XmlElement parent, string name, string val)
    {
        XmlElement el = doc.CreateElement(name);
        el.AppendChild(doc.CreateTextNode(val));
        parent.AppendChild(el);
    }

    /// <summary>
    /// xp and creationDate are not written, and pst carries the hash rather than the token; the
    /// tags match exactly what deserializePublicXML reads.
    /// </summary>
    public string serializePublicXML()
    {
        XmlDocument doc = new XmlDocument();

        XmlElement root = doc.CreateElement("p");
        doc.AppendChild(root);

        xmlAppend(doc, root, "pst", public_session_token);

        xmlAppend(doc, root, "u", username);
        xmlAppend(doc, root, "uid", uid);
        xmlAppend(doc, root, "lv", level.ToString());
        xmlAppend(doc, root, "npg", nPlays_guard.ToString());
        xmlAppend(doc, root, "npt", nPlays_thief.ToString());
        xmlAppend(doc, root, "nwg", nWins_guard.ToString());
        xmlAppend(doc, root, "nwt", nWins_thief.ToString());
        xmlAppend(doc, root, "clan", clan);
        xmlAppend(doc, root, "rt", rating.ToString());

        // No declaration node is added, so the result is just the element markup, e.g.
        // <p><pst>…</pst><u>…</u>…</p>.
        return doc.InnerXml;
    }

    /// <summary>
    /// Leaves session_token, xp and creationDate untouched; a missing tag or non-numeric value
    /// throws as in loadFromServerXML.
    /// </summary>
    public void deserializePublicXML(string xmlData)
    {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(xmlData);

        username = xmlDoc.SelectSingleNode("/p/u").InnerText;
        uid = xmlDoc.SelectSingleNode("/p/uid").InnerText;
        public_session_token = xmlDoc.SelectSingleNode("/p/pst").InnerText;
        level = int.Parse(xmlDoc.SelectSingleNode("/p/lv").InnerText);
        nPlays_guard = int.Parse(xmlDoc.SelectSingleNode("/p/npg").InnerText);
        nPlays_thief = int.Parse(xmlDoc.SelectSingleNode("/p/npt").InnerText);
        nWins_guard = int.Parse(xmlDoc.SelectSingleNode("/p/nwg").InnerText);
        nWins_thief = int.Parse(xmlDoc.SelectSingleNode("/p/nwt").InnerText);
        clan = xmlDoc.SelectSingleNode("/p/clan").InnerText;
        rating = int.Parse(xmlDoc.SelectSingleNode("/p/rt").InnerText);
    }
}
