/*
 * Sends typed request lines to the device through a serial port object and shows each answered
 * page as text. The constructor builds and docks the controls. Load restores the saved bounds,
 * creates the port, wires its events to the progress bar, page box and status labels, starts its
 * threads, searches for the device and then subscribes to port-removal notices. Enter in the
 * request box queues a request, and each shown page sets the port's send flag again. Closing
 * unsubscribes, stops the threads, closes the port, cleans up the watcher and saves the window
 * bounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LocalPult.Properties;

namespace LocalPult
{
  /// <summary>
  /// The main window: a request line, the page that the device answered, a progress bar and a
  /// status line. It finds the device on load and again whenever a serial port disappears.
  /// </summary>
  public class MainForm : Form
  {
    private readonly TextBox requestBox = new TextBox();
    private readonly TextBox pageBox = new TextBox();
    private readonly ProgressBar progressBar = new ProgressBar();
    private readonly StatusStrip statusStrip = new StatusStrip();
    private readonly ToolStripStatusLabel portLabel = new ToolStripStatusLabel();
    private readonly ToolStripStatusLabel requestLabel = new ToolStripStatusLabel();
    private MySerialPort port;

    public MainForm()
    {
      Text = "LocalPult";
      Size = new Size(800, 600);
      requestBox.Dock = DockStyle.Top;
      requestBox.KeyDown += requestBox_KeyDown;
      pageBox.Dock = DockStyle.Fill;
      pageBox.Multiline = true;
      pageBox.ReadOnly = true;
      pageBox.ScrollBars = ScrollBars.Both;
      progressBar.Dock = DockStyle.Bottom;
      statusStrip.Items.Add(portLabel);
      statusStrip.Items.Add(requestLabel);
      // The page box is added first because WinForms lays out docked controls from the last added
      // to the first, so Fill gets only the space left after the top box, the progress bar and the
      // status strip.
      Controls.Add(pageBox);
      Controls.Add(requestBox);
      Controls.Add(progressBar);
      Controls.Add(statusStrip);
      Load += MainForm_Load;
      FormClosing += MainForm_FormClosing;
    }

    private void MainForm_Load(object sender, EventArgs e)
    {
      if (Settings.Default.WindowGeometry != "")
      {
        // Manual start position keeps the form from being placed again after Bounds is set from
        // the saved text.
        StartPosition = FormStartPosition.Manual;
        Bounds = (Rectangle)new RectangleConverter().ConvertFromInvariantString(Settings.Default.WindowGeometry);
      }
      port = new MySerialPort(this);
      // Start sets the maximum and clears the value, and Process assigns the value directly, so it
      // must lie between 0 and that maximum or the ProgressBar setter throws.
      port.ProgressBarStart += (s, val) => { progressBar.Maximum = val; progressBar.Value = 0; };
      port.ProgressBarProcess += (s, val) => progressBar.Value = val;
      port.ProgressBarStop += (s, a) => progressBar.Value = 0;
      port.WriteToDocument += port_WriteToDocument;
      port.FileProgressStart += (s, a) => requestLabel.Text = "Loading " + port.GetQueueTekFileName();
      port.DeviceConnected += (s, name, needCRC) => ShowPort(name, needCRC);
      port.DeviceUnConnected += (s, a) => portLabel.Text = "Device not connected";
      // The reader thread decodes the device's answer to BREAK, so it runs before the search.
      port.StartThreads();
      SearchDevice();
      SerialPortService.PortsChanged += SerialPortService_PortsChanged;
    }

    /// <summary>
    /// Raised off the UI thread when a serial port disappears: the device is searched for again.
    /// </summary>
    private void SerialPortService_PortsChanged(object sender, System.Management.EventArrivedEventArgs e)
    {
      // BeginInvoke queues the search on the UI thread without blocking the watcher, since
      // SearchDevice touches the port and the labels.
      BeginInvoke((MethodInvoker)SearchDevice);
    }

    private void SearchDevice()
    {
      string name = "";
      // On a true result the name passed by ref is shown with the connection type, and the
      // exchange starts; on false only the status label changes.
      if (port.SetPortName(ref name))
      {
        ShowPort(name, port.GetTypeOfConnection());
        port.StartExchange();
      }
      else
        portLabel.Text = "Device not found";
    }

    private void ShowPort(string name, bool needCRC)
    {
      portLabel.Text = name + (needCRC ? ", CRC" : ", no CRC");
    }

    private void port_WriteToDocument(object sender, EventArgs e)
    {
      pageBox.Text = port.HTMLFromHTMLToString();
      // The flag is set only after the page text has been copied into the box.
      port.SetCanSendFlag(true);
    }

    private void requestBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode != Keys.Enter)
        return;
      // This keeps the Enter press from reaching the single-line box, and an empty line queues
      // nothing.
      e.SuppressKeyPress = true;
      if (requestBox.Text != "")
        port.SetQueueFileName(requestBox.Text, "");
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Unsubscribing first keeps a removal notice that arrives during shutdown from queuing a
      // search on a closing form, and the threads stop before the port closes.
      SerialPortService.PortsChanged -= SerialPortService_PortsChanged;
      port.StopThreads();
      port.CloseCOMPort();
      SerialPortService.CleanUp();
      // When the form is minimized or maximized, RestoreBounds keeps its normal place, and the
      // invariant text lets Load parse it back under any culture.
      Settings.Default.WindowGeometry = new RectangleConverter().ConvertToInvariantString(
        WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
      Settings.Default.Save();
    }
  }
}
