/*
 * Drives the real MainForm in process against a Device on a pseudo-terminal linked as COM7 in the
 * working folder, reading and driving private controls and the port field through reflection. Each
 * test opens a window, which waits until index.htm is shown, then types request lines, writes raw
 * frames, stops or restarts the device, or closes the window. A polling loop that pumps window
 * messages does the waiting. Dispose closes any open window and stops a running device, so its
 * registry value and port link do not outlast the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LocalPult;
using Xunit;

namespace Tests
{
  /// <summary>
  /// LocalPult's main window as the program runs it, against the device stand-in started in this
  /// process on COM7 in the current folder. Each test opens its own window and device.
  /// </summary>
  public class WindowTests : IDisposable
  {
    private static readonly Encoding Win1251Encoding = Encoding.GetEncoding(1251);
    private Device.Device device;
    private bool deviceRunning;
    private MainForm form;

    private static string WwwPage(string name)
    {
      return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", name));
    }

    private static T Field<T>(object owner, string name)
    {
      // Private fields are looked up by name, so renaming one in MainForm or MySerialPort breaks
      // these tests at run time, not at compile time.
      return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    private static void WaitFor(Func<bool> condition, int seconds = 10)
    {
      // DoEvents lets work queued to this thread run, such as a search posted by BeginInvoke,
      // because this thread owns the window; the assertion fails the test after the deadline.
      DateTime deadline = DateTime.Now.AddSeconds(seconds);
      while (!condition())
      {
        Assert.True(DateTime.Now < deadline, "timed out");
        Application.DoEvents();
        Thread.Sleep(5);
      }
    }

    private void StartDevice(bool crc)
    {
      device = new Device.Device("COM7", crc);
      device.Start();
      deviceRunning = true;
    }

    private void StopDevice()
    {
      device.Stop();
      deviceRunning = false;
    }

    private MainForm OpenWindow(bool crc = true)
    {
      StartDevice(crc);
      form = new MainForm();
      form.Show();
      // Opening is not finished until the start page shows, so every test begins after the first
      // exchange.
      WaitFor(() => Page == WwwPage("index.htm"));
      return form;
    }

    private MySerialPort Port
    {
      get { return Field<MySerialPort>(form, "port"); }
    }

    private string Page
    {
      get { return Field<TextBox>(form, "pageBox").Text.Replace("\r\n", "\n"); }
    }

    private string PortStatus
    {
      get { return Field<ToolStripStatusLabel>(form, "portLabel").Text; }
    }

    private void Type(string line)
    {
      TextBox box = Field<TextBox>(form, "requestBox");
      box.Text = line;
      // Invoking OnKeyDown raises KeyDown as a real Enter would, without needing keyboard focus.
      typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
    }

    public void Dispose()
    {
      if (form != null && !form.IsDisposed)
        form.Close();
      if (deviceRunning)
        StopDevice();
    }

    [Fact]
    public void WindowFindsTheDeviceAndShowsTheStartPage()
    {
      OpenWindow();
      Assert.Equal("COM7, CRC", PortStatus);
      Assert.Equal("GET /index.htm", Port.GetQueueTekFileName());
    }

    [Fact]
    public void DeviceWithoutCrcWorks()
    {
      OpenWindow(false);
      Assert.Equal("COM7, no CRC", PortStatus);
      Type("GET /other.htm");
      WaitFor(() => Page == WwwPage("other.htm"));
    }

    [Fact]
    public void TypedRequestShowsItsPageAndAnEmptyLineSendsNothing()
    {
      OpenWindow();
      Type("");
      // After a pause and a pump, the current request is still the start page, which shows that
      // the empty line queued nothing.
      Thread.Sleep(300);
      Application.DoEvents();
      Assert.Equal("GET /index.htm", Port.GetQueueTekFileName());

      Type("GET /other.htm");
      WaitFor(() => Page == WwwPage("other.htm"));
      Assert.Equal("Loading GET /other.htm", Field<ToolStripStatusLabel>(form, "requestLabel").Text);
    }

    [Fact]
    public void LongPostGoesInFramesWithProgress()
    {
      OpenWindow();
      var progress = new List<string>();
      Port.ProgressBarStart += (s, val) => progress.Add("start " + val);
      Port.ProgressBarProcess += (s, val) => progress.Add("process " + val);
      Port.ProgressBarStop += (s, e) => progress.Add("stop");
      // The request line is 15 + 14 + 100 = 129 characters, more than the 64-byte frame that the
      // device accepts.
      string data = "speed=10&note=" + new string('x', 100);

      Type("POST /form.htm " + data);
      WaitFor(() => Page.Contains(data));
      // The upload's progress, then the stop at the end of the page received.
      Assert.Equal(new[] { "start 2", "process 1", "process 2", "stop", "stop" }, progress);
      Assert.Contains("Posted to /form.htm", Page);
    }

    [Fact]
    public void CurPosInAPageMovesTheProgressBar()
    {
      OpenWindow();
      var positions = new List<int>();
      ProgressBar bar = Field<ProgressBar>(form, "progressBar");
      Port.ProgressBarProcess += (s, val) => positions.Add(bar.Value);

      Type("GET /progress.htm");
      WaitFor(() => Page == WwwPage("progress.htm"));
      Assert.Equal(100, bar.Maximum);
      Assert.Contains(40, positions);
    }

    [Fact]
    public void DamagedAndMisplacedFramesAreRecovered()
    {
      OpenWindow();
      byte[] page = Win1251Encoding.GetBytes(WwwPage("index.htm"));
      // 55 bytes is the payload of a CRC frame, matching what the device itself sends, and byte 10
      // of the next frame lies in its data after the 7-byte header, so only the CRC reveals the
      // change.
      byte[] start = device.Frame(Device.Device.START_FRAME, 0, page, 0, 55);

      // A frame with a bad CRC is dropped, and the offset expected is asked for again.
      byte[] damaged = device.Frame(Device.Device.MID_FRAME, 55, page, 55, 55);
      damaged[10] ^= 0x01;
      // The box is cleared so that the wait can pass only on a newly shown page.
      Field<TextBox>(form, "pageBox").Text = "";
      device.Write(start.Concat(damaged).ToArray());
      WaitFor(() => Page == WwwPage("index.htm"));

      // A frame at a wrong offset is answered with REW, and the device sends again from there.
      Field<TextBox>(form, "pageBox").Text = "";
      // After a START frame covering bytes 0 to 54, a frame at offset 110 skips bytes 55 to 109.
      device.Write(start.Concat(device.Frame(Device.Device.MID_FRAME, 110, page, 110, 55)).ToArray());
      WaitFor(() => Page == WwwPage("index.htm"));
    }

    [Fact]
    public void LostDeviceIsReportedOnceAndItsReturnWithPortAndMode()
    {
      OpenWindow();
      int unconnected = 0;
      var connected = new List<string>();
      Port.DeviceUnConnected += (s, e) => unconnected++;
      Port.DeviceConnected += (s, name, needCRC) => connected.Add(name + " " + needCRC);

      StopDevice();
      Type("GET /other.htm");
      WaitFor(() => unconnected == 1);
      // The port is closed after the loss; the second request must still leave the queue without
      // raising a second not-connected event.
      Assert.False(Port.IsOpen);
      Type("GET /other.htm");
      WaitFor(() => Field<MyQueue>(Port, "filename_queue").Count == 0);
      Thread.Sleep(300);
      Application.DoEvents();
      Assert.Equal(1, unconnected);
      Assert.Equal("Device not connected", PortStatus);

      StartDevice(true);
      Type("GET /other.htm");
      WaitFor(() => Page == WwwPage("other.htm"));
      // On the device's return exactly one connect event arrives, naming COM7 in CRC mode.
      Assert.Equal(new[] { "COM7 True" }, connected);
      Assert.Equal("COM7, CRC", PortStatus);
    }

    [Fact]
    public void RemovedPortMakesTheWindowSearchAgain()
    {
      OpenWindow();
      // A window closed earlier in this process stopped the watcher (SerialPortService.CleanUp).
      var watcher = (System.Management.ManagementEventWatcher)typeof(SerialPortService)
        .GetField("removal", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
      // Restarting takes a fresh snapshot of the present ports with COM7 in it, so stopping the
      // device is seen as a removal at the next poll.
      watcher.Stop();
      watcher.Start();

      StopDevice();
      WaitFor(() => PortStatus == "Device not found");
    }

    [Fact]
    public void ClosingClosesThePortAndTheNextStartTakesTheSavedPlace()
    {
      OpenWindow();
      MySerialPort port = Port;
      form.Bounds = new Rectangle(120, 90, 640, 480);
      // Close runs FormClosing, which closes the port and saves the bounds that the next window's
      // Load applies.
      form.Close();
      Assert.False(port.IsOpen);

      form = new MainForm();
      form.Show();
      Assert.Equal(new Rectangle(120, 90, 640, 480), form.Bounds);
    }
  }
}
