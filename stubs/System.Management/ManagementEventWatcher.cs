// Stand-in for the framework's System.Management off Windows, where Mono does not implement WMI:
// only what SerialPortService uses. For its query (serial ports that are deleted, polled WITHIN
// n seconds) it does the real work: every n seconds it lists the serial ports that are present,
// the values under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM whose port file (the path that Mono's
// SerialPort opens, such as COM7 in the working folder) exists, and raises EventArrived for
// each port that was there at the last look and is gone now.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
  public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

  public class EventArrivedEventArgs : EventArgs
  {
    internal EventArrivedEventArgs()
    {
    }
  }

  public class ManagementEventWatcher
  {
    private readonly int periodMs;
    private Timer timer;
    private HashSet<string> present;

    public event EventArrivedEventHandler EventArrived;

    public ManagementEventWatcher(string scope, string query)
    {
      Match within = Regex.Match(query, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
      periodMs = (within.Success ? int.Parse(within.Groups[1].Value) : 1) * 1000;
    }

    public void Start()
    {
      present = PresentPorts();
      timer = new Timer(Poll, null, periodMs, periodMs);
    }

    public void Stop()
    {
      if (timer != null)
        timer.Dispose();
      timer = null;
    }

    private static HashSet<string> PresentPorts()
    {
      var ports = new HashSet<string>();
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
      {
        if (key != null)
          foreach (string name in key.GetValueNames())
          {
            string port = key.GetValue(name).ToString();
            if (File.Exists(port))
              ports.Add(port);
          }
      }
      return ports;
    }

    private void Poll(object state)
    {
      HashSet<string> now = PresentPorts();
      foreach (string port in present)
        if (!now.Contains(port) && EventArrived != null)
          EventArrived(this, new EventArrivedEventArgs());
      present = now;
    }
  }
}
