// Stand-in for the game's servers (web, chat, updates) and, with --router, for a UPnP home
// router. Usage:
//   Servers [--data DIR] [--http PORT] [--chat PORT]      web on 127.0.0.1:80, chat on 127.0.0.1:1234
//   Servers [--data DIR] --add-user NAME PASSWORD [EMAIL]  creates an account and exits
//   Servers --router [--ip ADDR] [--http PORT] [--mappings FILE]
//                                                          SSDP on ADDR:1900 (10.77.0.1), description on port 5000
// DIR defaults to .run/servers/ and FILE to .run/router/mappings.txt under the repository root.
using System;
using System.IO;
using System.Net;
using System.Threading;

static class Program
{
    static int Main(string[] args)
    {
        string root = RepoRoot();
        string data = Path.Combine(root, ".run", "servers"), mappings = Path.Combine(root, ".run", "router", "mappings.txt");
        string ip = "10.77.0.1";
        int http = -1, chat = 1234;
        bool router = false;
        string[] addUser = null;
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--data": data = Path.GetFullPath(next); i++; break;
                case "--http": http = int.Parse(next); i++; break;
                case "--chat": chat = int.Parse(next); i++; break;
                case "--router": router = true; break;
                case "--ip": ip = next; i++; break;
                case "--mappings": mappings = Path.GetFullPath(next); i++; break;
                case "--add-user":
                    if (i + 2 >= args.Length) { Console.Error.WriteLine("--add-user NAME PASSWORD [EMAIL]"); return 2; }
                    bool email = i + 3 < args.Length && !args[i + 3].StartsWith("--");
                    addUser = new[] { args[i + 1], args[i + 2], email ? args[i + 3] : args[i + 1] + "@localhost" };
                    i += email ? 3 : 2;
                    break;
                default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }
        if (router)
        {
            Router.Run(IPAddress.Parse(ip), http < 0 ? 5000 : http, mappings);
            return 0;
        }
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        Accounts.File = Path.Combine(data, "accounts.txt");
        Web.DataDir = Chat.DataDir = data;
        if (addUser != null)
        {
            string err = Accounts.Register(addUser[0], addUser[1], addUser[2]);
            Console.WriteLine(err == null ? "ok" : "err|" + err);
            return err == null ? 0 : 1;
        }
        Http.Serve(IPAddress.Loopback, http < 0 ? 80 : http, Web.Handle);
        Chat.Serve(chat);
        Console.WriteLine("Servers running, data in " + data);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // The folder holding stubs/lan above this program, or the working folder.
    static string RepoRoot()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "lan"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }
}
