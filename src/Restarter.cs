/*
 * Helpers for relaunching the program: one marks a file executable with chmod, and the other
 * starts a new copy of the running program and then quits the current one.
 */
using UnityEngine;

using System.Diagnostics;
using Debug = UnityEngine.Debug;

public class Restarter
{
  /// <summary>
  /// Runs /bin/chmod +x on the quoted path, waits for it to exit and logs its output.
  /// </summary>
  public static void setExe(string filename)
  {
    Debug.Log("Setting exe flag on " + filename);

    ProcessStartInfo startInfo = new ProcessStartInfo("/bin/chmod", "+x \"" + filename + "\"");
    startInfo.UseShellExecute = false;
    startInfo.RedirectStandardOutput = true;
    using(Process process = Process.Start(startInfo))
    {
      string results = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      Debug.Log("Output: " + results);
    }
  }

  public static void restartApp(bool asAdmin)
  {
    // The first command-line argument is taken as the program path; on the Windows player, asAdmin
    // adds the "runas" verb and an "admin" argument, which Updater._IsAdministrator checks.
    string fileName = System.Environment.GetCommandLineArgs()[0];

    Debug.Log(fileName);

    if(Application.platform == RuntimePlatform.WindowsPlayer)
    {
      if(asAdmin)
      {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                         {
                                           FileName = fileName,
                                           Arguments = "admin",
                                           Verb = "runas"
                                         });
      }
      else
      {
        System.Diagnostics.Process.Start(fileName);
      }
    }
    else if(fileName.EndsWith(".dll"))
    {
      // Run as a .dll by the .NET host (dotnet Game.dll) or by its launcher (Game): start the same way.
      string host = System.Environment.ProcessPath;
      // Under the dotnet host the quoted .dll path is passed again; a native launcher is started
      // with no arguments.
      System.Diagnostics.Process.Start(host, System.IO.Path.GetFileNameWithoutExtension(host) == "dotnet" ? "\"" + fileName + "\"" : "");
    }
    else
    {
      System.Diagnostics.Process.Start(fileName);
    }


    Application.Quit();
  }
}
