using System;
using System.Windows.Forms;

namespace LocalPult
{
  static class Program
  {
    /// <summary>
    /// Runs the main window, which finds the device and shows its pages.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm());
    }
  }
}
