/*
 * Turns Windows device-change messages for USB devices into events that carry a port name. The
 * constructor subclasses the given form's window, registers it for USB device-interface
 * notifications and hooks the form's HandleDestroyed, where the registration is undone and the
 * window released. WndProc picks out arrival and removal messages. GetDeviceName resolves each
 * broadcast to a name, read directly from a port broadcast or looked up in the device's registry
 * key. Only a non-empty name raises OnUSBPortInserted or OnUSBPortRemoved.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LocalPult
{
  public class DeviceVolumeMonitorException : ApplicationException
  {
    public DeviceVolumeMonitorException(string aMessage)
      : base(aMessage)
    {
    }
  }

  public delegate void USBPortAction(string aPortName);

  public class USBPortMonitor : NativeWindow
  {
    static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // USB devices

    /// <summary>
    /// Members take the implicit values 0 to 5, matching the device-type codes in a broadcast
    /// header, so Port is 3 and DeviceInterface is 5.
    /// </summary>
    enum DeviceType
    {
      OEM,
      DeviceNode,
      Volume,
      Port,
      Net,
      DeviceInterface,
    }

    /// <summary>
    /// Values are the WParam codes of WM_DEVICECHANGE; WndProc acts only on Arrival and
    /// RemoveComplete.
    /// </summary>
    public enum DeviceEvent
    {
      Arrival = 0x8000, // system detected a new device        
      QueryRemove = 0x8001, // wants to remove, may fail
      QueryRemoveFailed = 0x8002, // removal aborted
      RemovePending = 0x8003, // about to remove, still avail
      RemoveComplete = 0x8004, // device is gone      
      Specific = 0x8005,
      Custom = 0x8006,
      Changed = 0x0007,
    }

    #region Structures

    /// <summary>
    /// Every broadcast starts with this header, so GetDeviceName reads it first to learn which
    /// larger layout the same pointer holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DevBroadcastHDR
    {
      internal int Size;
      internal int DeviceType;
      internal int Reserved;
    }

    /// <summary>
    /// SizeConst caps the inline port name at 255 characters when it is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DevBroadcastPort
    {
      internal int Size;
      internal int DeviceType;
      internal int Reserved;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      internal string Name;
    }

    /// <summary>
    /// Used both to build the registration filter and to read arrival and removal data, where Name
    /// holds the device interface path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DevBroadcastDeviceinterface
    {
      internal int Size;
      internal int DeviceType;
      internal int Reserved;
      internal Guid ClassGuid;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      internal string Name;
    }
    #endregion
    #region Windows messages
    public const int WmDevicechange = 0x0219;
    #endregion

    #region DLLImports
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
    [DllImport("user32.dll")]
    private static extern bool UnregisterDeviceNotification(IntPtr handle);
    #endregion

    /// <summary>
    /// Static, so every instance shares this one handle slot between registering and unregistering.
    /// </summary>
    private static IntPtr notificationHandle;

    public event USBPortAction OnUSBPortInserted;
    public event USBPortAction OnUSBPortRemoved;

    public USBPortMonitor(Form parent)
    {
      // Subclassing the form's window lets this object's WndProc see its messages, and
      // registration needs that handle.
      AssignHandle(parent.Handle);
      RegisterUsbDeviceNotification(Handle);
      parent.HandleDestroyed += OnHandleDestroyed;
    }

    internal void OnHandleDestroyed(object sender, EventArgs e)
    {
      UnregisterUsbDeviceNotification();
      ReleaseHandle();
    }

    private static void RegisterUsbDeviceNotification(IntPtr windowHandle)
    {
      // The class GUID limits notifications to USB device interfaces; the name is a single NUL
      // character.
      DevBroadcastDeviceinterface devBroadcastDeviceInterface = new DevBroadcastDeviceinterface()
      {
        DeviceType = (int)DeviceType.DeviceInterface,
        Reserved = 0,
        ClassGuid = GuidDevinterfaceUSBDevice, // USB devices
        Name = (char)0 + ""
      };

      // Size must come from the marshalled layout so the system reads the right number of bytes
      // from the buffer.
      devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);

      IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
      // The filter is only read during the call, so its buffer is freed right after it.
      Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

      // Flag 0 names a window as recipient, so notifications arrive as WM_DEVICECHANGE messages
      // handled in WndProc.
      notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0/*DEVICE_NOTIFY_WINDOW_HANDLE*/);
      Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
    }

    private static void UnregisterUsbDeviceNotification()
    {
      UnregisterDeviceNotification(notificationHandle);
    }

    private static string GetDeviceName(IntPtr mess)
    {
      string str = string.Empty;
      // The header's DeviceType code decides which full layout is then marshalled from the same
      // pointer.
      DevBroadcastHDR hdr = (DevBroadcastHDR)Marshal.PtrToStructure(mess, typeof(DevBroadcastHDR));

      switch (hdr.DeviceType)
      {
        case ((int)DeviceType.Port):
          DevBroadcastPort devBroadcastPort = (DevBroadcastPort)Marshal.PtrToStructure(mess, typeof(DevBroadcastPort));
          str = devBroadcastPort.Name;
          break;
        case ((int)DeviceType.DeviceInterface):
          DevBroadcastDeviceinterface devBroadcastDeviceInterface = (DevBroadcastDeviceinterface)Marshal.PtrToStructure(mess, typeof(DevBroadcastDeviceinterface));

          string data = devBroadcastDeviceInterface.Name;
          // A path such as \\?\USB#VID_1234&PID_5678#ABC#{guid} splits into "\\?\USB",
          // "VID_1234&PID_5678", "ABC" and the GUID.
          string[] parts = data.Split('#');

          if (parts.Length >= 3)
          {
            // Skipping past "?\" turns "\\?\USB" into "USB"; without that marker IndexOf returns
            // -1 and the substring starts at index 1.
            string enumerator = parts[0].Substring(parts[0].IndexOf("?\\") + 2);
            string hardwareId = parts[1];
            string instanceId = parts[2];

            // For the example this gives
            // SYSTEM\CurrentControlSet\Enum\USB\VID_1234&PID_5678\ABC\Device Parameters, whose
            // PortName value is read.
            string keyPath = @"SYSTEM\CurrentControlSet\Enum\" + enumerator + @"\" + hardwareId + @"\" + instanceId + @"\Device Parameters";

            RegistryKey rKey = Registry.LocalMachine.OpenSubKey(keyPath);


            // A missing key or PortName value leaves the result empty, which WndProc treats as no
            // port.
            if (rKey != null)
            {
              object o = rKey.GetValue("PortName");
              if (o != null)
              {
                str = o.ToString();
              }
              rKey.Close();
            }
          }
          break;
        default:
          break;
      }
      return str;
    }

    private void USBPortRemoved(string str)
    {
      if (OnUSBPortRemoved != null)
      {
        OnUSBPortRemoved(str);
      }
    }

    private void USBPortInserted(string str)
    {
      if (OnUSBPortInserted != null)
      {
        OnUSBPortInserted(str);
      }
    }

    protected override void WndProc(ref Message m)
    {
      // The base class runs first, so the form still handles every message, device changes
      // included.
      base.WndProc(ref m);
      if (m.Msg == WmDevicechange)
      {
        string str = string.Empty;
        // WParam carries the event code and LParam points to the broadcast that both handled cases
        // read.
        DeviceEvent evt = (DeviceEvent)(int)m.WParam;

        switch (evt)
        {
          case DeviceEvent.Arrival:                  
            str = GetDeviceName(m.LParam);
            if (str != string.Empty)
            {
              USBPortInserted(str);
            }
            break;
          // Removal resolves the name the same way; an empty result raises no event, as on
          // arrival.
          case DeviceEvent.RemoveComplete:
            str = GetDeviceName(m.LParam);
            if (str != string.Empty)
            {
              USBPortRemoved(str);
            }
            break;
          default:
            break;
        }
      }
    }
  }
}
