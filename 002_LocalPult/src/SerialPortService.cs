/*
 * Watches WMI for deleted Win32_SerialPort instances and relays each deletion through the static
 * PortsChanged event. The static constructor starts the watcher on first use of the class. Any
 * failure while creating or starting it is swallowed, leaving no events. CleanUp stops the
 * watcher.
 */
using System.Windows;
using System.Windows.Forms;
using System.IO.Ports;
using System.Management;
using Microsoft.Win32;

namespace LocalPult
{
  public static class SerialPortService
  {
    private static ManagementEventWatcher removal;

    static SerialPortService()
    {
      MonitorDeviceChanges();
    }

    public static void CleanUp()
    {
      if (removal != null)
        removal.Stop();
    }

    public static event EventArrivedEventHandler PortsChanged;

    private static void MonitorDeviceChanges()
    {
      try
      {

        removal = new ManagementEventWatcher("root\\CIMV2", "SELECT * FROM __InstanceDeletionEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_SerialPort'");
        removal.EventArrived += new EventArrivedEventHandler(removal_EventArrived);

        removal.Start();

      }
      catch
      {
      }
    }

    private static void removal_EventArrived(object sender, EventArrivedEventArgs e)
    {
      if (PortsChanged != null)
      {
        PortsChanged(sender, e);
      }
    }
  }
}
