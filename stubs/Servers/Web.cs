// Stand-in for the game's web servers: login, registration, name check, news, public
// profile, match results and the launcher's update files, answered by path whatever host
// the URL names.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

static class Web
{
    public static string DataDir;
    public const string DefaultNews = "Welcome!\n\nGuards protect the treasure, thieves try to steal it and escape. Have fun!";

    public static HttpResponse Handle(HttpRequest req)
    {
        switch (req.Path)
        {
            case "/games/ogat/login": return new HttpResponse(Login(req));
            case "/games/ogat/register":
                string err = Accounts.Register(req.Get("u"), req.Get("p"), req.Get("e"));
                return new HttpResponse(err == null ? "ok" : "err|" + err);
            case "/games/ogat/uc":
                string nameErr = Accounts.NameError(req.Get("u"));
                if (nameErr != null) return new HttpResponse("err|" + nameErr);
                lock (Accounts.Lock) return new HttpResponse(Accounts.Find(Accounts.Load(), req.Get("u")) == null ? "ok" : "taken");
            case "/OGAT_news":
                string news = Path.Combine(DataDir, "news.txt");
                if (!File.Exists(news)) File.WriteAllText(news, DefaultNews);
                return new HttpResponse(File.ReadAllText(news));
            case "/OGAT_profile":
                Account a;
                lock (Accounts.Lock) a = Accounts.Find(Accounts.Load(), req.Get("u"));
                return new HttpResponse(a == null ? "err" : Profile(a, null));
            case "/games/ogat/mr": return new HttpResponse(MatchResults(req.Get("mr")));
        }
        return Update(req.Path);
    }

    // u,p: the game's login form; ku,kui,gat: the web portal's (KongregateAPI), whose first
    // login makes the account.
    static string Login(HttpRequest req)
    {
        string portal = req.Get("kui");
        if (req.Get("ku") != string.Empty && portal != string.Empty && req.Get("gat") != string.Empty)
        {
            lock (Accounts.Lock)
                if (Accounts.Find(Accounts.Load(), req.Get("ku")) == null) Accounts.Register(req.Get("ku"), string.Empty, string.Empty, portal);
        }
        Account a;
        lock (Accounts.Lock) a = Accounts.Find(Accounts.Load(), req.Get(portal != string.Empty ? "ku" : "u"));
        if (a == null) return "err";
        if (portal != string.Empty ? a.Kong != portal : !Accounts.CheckPassword(a, req.Get("p"))) return "err";
        return Profile(a, Accounts.NewToken(a));
    }

    // The profile XML UserProfile.loadFromServerXML reads; t only for the owner's login.
    static string Profile(Account a, string token)
    {
        XElement p = new XElement("p");
        if (token != null) p.Add(new XElement("t", token));
        p.Add(new XElement("u", a.Name), new XElement("uid", a.Uid), new XElement("xp", a.Xp), new XElement("lv", a.Level),
            new XElement("npg", a.PlaysGuard), new XElement("npt", a.PlaysThief), new XElement("nwg", a.WinsGuard),
            new XElement("nwt", a.WinsThief), new XElement("clan", a.Clan), new XElement("rt", a.Rating), new XElement("cd", a.Created));
        return p.ToString(SaveOptions.DisableFormatting);
    }

    // Match.getResultsXML: <r><h uid st/><p uid pst sc t [leaver]/>...</r>. The host's st is its
    // login token ("guest" for a dedicated server or a guest host); each player counts when pst
    // is the hash of one of its logins' tokens. Answers /res/u rows for the counted players
    // still in the match (the host looks each row up among its players).
    static string MatchResults(string xml)
    {
        XElement r;
        try { r = XElement.Parse(xml); } catch (Exception) { return "err"; }
        XElement h = r.Element("h");
        if (r.Name != "r" || h == null) return "err";
        string st = (string)h.Attribute("st") ?? string.Empty;
        lock (Accounts.Lock)
        {
            List<Account> all = Accounts.Load();
            if (st != "guest")
            {
                string owner = Accounts.TokenOwner(st);
                Account host = owner == null ? null : Accounts.Find(all, owner);
                if (host == null || host.Uid.ToString() != (string)h.Attribute("uid")) return "err";
            }
            var rows = new List<(Account a, int team, int score, bool leaver)>();
            foreach (XElement p in r.Elements("p"))
            {
                Account a = all.FirstOrDefault(x => x.Uid.ToString() == (string)p.Attribute("uid"));
                string team = (string)p.Attribute("t");
                if (a == null || (team != "0" && team != "1") || rows.Any(x => x.a == a)) continue;
                if (!Accounts.PublicTokens(a.Name).Contains((string)p.Attribute("pst") ?? string.Empty)) continue;
                rows.Add((a, int.Parse(team), (string)p.Attribute("sc") == "1" ? 1 : 0, (string)p.Attribute("leaver") == "1"));
            }
            XElement res = new XElement("res");
            double[] avg = new double[2];
            for (int t = 0; t < 2; t++)
                avg[t] = rows.Where(x => x.team == t).Select(x => (double)x.a.Rating).DefaultIfEmpty(double.NaN).Average();
            foreach (var row in rows)
            {
                Account a = row.a;
                double other = double.IsNaN(avg[1 - row.team]) ? avg[row.team] : avg[1 - row.team];
                double expected = 1.0 / (1.0 + Math.Pow(10, (other - avg[row.team]) / 400.0));
                a.Rating = Math.Max(0, (int)Math.Round(a.Rating + 32 * (row.score - expected)));
                if (row.team == 0) { a.PlaysGuard++; a.WinsGuard += row.score; }
                else { a.PlaysThief++; a.WinsThief += row.score; }
                a.Xp += row.leaver ? 0 : 10 + 20 * row.score;
                a.Level = 1 + a.Xp / 100;
                if (!row.leaver)
                    res.Add(new XElement("u", new XAttribute("u", a.Name), new XAttribute("npg", a.PlaysGuard), new XAttribute("npt", a.PlaysThief),
                        new XAttribute("nwg", a.WinsGuard), new XAttribute("nwt", a.WinsThief), new XAttribute("rt", a.Rating)));
            }
            Accounts.Save(all);
            return res.ToString(SaveOptions.DisableFormatting);
        }
    }

    // UniPatcher.Updater: GET /PLATFORM/CHANNEL/filelist.txt.gz and /PLATFORM/CHANNEL/NAME.upd,
    // all served from DATA/updates/ whatever the platform and channel.
    static HttpResponse Update(string path)
    {
        string[] parts = path.Split('/', 4);
        if (parts.Length < 4 || parts[1] == string.Empty || parts[2] == string.Empty) return null;
        string dir = Path.GetFullPath(Path.Combine(DataDir, "updates"));
        Directory.CreateDirectory(dir);
        if (parts[3] == "filelist.txt.gz") return new HttpResponse(Gzip(Encoding.UTF8.GetBytes(FileList(dir))), "application/gzip");
        if (!parts[3].EndsWith(".upd")) return null;
        string file = Path.GetFullPath(Path.Combine(dir, parts[3].Substring(0, parts[3].Length - 4)));
        if (!file.StartsWith(dir + "/") || !File.Exists(file) || Skipped(file)) return null;
        return new HttpResponse(Gzip(File.ReadAllBytes(file)), "application/octet-stream");
    }

    // <filelist><f n="/relative/name" h="md5 hex" s="size" ch="md5 hex of the .upd" cs=".upd size"/>...</filelist>,
    // no XML declaration (the client reads the document's first node). Files the client's own
    // scan skips are left out.
    static string FileList(string dir)
    {
        XElement list = new XElement("filelist");
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            if (Skipped(file)) continue;
            byte[] data = File.ReadAllBytes(file), gz = Gzip(data);
            list.Add(new XElement("f", new XAttribute("n", "/" + Path.GetRelativePath(dir, file).Replace('\\', '/')),
                new XAttribute("h", Md5(data)), new XAttribute("s", data.Length), new XAttribute("ch", Md5(gz)), new XAttribute("cs", gz.Length)));
        }
        return list.ToString(SaveOptions.DisableFormatting);
    }

    static bool Skipped(string f)
    {
        string n = f.Replace('\\', '/');
        return n.EndsWith("/output_log.txt") || n.EndsWith("/filelist.txt") || n.EndsWith(".DS_Store") || n.EndsWith(".old") || n.EndsWith(".upd");
    }

    static string Md5(byte[] data) { return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant(); }

    static byte[] Gzip(byte[] data)
    {
        // GZipStream writes nothing at all for no input: the gzip of an empty file, by hand.
        if (data.Length == 0) return new byte[] { 0x1f, 0x8b, 8, 0, 0, 0, 0, 0, 0, 0xff, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        MemoryStream ms = new MemoryStream();
        using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }
}
