/*
 * Runs InstallLocalPultDriver.exe under mono in a temporary app folder with WINDIR pointed at a
 * temporary windows folder, then checks its exit codes and the INF copy it leaves there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
  public class DriverTests
  {
    private static int RunInstaller(string appDir, string windir)
    {
      var start = new ProcessStartInfo("mono", "InstallLocalPultDriver.exe") { WorkingDirectory = appDir, UseShellExecute = false };
      // Pointing WINDIR into the temporary tree puts the copied INF where the assertion below
      // looks for it.
      start.EnvironmentVariables["WINDIR"] = windir;
      using (Process process = Process.Start(start))
      {
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    [Fact]
    public void DriverIsPreinstalledFromTheInfBesideTheExeAndFailsWithoutIt()
    {
      string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      string app = Path.Combine(root, "app");
      string windir = Path.Combine(root, "windows");
      Directory.CreateDirectory(app);
      Directory.CreateDirectory(windir);
      foreach (string file in new[] { "InstallLocalPultDriver.exe", "libsetupapi.so", "usb_com_port.inf" })
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));

      // With the INF beside the exe, exit code 1 and a byte-identical INF\oem0.inf are expected;
      // after the INF is deleted, the expected code is 0.
      Assert.Equal(1, RunInstaller(app, windir));
      Assert.Equal(File.ReadAllBytes(Path.Combine(app, "usb_com_port.inf")),
        File.ReadAllBytes(Path.Combine(windir, "INF", "oem0.inf")));

      File.Delete(Path.Combine(app, "usb_com_port.inf"));
      Assert.Equal(0, RunInstaller(app, windir));
      Directory.Delete(root, true);
    }
  }
}
