// Stand-in for the pult's device, which serves its pages to LocalPult over a USB virtual COM port
// by protocol 20302-008. It opens a pseudo-terminal, links a file COM<n> in the current folder to
// it (Mono's SerialPort opens PortName as a path) and lists the port under
// HKLM\HARDWARE\DEVICEMAP\SERIALCOMM as a USB serial port, where LocalPult looks for it. It speaks
// the device's side of the protocol: BREAK is answered with BREAK (with the CRC flag, or without
// it for a device without CRC), every request frame is ACKed, and the answer page goes one frame
// at a time, on from the offset that LocalPult's ACK names, again from the offset that a REW
// names, and again when no answer comes within a second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Device
{
  public class Device
  {
    public const byte MID_FRAME = 0x00;
    public const byte START_FRAME = 0x01;
    public const byte END_FRAME = 0x02;
    public const byte ACK_FRAME = 0x04;
    public const byte BREAK_FRAME = 0x08;
    public const byte REP_CRC_FRAME = 0x20;
    public const byte CRC_FRAME = 0x40;

    private const string SerialComm = "HARDWARE\\DEVICEMAP\\SERIALCOMM";
    private const int ResendTimeout = 1000;
    private static readonly Encoding Win1251Encoding = Encoding.GetEncoding(1251);

    private readonly string portName;
    private readonly bool crc;
    private readonly string www = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Device).Assembly.CodeBase).LocalPath), "www");
    private readonly List<byte> received = new List<byte>();
    private readonly MemoryStream request = new MemoryStream();
    private readonly object lockWrite = new object();
    private int master = -1, slave = -1;
    private Thread thread;
    private volatile bool running;
    private byte[] answer = new byte[0];
    private int answerOffset = -1; // the offset of the frame waiting for LocalPult's answer, -1 for none
    private int sentAt;

    public Device(string portName, bool crc)
    {
      this.portName = portName;
      this.crc = crc;
    }

    private string ValueName
    {
      get { return "\\Device\\USBSER" + portName.Substring(3).PadLeft(3, '0'); }
    }

    public void Start()
    {
      master = posix_openpt(O_RDWR | O_NOCTTY);
      if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        throw new IOException("no pseudo-terminal: error " + Marshal.GetLastWin32Error());
      string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
      slave = open(slavePath, O_RDWR | O_NOCTTY);
      var termios = new byte[256];
      tcgetattr(slave, termios);
      cfmakeraw(termios);
      tcsetattr(slave, 0, termios);
      File.Delete(portName);
      if (symlink(slavePath, portName) != 0)
        throw new IOException("cannot link " + portName + ": error " + Marshal.GetLastWin32Error());
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialComm))
        key.SetValue(ValueName, portName);
      running = true;
      thread = new Thread(Run) { IsBackground = true };
      thread.Start();
    }

    public void Stop()
    {
      running = false;
      thread.Join();
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialComm))
        key.DeleteValue(ValueName, false);
      File.Delete(portName);
      close(slave);
      close(master);
    }

    /// <summary>
    /// One frame from the device: address 0x80, flags, offset (most significant byte first), data
    /// length, data and, in CRC mode, the CRC low byte first.
    /// </summary>
    public byte[] Frame(byte flags, int offset, byte[] data, int start, int count)
    {
      var frame = new byte[count + (crc ? 9 : 7)];
      frame[0] = 0x80;
      frame[1] = flags;
      frame[2] = (byte)(offset >> 24);
      frame[3] = (byte)(offset >> 16);
      frame[4] = (byte)(offset >> 8);
      frame[5] = (byte)offset;
      frame[6] = (byte)count;
      Array.Copy(data, start, frame, 7, count);
      if (crc)
      {
        frame[1] |= CRC_FRAME;
        ushort sum = LocalPult.Crc16.ComputeChecksum(frame, count + 7);
        if ((sum & 0xFF) == 0)
        {
          frame[1] |= REP_CRC_FRAME;
          sum = LocalPult.Crc16.ComputeChecksum(frame, count + 7);
        }
        frame[count + 7] = (byte)sum;
        frame[count + 8] = (byte)(sum >> 8);
      }
      return frame;
    }

    /// <summary>Writes bytes to LocalPult as they are.</summary>
    public void Write(byte[] bytes)
    {
      lock (lockWrite)
        write(master, bytes, (IntPtr)bytes.Length);
    }

    private void Run()
    {
      var buffer = new byte[4096];
      var poll = new PollFd[] { new PollFd { fd = master, events = POLLIN } };
      while (running)
      {
        if (poll_(poll, 1, 50) > 0 && (poll[0].revents & POLLIN) != 0)
        {
          int n = (int)read(master, buffer, (IntPtr)buffer.Length);
          for (int i = 0; i < n; i++)
            received.Add(buffer[i]);
          while (DecodeFrame())
          {
          }
        }
        lock (lockWrite)
          if (answerOffset >= 0 && Environment.TickCount - sentAt > ResendTimeout)
            SendAnswerFrom(answerOffset);
      }
    }

    /// <summary>
    /// Takes one frame from LocalPult (address 0x00) off the head of what was received and
    /// handles it; bytes that start no whole frame with a right CRC are skipped. False when more
    /// bytes are needed.
    /// </summary>
    private bool DecodeFrame()
    {
      while (received.Count > 0 && received[0] != 0x00)
        received.RemoveAt(0);
      if (received.Count < 7)
        return false;
      byte flags = received[1];
      int count = received[6];
      int length = count + 7 + ((flags & CRC_FRAME) != 0 ? 2 : 0);
      if (length > 64)
      {
        received.RemoveAt(0);
        return true;
      }
      if (received.Count < length)
        return false;
      byte[] frame = received.GetRange(0, length).ToArray();
      if ((flags & CRC_FRAME) != 0 && LocalPult.Crc16.ComputeChecksum(frame, length - 2) != frame[length - 2] + (frame[length - 1] << 8))
      {
        received.RemoveAt(0);
        return true;
      }
      received.RemoveRange(0, length);
      int offset = (frame[2] << 24) | (frame[3] << 16) | (frame[4] << 8) | frame[5];
      switch (flags & 0x0F)
      {
        case BREAK_FRAME:
          request.SetLength(0);
          Write(Frame(BREAK_FRAME, 0, frame, 7, 0));
          break;
        case ACK_FRAME: // REW comes as ACK with flag 0x10: both name the offset to send from
          lock (lockWrite)
            if (offset < answer.Length)
              SendAnswerFrom(offset);
            else
              answerOffset = -1;
          break;
        default:
          if ((flags & START_FRAME) != 0)
            request.SetLength(0);
          request.Write(frame, 7, count);
          Write(Frame(ACK_FRAME, offset + count, frame, 7, 0));
          if ((flags & END_FRAME) != 0)
            Serve(Win1251Encoding.GetString(request.ToArray()));
          break;
      }
      return true;
    }

    private void Serve(string line)
    {
      string[] words = line.Split(new[] { ' ' }, 3);
      string page, file = Path.Combine(www, words.Length > 1 ? words[1].TrimStart('/') : "");
      if (words[0] == "GET" && File.Exists(file))
        page = File.ReadAllText(file);
      else if (words[0] == "POST" && words.Length > 1)
        page = "<html><body><h1>Posted to " + words[1] + "</h1><pre>" + (words.Length > 2 ? words[2] : "") + "</pre></body></html>";
      else
        page = "<html><body><h1>Not found: " + line + "</h1></body></html>";
      lock (lockWrite)
      {
        answer = Win1251Encoding.GetBytes(page);
        SendAnswerFrom(0);
      }
      Console.WriteLine(portName + ": " + line + " -> " + answer.Length + " bytes");
    }

    /// <summary>
    /// Sends the frame of the answer that starts at offset: START first, END last, START+END when
    /// the whole answer fits, MID between; then waits for LocalPult's answer to it.
    /// </summary>
    private void SendAnswerFrom(int offset)
    {
      int count = Math.Min(crc ? 55 : 57, answer.Length - offset);
      byte flags = MID_FRAME;
      if (offset == 0)
        flags |= START_FRAME;
      if (offset + count == answer.Length)
        flags |= END_FRAME;
      Write(Frame(flags, offset, answer, offset, count));
      answerOffset = offset;
      sentAt = Environment.TickCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
      public int fd;
      public short events;
      public short revents;
    }

    private const int O_RDWR = 2, O_NOCTTY = 0x100;
    private const short POLLIN = 1;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
    [DllImport("libc", EntryPoint = "poll")] private static extern int poll_(PollFd[] fds, uint count, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
  }
}
