// Runs the device stand-in (Device.cs) until Ctrl+C or the end of input:
//   mono Device.exe [COM<n>] [--no-crc]
using System;
using System.Threading;

namespace Device
{
  static class Program
  {
    static void Main(string[] args)
    {
      string port = "COM7";
      bool crc = true;
      foreach (string arg in args)
        if (arg == "--no-crc")
          crc = false;
        else
          port = arg;
      var device = new Device(port, crc);
      var stop = new ManualResetEvent(false);
      Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
      new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
      device.Start();
      Console.WriteLine("Device on " + port + (crc ? ", CRC" : ", no CRC") + "; Ctrl+C or end of input stops it");
      stop.WaitOne();
      device.Stop();
    }
  }
}
