// Stand-in for the game's global chat server (GlobalChat.cs is its client): newline
// separated '|' lines over TCP. The message of the day is DATA/motd.txt, one line "text|url".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class ChatClient
{
    public TcpClient Tcp;
    public string Name, Uid;
    public bool InGame;
}

static class Chat
{
    public static string DataDir;
    static readonly List<ChatClient> clients = new List<ChatClient>(); // logged in

    public static void Serve(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Chat on 127.0.0.1:" + port);
        new Thread(() => {
            while (true)
            {
                ChatClient c = new ChatClient { Tcp = listener.AcceptTcpClient() };
                new Thread(() => Run(c)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static void Run(ChatClient c)
    {
        try
        {
            StreamReader r = new StreamReader(c.Tcp.GetStream(), new UTF8Encoding(false));
            string line;
            while ((line = r.ReadLine()) != null)
            {
                line = line.Trim();
                if (line != string.Empty && !Handle(c, line)) break;
            }
        }
        catch (Exception e) { Console.WriteLine("Chat connection: " + e.Message); }
        lock (clients) clients.Remove(c);
        c.Tcp.Close();
        if (c.Name != null) Console.WriteLine("Chat: " + c.Name + " left");
    }

    // Handles one line; false closes the connection.
    static bool Handle(ChatClient c, string line)
    {
        string[] f = line.Split('|');
        if (f[0] == "/login")
        {
            if (c.Name != null) { Send(c, "sys|msg|Already logged in"); return true; }
            string user = f.Length > 1 ? f[1] : string.Empty, token = f.Length > 2 ? f[2] : string.Empty;
            string owner = Accounts.TokenOwner(token);
            if (owner != null && string.Equals(owner, user, StringComparison.OrdinalIgnoreCase))
            {
                Account a;
                lock (Accounts.Lock) a = Accounts.Find(Accounts.Load(), owner);
                if (a == null) { Send(c, "sys|msg|Chat login refused: unknown account"); return false; }
                c.Name = a.Name; c.Uid = a.Uid.ToString();
            }
            else if (token == "guest" && user.StartsWith("Guest_") && user.Length < 30 && !user.Contains(' '))
            {
                c.Name = user; c.Uid = f.Length > 4 && f[4] != string.Empty ? f[4] : user;
            }
            else { Send(c, "sys|msg|Chat login refused: please log in again"); return false; }
            lock (clients) clients.Add(c);
            Console.WriteLine("Chat: " + c.Name + " joined from " + (f.Length > 3 ? f[3] : "?"));
            Send(c, "sys|welcome|" + Stats());
            string motd = Path.Combine(DataDir, "motd.txt");
            if (!File.Exists(motd)) File.WriteAllText(motd, "Welcome to the chat! Visit the community|http://www.studio.example/community\n");
            string m = File.ReadAllLines(motd).FirstOrDefault() ?? string.Empty;
            int bar = m.LastIndexOf('|');
            Send(c, "sys|motd|" + (bar < 0 ? m + "|" : m.Substring(0, bar).Replace("|", "/") + m.Substring(bar)));
        }
        else if (c.Name == null) Send(c, "sys|msg|Please log in first");
        else if (f[0] == "say" && f.Length > 2)
        {
            string text = line.Substring(line.IndexOf('|', 4) + 1).Trim();
            if (text == string.Empty) return true;
            if (text.Length > 200) text = text.Substring(0, 200);
            string msg = "say|" + c.Uid + "|" + c.Name + "|" + text;
            ChatClient[] all;
            lock (clients) all = clients.ToArray();
            foreach (ChatClient o in all) Send(o, msg);
        }
        else if (f[0] == "/stats") Send(c, "sys|stats|" + Stats());
        else if (f[0] == "/st" && f.Length > 1 && (f[1] == "G" || f[1] == "I")) c.InGame = f[1] == "G";
        else Send(c, "sys|msg|Unknown command: " + f[0].Replace("|", ""));
        return true;
    }

    // "players in chat|players in a game"
    static string Stats()
    {
        lock (clients) return clients.Count + "|" + clients.Count(x => x.InGame);
    }

    static void Send(ChatClient c, string line)
    {
        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
        try { lock (c) c.Tcp.GetStream().Write(b, 0, b.Length); }
        catch (Exception e) { Console.WriteLine("Chat send to " + c.Name + ": " + e.Message); }
    }
}
