// Stand-in for the game's account database: players' accounts in DATA/accounts.txt (one
// account a line, tab-separated, in the order of Account.Fields), read and written on each
// use, and the session tokens handed out by the web login (in memory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

class Account
{
    public const string Fields = "name\tpassword(salt:sha256)\tuid\temail\txp\tlevel\tplays_guard\tplays_thief\twins_guard\twins_thief\tclan\trating\tcreated\tkong_uid";
    public string Name, Pw = string.Empty, Email = string.Empty, Clan = string.Empty, Created, Kong = string.Empty;
    public int Uid, Xp, Level = 1, PlaysGuard, PlaysThief, WinsGuard, WinsThief, Rating = 1500;

    public string ToLine()
    {
        return string.Join("\t", Name, Pw, Uid, Email, Xp, Level, PlaysGuard, PlaysThief, WinsGuard, WinsThief, Clan, Rating, Created, Kong);
    }

    public static Account Parse(string line)
    {
        string[] f = line.Split('\t');
        Account a = new Account { Name = f[0], Pw = f[1], Uid = int.Parse(f[2]), Email = f[3], Xp = int.Parse(f[4]), Level = int.Parse(f[5]) };
        a.PlaysGuard = int.Parse(f[6]); a.PlaysThief = int.Parse(f[7]); a.WinsGuard = int.Parse(f[8]); a.WinsThief = int.Parse(f[9]);
        a.Clan = f[10]; a.Rating = int.Parse(f[11]); a.Created = f[12]; a.Kong = f.Length > 13 ? f[13] : string.Empty;
        return a;
    }
}

static class Accounts
{
    public static readonly object Lock = new object();
    public static string File;
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); // token -> account name

    public static List<Account> Load()
    {
        if (!System.IO.File.Exists(File)) return new List<Account>();
        return System.IO.File.ReadAllLines(File).Where(l => l.Trim() != string.Empty && !l.StartsWith("#")).Select(Account.Parse).ToList();
    }

    public static void Save(List<Account> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File));
        System.IO.File.WriteAllLines(File + ".tmp", new[] { "# " + Account.Fields }.Concat(all.Select(a => a.ToLine())));
        System.IO.File.Move(File + ".tmp", File, true);
    }

    public static Account Find(List<Account> all, string name)
    {
        return all.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    // Why a name can not be used, or null. Names go into '|' separated chat lines and tab
    // separated files; "Guest_" names belong to the game's guests.
    public static string NameError(string name)
    {
        if (name.Trim() == string.Empty) return "Please choose a username";
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_.-]{3,20}$")) return "Username must be 3 to 20 letters, digits, '_', '-' or '.'";
        if (name.StartsWith("Guest_", StringComparison.OrdinalIgnoreCase)) return "Usernames starting with Guest_ are reserved";
        return null;
    }

    // Creates the account; returns null when created, otherwise the reason.
    public static string Register(string name, string pw, string email, string kong = "")
    {
        string err = NameError(name);
        if (err != null) return err;
        if (kong == string.Empty && (pw == string.Empty || email.Trim() == string.Empty)) return "Please fill in username, password and email";
        if (kong == string.Empty && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+$")) return "Please enter a valid email address";
        lock (Lock)
        {
            List<Account> all = Load();
            if (Find(all, name) != null) return "Username already taken";
            Account a = new Account { Name = name, Email = email, Kong = kong, Created = DateTime.UtcNow.ToString("yyyy-MM-dd") };
            a.Pw = kong == string.Empty ? HashPassword(pw, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()) : string.Empty;
            a.Uid = all.Count == 0 ? 1 : all.Max(x => x.Uid) + 1;
            all.Add(a);
            Save(all);
        }
        return null;
    }

    static string HashPassword(string pw, string salt)
    {
        return salt + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + pw))).ToLowerInvariant();
    }

    public static bool CheckPassword(Account a, string pw)
    {
        int c = a.Pw.IndexOf(':');
        return c > 0 && pw != string.Empty && HashPassword(pw, a.Pw.Substring(0, c)) == a.Pw;
    }

    public static string NewToken(Account a)
    {
        string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (tokens) tokens[t] = a.Name;
        return t;
    }

    // The account name a login token was given to, or null.
    public static string TokenOwner(string token)
    {
        string name;
        lock (tokens) return tokens.TryGetValue(token, out name) ? name : null;
    }

    // The public token hashes (as the client makes them: SHA-1 of the token, Base64) of a name's logins.
    public static HashSet<string> PublicTokens(string name)
    {
        lock (tokens)
            return new HashSet<string>(tokens.Where(t => t.Value == name)
                .Select(t => Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(t.Key)))));
    }
}
