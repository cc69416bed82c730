/*
 * Checks, adds and removes a Windows inbound firewall rule for this executable by running netsh,
 * caching whether the rule exists. The query result is stored in _rulePresent, and add or remove
 * resets it to unknown so the next isFirewallRulePresent call runs netsh again.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class Firewall {

    /// <summary>
    /// Cache: -1 unknown, 0 absent, 1 present.
    /// </summary>
    private int _rulePresent = -1; // -1 -> unknown

    public Firewall() {
        
    }

    public bool isFirewallRulePresent() {
        if (_rulePresent != -1) return _rulePresent == 1;

        Debug.LogWarning("Querying windows firewall");
        string args = "advfirewall firewall show rule name=\"OGAT\"";
        var p = new ProcessStartInfo();
        p.FileName = "netsh";
        p.Arguments = args;
        p.RedirectStandardOutput = true;
        p.RedirectStandardError = true;
        p.UseShellExecute = false;
        p.CreateNoWindow = true;
        p.WindowStyle = ProcessWindowStyle.Hidden;

        using Process iprocess = Process.Start(p);
        iprocess.WaitForExit(10000);

        // Exit code 0 is taken as the rule existing; any other code, including a failed query, is
        // cached as absent.
        if (iprocess.ExitCode == 0) {
            _rulePresent = 1;
        }
        else {
            _rulePresent = 0;
        }
        return _rulePresent == 1;
    }

    public void removeFirewallRule() {
        string args = "advfirewall firewall del rule name=\"OGAT\"";
        
        var p = new ProcessStartInfo();
        p.FileName = "netsh";
        p.Arguments = args;
        // Changing firewall rules needs administrator rights, so the runas verb requests
        // elevation, unlike the read-only query.
        p.Verb = "runas";
        p.CreateNoWindow = true;
        p.WindowStyle = ProcessWindowStyle.Hidden;

        using Process iprocess = Process.Start(p);
        iprocess.WaitForExit(10000);
        Debug.Log("exit code: " + iprocess.ExitCode);
        _rulePresent = -1;
    }

    public void addFirewallRule() {
        // The first command-line argument is taken as the executable path the rule allows.
        var appPath = System.Environment.GetCommandLineArgs()[0];
        string args = string.Format("advfirewall firewall add rule name=\"OGAT\" dir=in action=allow description=\"Of Guards And Thieves\" program=\"{0}\" enable=yes", appPath);
        Debug.Log("params: " + args);

        var p = new ProcessStartInfo();
        p.FileName = "netsh";
        p.Arguments = args;
        p.Verb = "runas";
        p.CreateNoWindow = true;
        p.WindowStyle = ProcessWindowStyle.Hidden;

        using Process iprocess = Process.Start(p);
        iprocess.WaitForExit(10000);
        Debug.Log("exit code: " + iprocess.ExitCode);
        if (iprocess.ExitCode != 0) {
            Debug.LogError("Error adding firewall rule");
        }

        _rulePresent = -1;
    }
}
