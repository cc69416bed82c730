// Stand-in plumbing for the game's web servers and the router's web page: a small HTTP/1.x
// server on a TcpListener, one request per connection. Requests may name an absolute URL
// (the game reaches it as its HTTP proxy); only the path counts. Forms: query string and
// application/x-www-form-urlencoded bodies (what the engine stand-in's WWWForm sends).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class HttpRequest
{
    public string Method, Path;
    public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Form = new Dictionary<string, string>();
    public byte[] Body = new byte[0];

    public string Get(string name) { string v; return Form.TryGetValue(name, out v) ? v : string.Empty; }
}

class HttpResponse
{
    public int Status = 200;
    public string ContentType = "text/plain; charset=utf-8";
    public byte[] Body;

    public HttpResponse(string text, int status = 200) { Body = Encoding.UTF8.GetBytes(text); Status = status; }
    public HttpResponse(byte[] body, string type, int status = 200) { Body = body; ContentType = type; Status = status; }
}

static class Http
{
    public static void Serve(IPAddress ip, int port, Func<HttpRequest, HttpResponse> handler)
    {
        TcpListener listener = new TcpListener(ip, port);
        listener.Start();
        Console.WriteLine("HTTP on " + ip + ":" + port);
        new Thread(() => {
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Handle(c, handler));
            }
        }) { IsBackground = true }.Start();
    }

    static void Handle(TcpClient client, Func<HttpRequest, HttpResponse> handler)
    {
        try
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                s.ReadTimeout = 15000;
                HttpRequest req = Read(s);
                if (req == null) return;
                HttpResponse res;
                try { res = handler(req) ?? new HttpResponse("not found", 404); }
                catch (Exception e) { Console.WriteLine(e); res = new HttpResponse("server error", 500); }
                Console.WriteLine("HTTP " + req.Method + " " + req.Path + " -> " + res.Status + " (" + res.Body.Length + " bytes)");
                string head = "HTTP/1.1 " + res.Status + " " + (res.Status == 200 ? "OK" : res.Status == 404 ? "Not Found" : "Error") +
                    "\r\nContent-Type: " + res.ContentType + "\r\nContent-Length: " + res.Body.Length + "\r\nConnection: close\r\n\r\n";
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                s.Write(res.Body, 0, res.Body.Length);
            }
        }
        catch (Exception e) { Console.WriteLine("HTTP connection: " + e.Message); }
    }

    static HttpRequest Read(NetworkStream s)
    {
        byte[] buf = new byte[65536];
        int n = 0, end;
        while ((end = HeaderEnd(buf, n)) < 0)
        {
            if (n == buf.Length) return null;
            int r = s.Read(buf, n, buf.Length - n);
            if (r <= 0) return null;
            n += r;
        }
        string[] lines = Encoding.UTF8.GetString(buf, 0, end).Split("\r\n");
        string[] first = lines[0].Split(' ');
        if (first.Length < 2) return null;
        HttpRequest req = new HttpRequest();
        req.Method = first[0].ToUpperInvariant();
        for (int i = 1; i < lines.Length; i++)
        {
            int c = lines[i].IndexOf(':');
            if (c > 0) req.Headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
        }
        string target = first[1];
        int scheme = target.IndexOf("://");
        if (scheme >= 0)
        {
            int slash = target.IndexOf('/', scheme + 3);
            target = slash < 0 ? "/" : target.Substring(slash);
        }
        int q = target.IndexOf('?');
        req.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
        if (q >= 0) ParseUrlEncoded(target.Substring(q + 1), req.Form);

        string lenText;
        int len = req.Headers.TryGetValue("Content-Length", out lenText) ? int.Parse(lenText) : 0;
        if (len < 0 || len > 10 * 1024 * 1024) return null;
        string expect;
        if (len > n - end && req.Headers.TryGetValue("Expect", out expect) && expect.ToLowerInvariant() == "100-continue")
        {
            byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            s.Write(cont, 0, cont.Length);
        }
        req.Body = new byte[len];
        int have = Math.Min(len, n - end);
        Array.Copy(buf, end, req.Body, 0, have);
        while (have < len)
        {
            int r = s.Read(req.Body, have, len - have);
            if (r <= 0) return null;
            have += r;
        }

        string type;
        req.Headers.TryGetValue("Content-Type", out type);
        type = type ?? string.Empty;
        if (len > 0 && (type == string.Empty || type.StartsWith("application/x-www-form-urlencoded"))) ParseUrlEncoded(Encoding.UTF8.GetString(req.Body), req.Form);
        return req;
    }

    static int HeaderEnd(byte[] b, int n)
    {
        for (int i = 3; i < n; i++)
            if (b[i] == '\n' && b[i - 1] == '\r' && b[i - 2] == '\n' && b[i - 3] == '\r') return i + 1;
        return -1;
    }

    static void ParseUrlEncoded(string text, Dictionary<string, string> form)
    {
        foreach (string pair in text.Split('&'))
        {
            if (pair == string.Empty) continue;
            int eq = pair.IndexOf('=');
            string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? string.Empty : pair.Substring(eq + 1);
            form[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
        }
    }
}
