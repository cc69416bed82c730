// Stand-in for a UPnP home router (an Internet Gateway Device), run inside the `router`
// network namespace: answers SSDP M-SEARCH on UDP 1900, serves its device description and
// takes WANIPConnection:1 AddPortMapping calls, appending each mapping to a file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

static class Router
{
    const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    const string Uuid = "uuid:6f677461-0000-4000-8000-0a4d00000001";
    static string baseUrl, mappingsFile;
    static readonly object Lock = new object();

    public static void Run(IPAddress ip, int httpPort, string mappings)
    {
        baseUrl = "http://" + ip + ":" + httpPort;
        mappingsFile = mappings;
        Directory.CreateDirectory(Path.GetDirectoryName(mappingsFile));
        Http.Serve(ip, httpPort, Handle);
        UdpClient udp = new UdpClient(new IPEndPoint(ip, 1900));
        Console.WriteLine("SSDP on " + ip + ":1900, mappings in " + mappingsFile);
        while (true)
        {
            IPEndPoint from = null;
            string msg = Encoding.ASCII.GetString(udp.Receive(ref from));
            if (!msg.StartsWith("M-SEARCH * HTTP/1.1", StringComparison.OrdinalIgnoreCase)) continue;
            string st = msg.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(3).Trim()).FirstOrDefault() ?? string.Empty;
            if (st != "ssdp:all" && st != "upnp:rootdevice" && st != Uuid && !st.StartsWith("urn:schemas-upnp-org:")) continue;
            if (st == "ssdp:all") st = "upnp:rootdevice";
            Console.WriteLine("SSDP M-SEARCH " + st + " from " + from);
            // LOCATION is not the last line: the game's client reads a 1024-byte buffer whose tail is NULs.
            string reply = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + baseUrl + "/rootDesc.xml\r\n" +
                "SERVER: Linux/1.0 UPnP/1.0 RouterStandIn/1.0\r\nST: " + st + "\r\nUSN: " + Uuid + "::" + st + "\r\n\r\n";
            byte[] b = Encoding.ASCII.GetBytes(reply);
            udp.Send(b, b.Length, from);
        }
    }

    static HttpResponse Handle(HttpRequest req)
    {
        if (req.Path == "/rootDesc.xml") return new HttpResponse(Encoding.UTF8.GetBytes(Description()), "text/xml; charset=\"utf-8\"");
        // The SCPD and event URLs that Description names (/WANIPCn.xml, /evt/IPConn) are not
        // served here, unlike on a UPnP router.
        if (req.Path != "/ctl/IPConn") return null;
        string action;
        req.Headers.TryGetValue("SOAPAction", out action);
        action = (action ?? string.Empty).Trim('"');
        // Every call other than a POST of AddPortMapping gets fault 401 here. The
        // WANIPConnection:1 service of a UPnP Internet Gateway Device also answers actions such as
        // GetExternalIPAddress and DeletePortMapping.
        if (req.Method != "POST" || action != Service + "#AddPortMapping") return Fault(401, "Invalid Action");
        XElement call;
        try { call = XElement.Parse(Encoding.UTF8.GetString(req.Body)).Descendants().First(e => e.Name.LocalName == "AddPortMapping"); }
        catch (Exception) { return Fault(402, "Invalid Args"); }
        Func<string, string> arg = n => call.Elements().Where(e => e.Name.LocalName == n).Select(e => e.Value.Trim()).FirstOrDefault();
        int ext, inPort, lease;
        IPAddress client;
        string proto = arg("NewProtocol");
        if (!int.TryParse(arg("NewExternalPort"), out ext) || !int.TryParse(arg("NewInternalPort"), out inPort) || !int.TryParse(arg("NewLeaseDuration") ?? "0", out lease)
            || ext < 1 || ext > 65535 || inPort < 1 || inPort > 65535 || (proto != "TCP" && proto != "UDP")
            || !IPAddress.TryParse(arg("NewInternalClient") ?? string.Empty, out client))
            return Fault(402, "Invalid Args");
        lock (Lock)
        {
            // A port already mapped to another machine is a conflict; the same machine may map it again.
            string target = client + ":" + inPort;
            foreach (string l in File.Exists(mappingsFile) ? File.ReadAllLines(mappingsFile) : new string[0])
            {
                string[] f = l.Split('\t');
                if (f.Length > 3 && f[1] == proto && f[2] == ext.ToString() && f[3] != target) return Fault(718, "ConflictInMappingEntry");
            }
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\t" + proto + "\t" + ext + "\t" + target + "\t" +
                (arg("NewEnabled") ?? "1") + "\t" + lease + "\t" + (arg("NewPortMappingDescription") ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ');
            // Mappings are only ever appended. The lease duration is written down, but nothing
            // removes an entry when it runs out, whereas a UPnP router drops the mapping at the
            // end of its lease.
            File.AppendAllText(mappingsFile, line + "\n");
            Console.WriteLine("UPnP AddPortMapping " + line);
        }
        return new HttpResponse(Encoding.UTF8.GetBytes(Envelope("<u:AddPortMappingResponse xmlns:u=\"" + Service + "\"/>")), "text/xml; charset=\"utf-8\"");
    }

    static string Envelope(string body)
    {
        return "<?xml version=\"1.0\"?>\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + body + "</s:Body></s:Envelope>\n";
    }

    static HttpResponse Fault(int code, string text)
    {
        string body = "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" +
            code + "</errorCode><errorDescription>" + text + "</errorDescription></UPnPError></detail></s:Fault>";
        return new HttpResponse(Encoding.UTF8.GetBytes(Envelope(body)), "text/xml; charset=\"utf-8\"", 500);
    }

    // No URLBase (it is optional): the control URL is relative to the LOCATION's host.
    static string Description()
    {
        return "<?xml version=\"1.0\"?>\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n<specVersion><major>1</major><minor>0</minor></specVersion>\n" +
            "<device>\n<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>\n" +
            "<friendlyName>Home router stand-in</friendlyName><manufacturer>stubs/Servers</manufacturer><modelName>RouterStandIn</modelName><UDN>" + Uuid + "</UDN>\n" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><friendlyName>WAN device</friendlyName>\n" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><friendlyName>WAN connection</friendlyName>\n" +
            "<serviceList><service><serviceType>" + Service + "</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
            "<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>\n" +
            "</device></deviceList></device></deviceList>\n</device>\n</root>\n";
    }
}
