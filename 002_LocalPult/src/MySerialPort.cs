/*
 * Talks to a USB device over a virtual COM port using frames of at most 64 bytes. It probes
 * registry-listed USB serial ports with a BREAK frame to find the device, sends queued request
 * strings as chunked frames, and reassembles the page data the device streams back into HTML. Two
 * BackgroundWorkers share the port under lockThis: the writer takes requests from filename_queue,
 * sends them through NavigateTo and Send_Mess_AutoEvent, and waits on autoEvent, which only the
 * reader sets when an ACK or BREAK frame arrives. The reader scans incoming bytes for frames
 * addressed 0x80, decodes them in Get_Mess_From_Array, tracks the expected offset in
 * WaitHTMLPointer, answers with ACK or REW frames and resends them each second while WaitTimer
 * runs; NeedCRC, learned from the device's BREAK reply, sets chunk size and CRC use on both sides.
 * Because only the reader signals autoEvent, StartThreads must have run before SetPortName's probe
 * or any awaited send can succeed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.ComponentModel;
using Microsoft.Win32;
using System.Threading;

namespace LocalPult
{
/// <summary>
/// Класс, производящий обмен по USB COM-порту (через виртуальный com-порт) по протоколу 20302-008.
/// </summary>
public class MySerialPort : System.IO.Ports.SerialPort
    {
        // Status
        private const Byte MID_FRAME = 0x00;
        /// <summary>
        /// Bits of the status byte at index 1 of every frame. MID_FRAME is zero, so a data frame
        /// with neither START nor END set is a middle chunk, and outgoing frames also carry 0x00 in
        /// byte 0. On receive only the low nibble picks the frame kind; CRC_FRAME means the last
        /// two bytes hold a CRC, REP_CRC_FRAME is added when that CRC's low byte would be zero, and
        /// REW_FRAME is combined with ACK_FRAME by Send_ACK_REW.
        /// </summary>
        private const Byte START_FRAME = 0x01;
        private const Byte END_FRAME = 0x02;
        private const Byte ACK_FRAME = 0x04;
        private const Byte BREAK_FRAME = 0x08;
        private const Byte REW_FRAME = 0x10;
        private const Byte REP_CRC_FRAME = 0x20;
        private const Byte CRC_FRAME = 0x40;

        /// <summary>
        /// Outcome of Get_Mess_From_Array. The reader's switch consumes the whole frame for pdrOk,
        /// pdrWrongPacketOffset, pdrEndOfFile, pdrACK and pdrBREAK, but advances only one byte for
        /// pdrError and pdrBadCRC, so scanning can still find a real 0x80 frame start inside the
        /// rejected bytes.
        /// </summary>
        private enum PacketDecodeResult
        {
            pdrOk,
            pdrError,
            pdrBadCRC,
            pdrWrongPacketOffset,
            pdrEndOfFile,
            pdrACK,
            pdrBREAK
        }

        /// <summary>
        /// The send methods here return Ok when the frame was written and, if an answer was
        /// awaited, autoEvent was signalled in time; any other outcome is Error.
        /// </summary>
        private enum ExchangeResult
        {
            Error, Ok, Interrupt
        }

        // Constants
        private bool? NeedCRC = null;

        /// <summary>
        /// Signalled only by Get_Mess_From_Array on the reader worker when an ACK or BREAK frame
        /// arrives, and waited on by Send_Mess_AutoEvent; being auto-reset, one signal releases one
        /// wait and then clears itself.
        /// </summary>
        private AutoResetEvent autoEvent = new AutoResetEvent(false);

        /// <summary>
        /// Request that StartExchange queues; it does not begin with "POST", so NavigateTo sends it
        /// without progress reports.
        /// </summary>
        private const string StartPage = "GET /index.htm";

        /// <summary>
        /// Milliseconds Send_Break waits for the device's answer; Find_Device_COM_Port treats a
        /// port that stays silent this long as having no device.
        /// </summary>
        const UInt16 BREAKSendDelay = 100;
        /// <summary>
        /// Milliseconds each Send_File_Name chunk waits for an ACK or BREAK before NavigateTo gives
        /// up, closes the port and returns Error.
        /// </summary>
        const UInt16 FileSendDelay = 3000;

        /// <summary>
        /// Chunk sizes for NavigateTo: with a CRC a frame is 7 header bytes + 55 data + 2 CRC = 64,
        /// without one 7 + 57 = 64. The CRC size applies while NeedCRC is null or true; only a
        /// BREAK reply without CRC_FRAME makes NeedCRC false.
        /// </summary>
        const byte CRCFrameLength = 55;         // Строка с CRC должна содержать не более чем 55 байт
        const byte NoCRCFrameLength = 57;       // Строка без CRC должна содержать не более чем 57 байт
        const byte FullFrameLength = 64;        // Фрейм может составлять не более 64 (0x40) байт
        /// <summary>
        /// The writer worker sends a queued request even while filename_queue.CanSend is false once
        /// more than this many milliseconds have passed since its CreationTime.
        /// </summary>
        const Int32 TimeWaitAnswer = 10000;     // Максимальное время ожидания ответа от сервера, миллисекунд

        /// <summary>
        /// Serialises port use (Open, Close, Read, Write, BytesToRead, and PortName and BaudRate
        /// changes) between the two workers and calling threads; lockClean guards only
        /// NeedCleanBrokenBuff.
        /// </summary>
        private object lockThis = new object();
        private object lockClean = new object();

        // Control variables
        private BackgroundWorker FileNameWriteThread;
        private BackgroundWorker ReadFromPortThread;
        /// <summary>
        /// Set in the finally block of each worker's DoWork; StopThreads waits on them, so it
        /// returns only after the matching loop has exited.
        /// </summary>
        private AutoResetEvent FileNameWriteThreadEvent = new AutoResetEvent(false);
        private AutoResetEvent ReadFromPortThreadEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set by the writer before each new request and consumed by the reader, which then drops
        /// any partial frame left in prev_buff from the previous response.
        /// </summary>
        private bool NeedCleanBrokenBuff = false;

        /// <summary>
        /// Калибровка
        /// </summary>
        private static string UVP_Karta_File_Name = "";

        // Предварительное описание
        private class WaitTimer : System.Diagnostics.Stopwatch
        {
            /// <summary>
            /// Chooses what the reader resends each time the timer passes WaitTimerTimeout: true an
            /// ACK, false an ACK with REW_FRAME, null nothing but a timer restart. It keeps its
            /// last value until the reader sets it again on starting the timer.
            /// </summary>
            private bool? _IsACK = null;
            public bool? IsACK
            {
                get { return _IsACK; }
                set { _IsACK = value; }
            }
        }

        // Working variables
        private MyQueue filename_queue = new MyQueue();
        /// <summary>
        /// Accumulates the page being received: START and START|END frames clear it and write their
        /// data, and MID and END frames append only when their offset equals WaitHTMLPointer.
        /// </summary>
        private MyMemoryStream HTML = new MyMemoryStream(0x100000);
        /// <summary>
        /// Offset of the next byte expected from the device, the last accepted frame's offset plus
        /// its data length; every ACK and REW carries it. Zero means no transfer in progress:
        /// pdrEndOfFile resets it, and a MID frame seen while it is zero is accepted without
        /// storing data.
        /// </summary>
        private UInt32 WaitHTMLPointer = 0;
        /// <summary>
        /// The WaitHTMLPointer value for which a REW was last sent, so a run of misplaced frames
        /// triggers one REW per expected offset; cleared at end of file.
        /// </summary>
        private UInt32 REWLastPos = 0;

        // USB monitor
        USBPortMonitor monitor;

        // Timer
        private WaitTimer timer;
        /// <summary>
        /// Interval after which the reader resends its last ACK or REW and restarts the timer; this
        /// repeats every second until a good frame, end of file, ACK or BREAK resets the timer.
        /// </summary>
        const int WaitTimerTimeout = 1000;  // Если в течение 1 секунды получены некорректные байты, пытаемся запросить повторно

        // Constructor
        public MySerialPort(Form _parent)
            : base()
        {
            // The port is closed when the monitor reports removal of the port this instance is
            // using.
            this.monitor = new USBPortMonitor(_parent);
            monitor.OnUSBPortRemoved += new USBPortAction(monitor_OnUSBPortRemoved);

            this.timer = new WaitTimer();

            // A Write that times out is caught in Send_Mess_AutoEvent and returned as Error; a
            // failing Read ends the reader's current pass.
            this.WriteTimeout = 500;
            this.ReadTimeout = 500;
            this.Parity = Parity.Even;
            try
            {
                // A ParityReplace of 0 turns off parity-error replacement, so a byte with a parity
                // error is delivered as received instead of being swapped for a substitute, and is
                // left to the reader's frame checks.
                this.ParityReplace = 0;
            }
            catch (NotImplementedException) { } // a runtime without ParityReplace keeps its default
            this.ReadBufferSize = 0x10000;
            this.WriteBufferSize = 0x400;

            // background thread IntFileNameWrite
            this.FileNameWriteThread = new BackgroundWorker();
            // Both workers support cancellation, used by StopThreads, and progress reports, which
            // carry notifications as numeric codes mapped by the ProgressChanged handlers.
            this.FileNameWriteThread.WorkerSupportsCancellation = true;
            this.FileNameWriteThread.WorkerReportsProgress = true;
            this.FileNameWriteThread.DoWork += new DoWorkEventHandler(FileNameWriteThreadDoWork);
            this.FileNameWriteThread.ProgressChanged += 
                new ProgressChangedEventHandler(FileNameWriteThread_ProgressChanged);
            this.FileNameWriteThread.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(FileNameWriteThread_RunWorkerCompleted);


            // background thread ReadFromPort
            this.ReadFromPortThread = new BackgroundWorker();
            this.ReadFromPortThread.WorkerSupportsCancellation = true;
            this.ReadFromPortThread.WorkerReportsProgress = true;
            this.ReadFromPortThread.DoWork += new DoWorkEventHandler(ReadFromPortThreadDoWork);
            this.ReadFromPortThread.ProgressChanged +=
                new ProgressChangedEventHandler(ReadFromPortThread_ProgressChanged);
            this.ReadFromPortThread.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(ReadFromPortThread_RunWorkerCompleted);
        }

        /// <summary>
        /// Completion reaches StopThreads through ReadFromPortThreadEvent, set in DoWork's finally
        /// block, so nothing is done here.
        /// </summary>
        void ReadFromPortThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        void FileNameWriteThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Only removal of the port currently in PortName closes it; other USB ports coming and
        /// going are ignored.
        /// </summary>
        void monitor_OnUSBPortRemoved(string aPortName)
        {
            if (aPortName.Equals(this.PortName))
            {
                // Закрываем порт
                CloseCOMPort();
            }
        }


        /// <summary>
        /// Runs through the synchronization context BackgroundWorker captured in RunWorkerAsync, so
        /// if StartThreads ran on the UI thread these events fire there. Code 0 raises
        /// ProgressBarStart and 1 ProgressBarProcess with the int in UserState, 2 ProgressBarStop,
        /// and 3 WriteToDocument once a page is complete.
        /// </summary>
        private void ReadFromPortThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports still queued when StopThreads cancels the worker are dropped here instead of
            // raising events.
            if ((sender as BackgroundWorker).CancellationPending) return;
            switch (e.ProgressPercentage)
            {
                // PreLoad
                case 0x00:
                    this.OnProgressBarStart((int)e.UserState);
                    break;
                // Download
                case 0x01:
                    this.OnProgressBarProcess((int)e.UserState);
                    break;
                // Close Download
                case 0x02:
                    this.OnProgressBarStop(EventArgs.Empty);
                    break;
                // Write page
                case 0x03:
                    this.OnWriteToDocument(EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// Writer codes: 0 to 2 drive the same progress events as the reader, 3 raises
        /// FileProgressStart after a request was sent, 4 DeviceConnected with the port name in
        /// UserState, and 5 DeviceUnConnected after a failed send.
        /// </summary>
        private void FileNameWriteThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if ((sender as BackgroundWorker).CancellationPending) return;
            switch (e.ProgressPercentage)
            {
            // PreLoad
            case 0x00:
                this.OnProgressBarStart((int)e.UserState);
                break;
            // Upload
            case 0x01:
                this.OnProgressBarProcess((int)e.UserState);
                break;
            // Close Upload
            case 0x02:
                this.OnProgressBarStop(EventArgs.Empty);
                break;
            //Start upload
            case 0x03:
                this.OnFileProgressStart(EventArgs.Empty);
                break;
            // Connect device
            case 0x04:
                // NeedCRC is read when this handler runs, and a null value is reported as false.
                this.OnDeviceConnected((string)e.UserState, NeedCRC == true);
                break;
            // unconnect device
            case 0x05:
                this.OnDeviceUnConnected(EventArgs.Empty);
                break;
            }
        }


        public delegate void IntValueEventHandler(object sender, int val);
        public event IntValueEventHandler ProgressBarProcess;
        public event IntValueEventHandler ProgressBarStart;
        public event EventHandler ProgressBarStop;
        public event EventHandler WriteToDocument;
        public event EventHandler FileProgressStart;
        public delegate void StrBoolValueEventHandler(object sender, string val, bool NeedCRC);
        public event StrBoolValueEventHandler DeviceConnected;
        public event EventHandler DeviceUnConnected;

        protected virtual void OnProgressBarProcess(int val)
        {
            if (ProgressBarProcess != null)
                ProgressBarProcess(this, val);
        }

        protected virtual void OnProgressBarStart(int val)
        {
            if (ProgressBarStart != null)
                ProgressBarStart(this, val);
        }

        protected virtual void OnProgressBarStop(EventArgs e)
        {
            if (ProgressBarStop != null)
                ProgressBarStop(this, e);
        }

        protected virtual void OnWriteToDocument(EventArgs e)
        {
            if (WriteToDocument != null)
                WriteToDocument(this, e);
        }

        protected virtual void OnFileProgressStart(EventArgs e)
        {
            if (FileProgressStart != null)
                FileProgressStart(this, e);
        }

        protected virtual void OnDeviceConnected(string val, bool NeedCRC)
        {
            if (DeviceConnected != null)
                DeviceConnected(this, val, NeedCRC);
        }

        protected virtual void OnDeviceUnConnected(EventArgs e)
        {
            if (DeviceUnConnected != null)
                DeviceUnConnected(this, e);
        }

        /// <summary>
        /// Closes a port by first stopping SerialPort's internal event-loop thread through
        /// reflection on private fields. It sets endEventLoop, calls SetCommMask with an empty mask
        /// so the loop's pending wait for a comm event returns, waits for eventLoopEndedSignal,
        /// disposes the internal stream and only then calls Close. It locks the port object itself,
        /// a lock separate from the lockThis that CloseCOMPort already holds.
        /// </summary>
        private static void SafeClose(System.IO.Ports.SerialPort p)
        {
            lock (p)
            {
                // get reference to System.IO.Ports.SerialPort.internalSerialStream
                Stream s = (Stream)typeof(System.IO.Ports.SerialPort)
                    .GetField("internalSerialStream",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(p); // a runtime without this field has no stream to stop
                // A null stream sends the method straight to Close.
                if (s != null)
                {
                    // get reference to internalSerialStream.eventRunner
                    object o = s.GetType()
                        .GetField("eventRunner",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic)
                        .GetValue(s);
                    // get reference to SerialStream._handle
                    Microsoft.Win32.SafeHandles.SafeFileHandle h = (Microsoft.Win32.SafeHandles.SafeFileHandle)s.GetType()
                        .GetField("_handle",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic)
                        .GetValue(s);
                    try
                    {
                        // set private field eventRunner.endEventLoop := true
                        o.GetType()
                            .GetField("endEventLoop",
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.NonPublic)
                            .SetValue(o, true);
                        // Makes the endEventLoop write visible to the event-loop thread before it
                        // is woken, so on waking it sees the flag and leaves its loop.
                        Thread.MemoryBarrier();
                        // raise CommEvent that the event runner is waiting for
                        SetCommMask(h, 0);
                        // wait until event runner is done
                        ((ManualResetEvent)o.GetType()
                            .GetField("eventLoopEndedSignal",
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.NonPublic)
                            .GetValue(o)).WaitOne();
                    }
                    catch { }
                    // Disposed in its own try so that a failure here is swallowed and Close below
                    // still runs.
                    try
                    {
                        // dispose internalSerialStream                    
                        s.Dispose();
                    }
                    catch { }
                }
                // unlock them before calling close
                p.Close();
            }
        }



        /// <summary>
        /// Win32 SetCommMask; a mask of 0 clears the monitored events, which makes a pending
        /// WaitCommEvent on the handle return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetCommMask(
            Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            Int32 dwEvtMask);

        /// <summary>
        /// Closes the port if it is open, under lockThis so no worker reads or writes during the
        /// close. Every exception is swallowed, so callers cannot tell a failed close from a
        /// successful one.
        /// </summary>
        public void CloseCOMPort()
        {
            lock (lockThis)
            {
                try
                {
                    if (this.IsOpen)
                    {
                        // A removed device's buffers can't be discarded; its port is closed all the same.
                        try
                        {
                            this.DiscardInBuffer();
                            this.DiscardOutBuffer();
                        }
                        catch { }
                        SafeClose(this);
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Проверяет, подключено ли к порту подходящее устройство
        /// </summary>
        /// <returns>
        /// <list type="bullet">
        /// <item>Ok - устройство подключено</item>
        /// <item>Error - устройство не подключено</item>
        /// </list>
        /// </returns>
        private ExchangeResult Check_Connection()
        {
            // A port counts as connected when the device answers a BREAK within BREAKSendDelay;
            // that answer also sets NeedCRC.
            return Send_Break();
        }

        /// <summary>
        /// Возвращает список активных последовательных портов USB. Не способен определять закрытые последовательные порты.
        /// </summary>
        /// <returns>Список имен портов</returns>
        private Collection<string> MyGetPortNames()
        {
            // Reads HKLM\HARDWARE\DEVICEMAP\SERIALCOMM, where each value name is a driver device
            // and each value its port name, keeping only names containing USBSER, VCP, Serial or
            // mxuport. A missing key gives an empty list.
            var Names = new Collection<string>();
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (rk == null)
                return Names;
            foreach (string s in rk.GetValueNames())
            {
                if (s.Contains("USBSER") || s.Contains("VCP") || s.Contains("Serial") || s.Contains("mxuport"))
                {
                    string value = rk.GetValue(s).ToString();
                    // A value "COM12" gives "12" and then the port "COM12"; a value without "COM"
                    // is skipped because Replace leaves it unchanged.
                    string withoutCOM = value.Replace("COM", "");
                    string portName = "COM";
                    if (withoutCOM != value)
                    {
                        // Digits are copied up to the first non-digit, so any text after the
                        // number is dropped.
                        for (int i = 0; i < withoutCOM.Length; i++)
                        {
                            if (!Char.IsDigit(withoutCOM[i]))
                                break;
                            portName += withoutCOM[i];
                        }
                        Names.Add(portName);
                    }
                }
            }
            rk.Close();
            return Names;
        }

        /// <summary>
        /// Ищет СОМ-порты, по которым подходящее устройство
        /// </summary>
        /// <returns>Если нет - пустая строка, если есть - имя порта</returns>
        private string Find_Device_COM_Port()
        {
            // Tries each candidate in registry order: sets its name and 115200 baud, opens it and
            // probes with a BREAK. The first port that answers is returned and left open, a port
            // that fails to open is skipped, and one that stays silent is closed. Returns "" when
            // no port answers.
            string portName = "";
            foreach (string s in MyGetPortNames())
            {
                lock (lockThis)
                {
                    // PortName and BaudRate change only under lockThis, so a worker never reads
                    // from a port whose settings are changing.
                    this.PortName = s;
                    this.BaudRate = 115200;
                }
                lock (lockThis)
                {
                    try
                    {
                        this.Open();
                    }
                    catch (Exception) { continue; }
                }
                // Called outside lockThis because Send_Mess_AutoEvent takes the lock itself and
                // then waits for the reader, which needs that lock to read the reply.
                if (this.Check_Connection() == ExchangeResult.Ok)
                {
                    portName = s;
                    break;
                }
                this.CloseCOMPort();
            }

            return portName;
        }

        /// <summary>
        /// Отправляет запрос на отображение соответствующего файла сервером.
        /// </summary>
        /// <param name="worker">Фоновый процесс, которому сообщается о ходе передачи</param>
        /// <param name="str">Имя файла</param>
        /// <returns></returns>
        private ExchangeResult NavigateTo(BackgroundWorker worker, string str)
        {
            // Sends str as chunks of at most MaxChar characters, each waited for by
            // Send_File_Name. Chunk offsets are character offsets, which equal byte offsets
            // because Windows-1251 uses one byte per character. On the first failed chunk it stops
            // progress, closes the port and returns Error without sending the rest.
            int length = 0;
            int tail = 0;
            byte Status;

            ExchangeResult result = ExchangeResult.Error;
            // A null NeedCRC is treated like true, so before any BREAK reply the smaller CRC-sized
            // chunks are used.
            byte MaxChar = NeedCRC != false ? CRCFrameLength : NoCRCFrameLength;
            // определяем, сколько полных пакетов потребуется для передачи
            length = str.Length / MaxChar; // всего передаем length+1 пакет
            // With MaxChar 55, a 120-character string gives length 2 and tail 10, sent as START at
            // 0 (55), MID at 55 (55) and END at 110 (10). 110 characters give START then END, and
            // 30 characters give length 0 and one START|END frame.
            tail = str.Length % MaxChar; // минус если 0 байтов не осталось остаток пакета
            // Progress is shown only for requests starting with "POST": ProgressBarStart gets the
            // number of full chunks and ProgressBarProcess the count sent so far.
            bool needprogress = str.StartsWith("POST");
            if (needprogress)
                if (worker.WorkerReportsProgress)
                    worker.ReportProgress(0, length);
            if (length == 0) // это последний пакет
            {
                // A short string, and also an empty one with a data length of 0, goes as a single
                // frame at offset 0 flagged both start and end.
                result = Send_File_Name(str, 0, (byte)tail, START_FRAME | END_FRAME);
                if (result == ExchangeResult.Error)
                {
                    if (needprogress)
                        if (worker.WorkerReportsProgress)
                            worker.ReportProgress(2);
                    this.CloseCOMPort();
                    return result;
                }
            }
            else
            {
                for (int i = 1; i <= length; i++)
                {
                    Status = MID_FRAME;
                    // Later checks override earlier ones: the first chunk is START, the last full
                    // chunk is END only when there is no tail, and a lone full chunk with no tail
                    // is START|END; every other chunk stays MID.
                    if (length >= 1 && i == 1)
                        Status = START_FRAME; // это первый пакет if ( >1 packet
                    if (tail == 0 && length == i)
                        Status = END_FRAME;//это последний полный пакет если в нем не осталось остатка
                    if (tail == 0 && length == 1)
                        Status = END_FRAME | START_FRAME;//это последний полный пакет 
                                        //если в нем не осталось остатка и пакет всего один
                    result = Send_File_Name(str, (i - 1) * MaxChar, (byte)MaxChar, Status);
                    // Each full chunk starts at (i − 1) × MaxChar and carries exactly MaxChar
                    // characters.
                    if (result == ExchangeResult.Error)
                    {
                        if (needprogress)
                            if (worker.WorkerReportsProgress)
                                worker.ReportProgress(2);
                        this.CloseCOMPort();
                        return result;
                    }
                    if (needprogress)
                        if (worker.WorkerReportsProgress)
                            worker.ReportProgress(1, i);
                }
                // The tail goes at offset length × MaxChar as an END frame; when tail is 0 the
                // last full chunk already carried END.
                if (tail != 0) // в пакете остался остаток либо в файле не достаточно 
                {
                    result = Send_File_Name(str, length * MaxChar, (byte)tail, END_FRAME);
                    if (result == ExchangeResult.Error)
                    {
                        if (needprogress)
                            if (worker.WorkerReportsProgress)
                                worker.ReportProgress(2);
                        this.CloseCOMPort();
                        return result;
                    }
                }
            }
            if (needprogress)
                if (worker.WorkerReportsProgress)
                    worker.ReportProgress(2);
            return ExchangeResult.Ok;
        }


        /// <summary>
        /// Отправляет ответ, подтверждающий получение корректного пакета.
        /// </summary>
        /// <param name="offset">Смещение полученного пакета</param>
        /// <returns></returns>
        private ExchangeResult Send_ACK(UInt32 offset)
        {
            // Формирование команды подтверждения
            Byte[] Send_Buff = new Byte[FullFrameLength];
            // Header
            Send_Buff[0] = MID_FRAME;
            // An ACK carries the receiver's next expected offset, as passed in by the reader, and
            // byte 6 is 0 because it has no data.
            Send_Buff[1] = ACK_FRAME; 
            // Offset is written big-endian into bytes 2–5: on a little-endian host
            // GetBytes(offset)[3] is the most significant byte, so 300 (0x12C) becomes 00 00 01
            // 2C.
            Send_Buff[2] = BitConverter.GetBytes(offset)[3];
            Send_Buff[3] = BitConverter.GetBytes(offset)[2];
            Send_Buff[4] = BitConverter.GetBytes(offset)[1];
            Send_Buff[5] = BitConverter.GetBytes(offset)[0];
            // Bytes data length
            Send_Buff[6] = 0x00;
            // Data
            Byte data_length = 7;
            // CRC_FRAME is set in the flags before the checksum is taken, because the CRC covers
            // all 7 header bytes, the flags byte included.
            if (NeedCRC != false)
            {
                Send_Buff[1] += CRC_FRAME;
                UInt16 crc = Crc16.ComputeChecksum(Send_Buff, data_length);
                // When the CRC's low byte would be 0x00, REP_CRC_FRAME is added and the CRC
                // computed again over the changed flags; the new value is used whatever its low
                // byte.
                if ((crc & 0xFF) == 0x00)
                {
                    Send_Buff[1] += REP_CRC_FRAME;
                    crc = Crc16.ComputeChecksum(Send_Buff, data_length);
                }
                // The CRC is stored low byte first, at index 7 then the high byte at 8, matching
                // how Get_Mess_From_Array reads it back as (buff[n−1] << 8) + buff[n−2].
                Send_Buff[8] = (Byte)((crc >> 8) & 0xFF);
                Send_Buff[7] = (Byte)(crc & 0xFF);
                data_length += 2;
            }
            // Written without waiting for an answer, so the result is Error only when opening or
            // writing fails.
            return Send_Mess_AutoEvent(Send_Buff, data_length, true, 0);
        }


        /// <summary>
        /// Отправляет запрос на REW, если прием идет по кускам/с ошибками
        /// </summary>
        /// <param name="offset">Смещение полученного пакета</param>
        /// <returns></returns>
        private ExchangeResult Send_ACK_REW(UInt32 offset)
        {
            // Формирование команды подтверждения
            Byte[] Send_Buff = new Byte[FullFrameLength];
            // Header
            Send_Buff[0] = MID_FRAME;
            // Same layout as Send_ACK but with flags ACK_FRAME + REW_FRAME (0x14). The reader
            // sends it when a frame arrives at an offset other than WaitHTMLPointer, and resends
            // it each second while IsACK is false.
            Send_Buff[1] = ACK_FRAME + REW_FRAME;
            Send_Buff[2] = BitConverter.GetBytes(offset)[3];
            Send_Buff[3] = BitConverter.GetBytes(offset)[2];
            Send_Buff[4] = BitConverter.GetBytes(offset)[1];
            Send_Buff[5] = BitConverter.GetBytes(offset)[0];
            // Bytes data length
            Send_Buff[6] = 0x00;
            // Data
            Byte data_length = 7;
            if (NeedCRC != false)
            {
                Send_Buff[1] += CRC_FRAME;
                UInt16 crc = Crc16.ComputeChecksum(Send_Buff, data_length);
                if ((crc & 0xFF) == 0x00)
                {
                    Send_Buff[1] += REP_CRC_FRAME;
                    crc = Crc16.ComputeChecksum(Send_Buff, data_length);
                }
                Send_Buff[8] = (Byte)((crc >> 8) & 0xFF);
                Send_Buff[7] = (Byte)(crc & 0xFF);
                data_length += 2;
            }
            return Send_Mess_AutoEvent(Send_Buff, data_length, true, 0);
        }


        /// <summary>
        /// Отправляет имя файла, который необходимо активизировать
        /// </summary>
        /// <param name="str">Требуемый файл</param>
        /// <param name="offset">Смещение</param>
        /// <param name="count">Длина</param>
        /// <param name="Status">Статус пакета</param>
        /// <returns></returns>
        private ExchangeResult Send_File_Name(string str, int offset, byte count, byte Status)
        {
            // Генерация буфера для передач
            Encoding Win1251Encoding = Encoding.GetEncoding(1251);
            // Layout: byte 0 is 0x00, byte 1 the status flags, bytes 2–5 the chunk's start offset
            // big-endian, byte 6 the character count, then count Windows-1251 bytes from index 7,
            // then the optional CRC. With count at most 55 with CRC or 57 without, the frame fits
            // the 64-byte buffer.
            var Data = new Byte[FullFrameLength];
            Data[0] = 0x00;
            Data[1] = Status;
            Data[2] = BitConverter.GetBytes(offset)[3];
            Data[3] = BitConverter.GetBytes(offset)[2];
            Data[4] = BitConverter.GetBytes(offset)[1];
            Data[5] = BitConverter.GetBytes(offset)[0];
            Data[6] = count; // Данные начинаются с 7-го байта
            // Encodes only the characters from offset to offset + count directly into the frame
            // after the header.
            Win1251Encoding.GetBytes(str, offset, count, Data, 7);

            // The length sent is header plus data, e.g. 7 + 55 = 62 bytes, or 64 once the CRC is
            // appended.
            UInt16 data_length = (UInt16)(count + 7);
            if (NeedCRC != false)
            {
                Data[1] += CRC_FRAME;
                UInt16 crc = Crc16.ComputeChecksum(Data, data_length);
                if ((crc & 0xFF) == 0x00)
                {
                    Data[1] += REP_CRC_FRAME;
                    crc = Crc16.ComputeChecksum(Data, data_length);
                }
                // The CRC follows the data: with count 10 it lands at index 17 (low byte) and 18
                // (high byte).
                Data[count + 8] = (byte)(crc >> 8 & 0xFF);
                Data[count + 7] = (byte)(crc & 0xFF);
                data_length += 2;
            }
            // Waits up to FileSendDelay for any ACK or BREAK from the device, whatever offset that
            // frame carries.
            return Send_Mess_AutoEvent(Data, (byte)data_length, false, FileSendDelay);
        }

        /// <summary>
        /// Отправляет данные по COM Порту с ожиданием результатов
        /// </summary>
        /// <param name="data"></param>
        /// <param name="data_length"></param>
        /// <param name="ACK_Send"></param>
        /// <param name="SendDelay"></param>
        /// <returns></returns>
        private ExchangeResult Send_Mess_AutoEvent(Byte[] data, Byte data_length, bool ACK_Send, int SendDelay)
        {
            // Copying into a fresh 64-byte buffer requires data to be no longer than
            // FullFrameLength; every caller here passes a 64-byte array.
            Byte[] Send_Buf = new byte[FullFrameLength];
            bool answered = true;
            data.CopyTo(Send_Buf, 0);
            lock (lockThis)
            {
                try
                {
                    // Reopens a port closed after a failure or by SetPortName, so the next send
                    // reconnects without an explicit Open. An exception from Open or Write returns
                    // Error without waiting.
                    if (!this.IsOpen)
                        this.Open();
                    // An ACK or BREAK that came late for an earlier send must not answer this one.
                    if (!ACK_Send)
                        autoEvent.Reset();
                    // The reset above happens before the write and inside the lock, so the reply
                    // to this frame, which can only come after the write, is not cleared by it.
                    if (this.IsOpen)
                        this.Write(Send_Buf, 0, data_length);
                }
                catch
                {
                    return ExchangeResult.Error;
                }
            }
            // Only answer-expecting sends wait, and the wait runs outside lockThis so the reader
            // can take the lock, read the reply and signal autoEvent.
            if (!ACK_Send)
                if (!autoEvent.WaitOne(SendDelay, false))
                    answered = false;
            if (answered)
                return ExchangeResult.Ok;
            return ExchangeResult.Error;
        }


        /// <summary>
        /// Передает break в устройство
        /// </summary>
        /// <returns>Ок, если пришел тот же break</returns>
        private ExchangeResult Send_Break()
        {
            // BREAK frame with zero offset and no data. The device's reply is what sets NeedCRC,
            // so the first probe carries a CRC because NeedCRC is still null.
            Byte[] Send_Buff = new Byte[FullFrameLength];
            // Header
            Send_Buff[0] = MID_FRAME;
            Send_Buff[1] = BREAK_FRAME;
            Send_Buff[2] = 0x00;
            Send_Buff[3] = 0x00;
            Send_Buff[4] = 0x00;
            Send_Buff[5] = 0x00;
            // 
            Send_Buff[6] = 0x00;
            // Data
            Byte Data_Length = 7;
            if (NeedCRC != false)
            {
                Send_Buff[1] += CRC_FRAME;
                UInt16 crc = Crc16.ComputeChecksum(Send_Buff, Data_Length);
                if ((crc & 0xFF) == 0x00)
                {
                    Send_Buff[1] += REP_CRC_FRAME;
                    crc = Crc16.ComputeChecksum(Send_Buff, Data_Length);
                }
                Send_Buff[8] = (byte)(crc >> 8 & 0xFF);
                Send_Buff[7] = (byte)(crc & 0xFF);
                Data_Length += 2;
            }
            return Send_Mess_AutoEvent(Send_Buff, Data_Length, false, BREAKSendDelay);
        }


        /// <summary>
        /// Возвращает тип соединения
        /// </summary>
        /// <returns></returns>
        public bool GetTypeOfConnection()
        {
            // True only after a device BREAK reply carried CRC_FRAME; false both before any reply
            // and when the device works without CRC.
            return NeedCRC == true;
        }

        /// <summary>
        /// Устанавливает имя файла в пакете Queue
        /// </summary>
        /// <param name="filename"></param>
        public void SetQueueFileName(string filename, string framename)
        {
            // Only hands the pair to filename_queue; the writer worker later sends its FileName,
            // and this class does not send the frame name.
            FrameName_and_FileName_Struct request = new FrameName_and_FileName_Struct(filename, framename);
            filename_queue.Set(request);
        }

        /// <summary>
        /// текущее имя файла
        /// </summary>
        /// <returns></returns>
        public string GetQueueTekFileName()
        {
            return this.filename_queue.TekFileName;
        }

        public string HTMLFromHTMLToString()
        {
            // The page is complete once WriteToDocument has fired, which happens on a START|END
            // frame or a matching END frame.
            return HTML.FromHTMLToString();
        }

        public MemoryStream HTMLCopyToMemoryStream()
        {
            return HTML.CopyToMemoryStream();
        }


        /// <summary>
        /// текущее имя фрейма
        /// </summary>
        /// <returns></returns>
        public string GetQueueTekFrameName()
        {
            return this.filename_queue.TekFrameName;
        }


        public string HTMLRead(int pos, int count)
        {
            return HTML.Read(pos, count);
        }

        public int GetHTMLLength()
        {
            return HTML.length;
        }

        /// <summary>
        /// Static, so the value is shared by every instance; this class only stores it and hands it
        /// back.
        /// </summary>
        public static string GetKartaName()
        {
            return UVP_Karta_File_Name;
        }

        public static void SetKartaName(string str)
        {
            UVP_Karta_File_Name = str;
        }
 
        /// <summary>
        /// Активирует фоновые процессы чтения записи.
        /// </summary>
        public void StartThreads()
        {
            // Both workers must run before SetPortName or any request, because only the reader
            // signals the answers the writer waits for. RunWorkerAsync throws if a worker is still
            // busy.
            this.FileNameWriteThread.RunWorkerAsync();
            this.ReadFromPortThread.RunWorkerAsync();
        }
        /// <summary>
        /// Останавливает фоновые процессы чтения записи.
        /// </summary>
        public void StopThreads()
        {
            // For each running worker it turns off progress reporting, requests cancellation and
            // blocks until DoWork's finally sets the matching event. Every ReportProgress call is
            // guarded by WorkerReportsProgress because ReportProgress throws once that flag is
            // false. A send already waiting on autoEvent can hold the writer for up to
            // FileSendDelay.
            if (this.FileNameWriteThread.IsBusy)
            {
                this.FileNameWriteThread.WorkerReportsProgress = false;
                this.FileNameWriteThread.CancelAsync(); // Aborted by user
                FileNameWriteThreadEvent.WaitOne();
            }
            if (this.ReadFromPortThread.IsBusy)
            {
                this.ReadFromPortThread.WorkerReportsProgress = false;
                this.ReadFromPortThread.CancelAsync(); // Aborted by user
                ReadFromPortThreadEvent.WaitOne();
            }
        }

        /// <summary>
        /// Ищет подходящее устройство и если находит - подключается к нему
        /// </summary>
        /// <param name="str">Имя порта</param>
        /// <returns>
        /// <list type="bullet">
        /// <item>true - устройство подключено</item>
        /// <item>false - устройство не подключено</item>
        /// </list>
        /// </returns>
        public bool SetPortName(ref string str)
        {
            // Closes any open port, probes for the device, closes the port the probe left open,
            // and only stores its name and baud rate; the next send reopens it. On failure str
            // becomes "" and false is returned.
            CloseCOMPort();
            str = Find_Device_COM_Port();
            if (str == "")
                return false;
            CloseCOMPort();
            // Задание характеристик последовательного порта
            lock (lockThis)
            {
                this.PortName = str;
                this.BaudRate = 115200;
            }
            return true;
        }

        /// <summary>
        /// Устанавливает признак того, что фрейму нужно оправить запрос на сервер
        /// </summary>
        /// <param name="value"></param>
        public void SetCanSendFlag(bool value)
        {
            // While CanSend is false the writer holds queued requests until TimeWaitAnswer has
            // passed since their CreationTime.
            this.filename_queue.CanSend = value;
        }

        /// <summary>
        /// Задает фрейм для обработки (нижний левый) в pult'е - StartPage, и номер файла.
        /// </summary>
        public void StartExchange()
        {
            // The start page is queued only when sending is allowed; otherwise nothing is queued.
            FrameName_and_FileName_Struct request = new FrameName_and_FileName_Struct(StartPage, "");
            if (filename_queue.CanSend == true)
                filename_queue.Set(request);
        }

        private UInt32 CalcOffset(Byte[] buff)
        {
            // Reads bytes 2–5 as a big-endian offset by reversing them for BitConverter on a
            // little-endian host: 00 00 01 2C gives 300.
            return BitConverter.ToUInt32(new byte[] { buff[5], buff[4], buff[3], buff[2] }, 0);
        }

        private void ReadFromPortThreadDoWork(object sender, DoWorkEventArgs e)
        {
            // Polls BytesToRead, reads the waiting bytes after any saved partial frame, scans them
            // for frames starting with 0x80, decodes each, sends ACK or REW replies, and resends
            // the last reply once a second while the timer runs. buff_length is first the number
            // of bytes available, then the number still unscanned from index i.
            BackgroundWorker worker = sender as BackgroundWorker;
            int buff_length;

            // One read lands here: a saved partial frame of under 64 bytes at the start, then the
            // newly read bytes.
            byte[] buff = new byte[131072];
            byte[] frame_buff = new byte[FullFrameLength];
            // Holds the unscanned tail when a frame is cut off at the end of a read; it always
            // fits because a saved tail is shorter than its frame length, which is capped at
            // FullFrameLength.
            byte[] prev_buff = new byte[FullFrameLength];

            // Number of bytes waiting in prev_buff to be put in front of the next read; 0 when
            // nothing is pending.
            int prev_bytes = 0;

            try
            {
                while (true)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    // Проверка количества символов, ожидающих чтения в порту
                    lock (lockThis)
                    {
                        try
                        {
                            if (this.IsOpen)
                                buff_length = this.BytesToRead;
                            else
                                buff_length = 0;
                        }
                        catch
                        {
                            buff_length = 0;
                        }
                    }
                    // Проверяем, нужно ли отправить запрос на возобновление связи
                    if (this.timer.ElapsedMilliseconds > WaitTimerTimeout)
                    {
                        // A reset, stopped Stopwatch reports 0 elapsed, so this only fires after a
                        // reply started the timer. Past 1000 ms the last reply kind is resent with
                        // the current WaitHTMLPointer.
                        if (this.timer.IsACK != null)
                        {
                            if ((bool)timer.IsACK)
                                Send_ACK(this.WaitHTMLPointer);
                            else
                                Send_ACK_REW(this.WaitHTMLPointer);
                        }
                        // Перезапускаем таймер
                        this.timer.Reset();
                        // Restarting instead of stopping makes the resend repeat every second
                        // until a decoded frame resets the timer.
                        this.timer.Start();
                    }
                    // BytesToRead is read again at the end of each pass, so a steady stream is
                    // processed without the 1 ms sleep.
                    while (buff_length > 0)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            break;
                        }
                        // Проверяем, нужно ли очистить компорт
                        lock (lockClean)
                        {
                            // Dropping prev_bytes discards a partial frame from the previous
                            // response so it is not joined to bytes of the new one.
                            if (this.NeedCleanBrokenBuff)
                            {
                                this.NeedCleanBrokenBuff = false;
                                prev_bytes = 0;
                            }
                        }
                        if (prev_bytes > 0)
                        {
                            // The saved tail is moved to the front and new bytes are read right
                            // after it, so its frame is rescanned from its 0x80 byte; Read may
                            // return fewer bytes than BytesToRead reported, and only the returned
                            // count is used.
                            Array.Copy(prev_buff, 0, buff, 0, prev_bytes);
                            lock (lockThis)
                            {
                                try
                                {
                                    if (this.IsOpen)
                                        buff_length = this.Read(buff, prev_bytes, buff_length);
                                    else
                                        buff_length = 0;
                                }
                                catch
                                {
                                    // A failed read ends this pass; the outer loop polls again.
                                    break;
                                }
                            }
                            // E.g. 25 saved bytes and 40 newly read give 65 bytes to scan from
                            // index 0.
                            buff_length += prev_bytes;
                            prev_bytes = 0;
                        }
                        else
                        {
                            lock (lockThis)
                            {
                                try
                                {
                                    if (this.IsOpen)
                                        buff_length = this.Read(buff, 0, buff_length);
                                    else
                                        buff_length = 0;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                        // Числа, посылаемые Хостом
                        // В этом цикле по каждому байту принимаемых данных проверим - являются ли они смещениями
                        int i = 0;
                        // A non-0x80 byte or a rejected candidate advances i by one; a decoded
                        // frame advances i by its full length.
                        while (buff_length > 0)
                        {
                            // 0x80 is the address byte of frames sent to the computer; any other
                            // byte cannot start a frame.
                            if (buff[i] == 0x80) 
                            {
                                // проверим, содержит ли пакет CRC
                                int copy_buff_length;
                                // Frame length comes from the CRC flag and the data-length byte at
                                // i+6: with a CRC it is data + 9, e.g. 20 data bytes make a
                                // 29-byte frame.
                                if ((buff[1 + i] & CRC_FRAME) == CRC_FRAME)
                                {
                                    // Проверяем, какая длина полезных данных
                                    if (buff_length >= 9)
                                    {
                                        // A CRC frame is accepted while NeedCRC is null or true;
                                        // once the device has declared no CRC, this 0x80 is
                                        // skipped. Fewer than 9 remaining bytes give a length one
                                        // past the remainder, so they are saved as a partial
                                        // frame.
                                        if ((NeedCRC == null) || ((bool)NeedCRC))
                                            copy_buff_length = buff[6 + i] + 9;
                                        else
                                        {
                                            i++;
                                            buff_length--;
                                            continue;
                                        }
                                    }
                                    else
                                        copy_buff_length = buff_length + 1;
                                }
                                else
                                {
                                    // Проверяем, какая длина полезных данных
                                    if (buff_length >= 7)
                                    {
                                        // Without a CRC the length is data + 7, and such a frame
                                        // is skipped once NeedCRC is true; fewer than 7 remaining
                                        // bytes are saved as a partial frame.
                                        if ((NeedCRC == null) || (!(bool)NeedCRC))
                                            copy_buff_length = buff[6 + i] + 7;
                                        else
                                        {
                                            i++;
                                            buff_length--;
                                            continue;
                                        }
                                    }
                                    else
                                        copy_buff_length = buff_length + 1;
                                }

                                // A length above 64 cannot be a frame, so the 0x80 is treated as
                                // data and scanning moves one byte on.
                                if (copy_buff_length > FullFrameLength)
                                {
                                    i++;
                                    buff_length--;
                                    continue;
                                }

                                // Исследуем, достаточно ли байтов в принятом буфере для формирования полного пакета.
                                // Если нет - нужно дозаполнить буфер, если да - обработать имеющиеся байты
                                if (copy_buff_length > buff_length)
                                {
                                    // The rest of the buffer from its 0x80 is kept for the next
                                    // read, e.g. a 29-byte frame with only 25 bytes left saves
                                    // those 25.
                                    Array.Copy(buff, i, prev_buff, 0, buff_length);
                                    prev_bytes = buff_length;
                                    break;
                                }

                                // Создание буфера, с которым работает функция обработки принятых данных
                                Array.Copy(buff, i, frame_buff, 0, copy_buff_length);
 
                                // Обработка принятого пакета
                                PacketDecodeResult CurPacketDecodeStatus = Get_Mess_From_Array(worker, frame_buff, copy_buff_length);

                                // Проверка, последний ли это пакет в посылке - если да, отправляем ответ, и перезапускаем таймер
                                bool NeedSendAnswer = ((buff_length - copy_buff_length) < FullFrameLength);

                                // В сих operator switch выявление результатов декодирования
                                switch (CurPacketDecodeStatus)
                                {
                                    // Пакет принят корректно - отсылаем ответ
                                    case PacketDecodeResult.pdrOk:
                                        // если был пакет - завершаем таймер с пакетом ошибки crc
                                        if (timer.IsRunning)
                                            timer.Reset();
                                        // A reply goes out only when fewer than 64 bytes follow
                                        // this frame: with 150 bytes left and a 64-byte frame, 86
                                        // follow and no ACK is sent, and a later frame leaving
                                        // under 64 sends one ACK for all of them. The timer then
                                        // starts so the ACK is resent if nothing arrives for a
                                        // second.
                                        if (NeedSendAnswer)
                                        {
                                            Send_ACK(this.WaitHTMLPointer); //отправляем только если это последний пакет
                                            this.timer.IsACK = true;
                                            this.timer.Start();
                                        }
                                        i += copy_buff_length;
                                        buff_length -= copy_buff_length;
                                        break;
                                    // Ошибка декодирования команды и CRC
                                    case PacketDecodeResult.pdrError:
                                        // Only the 0x80 is skipped, so a real frame starting
                                        // inside these bytes is still found.
                                        i++;
                                        buff_length--;
                                        break;
                                    case PacketDecodeResult.pdrBadCRC:
                                        // A bad CRC gets an ACK repeating WaitHTMLPointer only
                                        // when the timer is not already running, so repeated bad
                                        // frames do not each trigger a reply; the timer then
                                        // resends that ACK every second until good data arrives.
                                        if (NeedSendAnswer)
                                            if (!timer.IsRunning) // первый битый пакет
                                            {
                                                Send_ACK(this.WaitHTMLPointer); //отправляем только если это последний кусок и этот пакет с ошибкой контрольной суммы
                                                this.timer.IsACK = true;
                                                this.timer.Start();
                                            }
                                        i++;
                                        buff_length--;
                                        break;
                                    // Данные прибыли не в том месте
                                    case PacketDecodeResult.pdrWrongPacketOffset:
                                        // если смещение отличается, то запрашиваем ач
                                        if (this.WaitHTMLPointer != this.REWLastPos)
                                        {
                                            // While REWLastPos equals WaitHTMLPointer, further
                                            // misplaced frames are consumed silently and the timer
                                            // keeps resending the REW because IsACK is false.
                                            Send_ACK_REW(this.WaitHTMLPointer); //отправляем только если не запрошен еще
                                            this.REWLastPos = this.WaitHTMLPointer; //сохранили что запросили кусок обратно
                                            this.timer.IsACK = false;
                                            this.timer.Start();
                                        }
                                        i += copy_buff_length;
                                        buff_length -= copy_buff_length;
                                        break;

                                    // Пакет - лицевой, отправляем успешнее подтверждение и очищаем буфер данных
                                    case PacketDecodeResult.pdrEndOfFile:
                                        // если был запрос - завершаем таймер
                                        if (timer.IsRunning)
                                        {
                                            timer.Reset();
                                        }
                                        // The ACK carries the final WaitHTMLPointer before both
                                        // pointers are cleared; the timer stays stopped until the
                                        // next reply.
                                        Send_ACK(this.WaitHTMLPointer);
                                        this.REWLastPos = 0;
                                        this.WaitHTMLPointer = 0;
                                        i += copy_buff_length;
                                        buff_length -= copy_buff_length;
                                        break;
                                    case PacketDecodeResult.pdrACK:
                                    case PacketDecodeResult.pdrBREAK:
                                        // The awaited send was already released by autoEvent
                                        // inside Get_Mess_From_Array; here only the resend timer
                                        // is stopped.
                                        if (timer.IsRunning)
                                            timer.Reset();

                                        i += copy_buff_length;
                                        buff_length -= copy_buff_length;
                                        break;
                                    // Неизвестная ошибка - (всегда недостижимо)
                                    default:
                                        i++;
                                        buff_length--;
                                        break;
                                }
                            }
                            else
                            {
                                i++;
                                buff_length--;
                            }
                        }
                        // Проверка количества символов, ожидающих чтения в порту
                        lock (lockThis)
                        {
                            try
                            {
                                // If still 0, the inner loop ends and any partial frame stays in
                                // prev_buff until more bytes arrive.
                                if (this.IsOpen)
                                    buff_length = this.BytesToRead;
                                else
                                    buff_length = 0;
                            }
                            catch
                            {
                                buff_length = 0;
                            }
                        }
                    }
                    // Polling interval while idle; incoming bytes are found by polling
                    // BytesToRead.
                    Thread.Sleep(1);
                }
            }
            finally
            {
                // Signals StopThreads even when the loop ends by an exception.
                ReadFromPortThreadEvent.Set();
            }
        }


        /// <summary>
        /// Принимает последовательность символов, полученную из USB-порта, и обрабатывает ее.
        /// Полученный по сети код и его длина должны быть проерены на валидность перед передачей в функцию.
        /// </summary>
        /// <param name="buff">Принятый код</param>
        /// <param name="bytes_count">количество принятых байт</param>
        /// <returns>результат разбора пакета</returns>
        private PacketDecodeResult Get_Mess_From_Array(BackgroundWorker worker, Byte[] buff, int bytes_count)
        {
            // Checks the CRC if flagged, then acts on the frame kind in the low nibble of the
            // flags. bytes_count must be the full frame length including any CRC, which the reader
            // passes. Frames not addressed 0x80 and unknown kinds return pdrError.
            PacketDecodeResult rc = PacketDecodeResult.pdrError;
            Byte Data_length = 0;
            UInt32 offset = 0;

            // Проверка CRC
            if ((buff[1] & CRC_FRAME) == CRC_FRAME)
            {
                // The CRC covers every byte before the last two and is compared with the stored
                // low-byte-first value; a mismatch returns before any state changes.
                ushort crc = Crc16.ComputeChecksum(buff, bytes_count - 2);
                if ((UInt16)((buff[bytes_count - 1] << 8) + buff[bytes_count - 2]) != crc)
                    return PacketDecodeResult.pdrBadCRC;
            }

            // получение данных и проверка команд
            if (buff[0] == 0x80) // адрес pc получателя - компьютер
            {
                // Masking with 0x0F ignores CRC_FRAME, REP_CRC_FRAME and REW_FRAME, so flags 0x41
                // decode as START.
                switch (buff[1] & 0x0F) // fflags
                {
                    case BREAK_FRAME:
                        // From this reply on, outgoing frames carry a CRC, and incoming frames are
                        // accepted, only in the mode this BREAK used.
                        NeedCRC = ((buff[1] & CRC_FRAME) == CRC_FRAME);
                        autoEvent.Set();
                        rc = PacketDecodeResult.pdrBREAK;
                        break;
                    case ACK_FRAME:
                        autoEvent.Set();
                        rc = PacketDecodeResult.pdrACK;
                        break;
                    case START_FRAME:
                        // A START frame begins a new page: HTML is cleared and WaitHTMLPointer set
                        // to offset + length, so offset 0 with 55 bytes expects 55 next. A START
                        // with no data leaves HTML and the pointer unchanged but still returns
                        // pdrOk.
                        Data_length = buff[6];
                        // Определение запрошенного смещения. buff[2] - MSO, buff[5] - LSO
                        offset = CalcOffset(buff);
                        // Выполняем запись данных в массив
                        if (Data_length > 0)
                        {
                            WaitHTMLPointer = offset + Data_length;
                            this.HTML.Clear();
                            this.HTML.Write(buff, 7, Data_length);
                        }
                        rc = PacketDecodeResult.pdrOk;
                        break;
                    case MID_FRAME:
                        Data_length = buff[6];
                        // Определение запрошенного смещения. buff[2] - MSO, buff[5] - LSO
                        offset = CalcOffset(buff);
                        // Data is appended only when the frame carries data and its offset equals
                        // WaitHTMLPointer; otherwise the frame is a wrong offset while a transfer
                        // is in progress, and is ignored as pdrOk when the pointer is 0.
                        if ((Data_length > 0) && (WaitHTMLPointer == offset))
                        {
                            WaitHTMLPointer = offset + Data_length;
                            this.HTML.Write(buff, 7, Data_length);

                            // After each appended chunk, a found "CurPos" position in HTML is
                            // reported as ProgressBarStart(100) followed by ProgressBarProcess
                            // with that position.
                            int StrPosOffset = HTML.SearchLastStr("CurPos");
                            if (StrPosOffset != -1)
                            {
                                if (worker.WorkerReportsProgress)
                                    worker.ReportProgress(0, 100);
                                if (worker.WorkerReportsProgress)
                                    worker.ReportProgress(1, StrPosOffset);
 
                            }

                        }
                        else if (WaitHTMLPointer != 0)
                            return PacketDecodeResult.pdrWrongPacketOffset;
                        rc = PacketDecodeResult.pdrOk;
                        break;
                    case (START_FRAME | END_FRAME):
                        // A page that fits one frame: HTML is replaced, codes 3 then 2 raise
                        // WriteToDocument and ProgressBarStop, and pdrEndOfFile makes the reader
                        // send an ACK and clear the pointers.
                        Data_length = buff[6];
                        // Определение запрошенного смещения. buff[2] - MSO, buff[5] - LSO
                        offset = CalcOffset(buff);
                        if (Data_length > 0)
                        {
                            WaitHTMLPointer = offset + Data_length;
                            this.HTML.Clear();
                            this.HTML.Write(buff, 7, Data_length);
                        }
                        if (worker.WorkerReportsProgress)
                            worker.ReportProgress(3);
                        if (worker.WorkerReportsProgress)
                            worker.ReportProgress(2);
                        rc = PacketDecodeResult.pdrEndOfFile;
                        break;
                    case END_FRAME:
                        Data_length = buff[6];
                        // Определение запрошенного смещения. buff[2] - MSO, buff[5] - LSO
                        offset = CalcOffset(buff);
                        // всегда так- пришел кусок - ожидаем начала - сразу посчитали что попали в нужную точку
                        if (WaitHTMLPointer == 0)
                        {
                            // With no transfer in progress, the END frame stores nothing and
                            // raises no events, but the reader still sends an ACK for offset +
                            // length and then sets the pointers back to 0.
                            WaitHTMLPointer = offset + Data_length;
                            return PacketDecodeResult.pdrEndOfFile;
                        }
                        // A matching END appends its data, possibly none, raises WriteToDocument
                        // then ProgressBarStop, and advances the pointer that the end-of-file ACK
                        // reports; a mismatched offset leaves HTML untouched.
                        if ((Data_length >= 0) && (WaitHTMLPointer == offset))
                        {
                            HTML.Write(buff, 7, Data_length);
                            if (worker.WorkerReportsProgress)
                                worker.ReportProgress(3);
                            if (worker.WorkerReportsProgress)
                                worker.ReportProgress(2);
                            WaitHTMLPointer = offset + Data_length;
                        }
                        else
                            return PacketDecodeResult.pdrWrongPacketOffset; // кусок не того смещения - придет еще - обнаружим
                        rc = PacketDecodeResult.pdrEndOfFile;
                        break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Отправляет запросы из очереди на устройство по протоколу
        /// 20302-008 и сообщает о подключении и отключении устройства
        /// </summary>
        private void FileNameWriteThreadDoWork(object sender, DoWorkEventArgs e)
        {
            // Every millisecond, if a request is queued and either CanSend is true or it has
            // waited more than TimeWaitAnswer, it is taken from filename_queue and sent with
            // NavigateTo. Success raises FileProgressStart and, after an earlier failure,
            // DeviceConnected; failure closes the port, raises DeviceUnConnected once per outage
            // and sets CanSend so the next request goes out at once.
            BackgroundWorker worker = sender as BackgroundWorker;
            // Starts as connected, so DeviceConnected is raised only when a send succeeds after a
            // failure, not on the first success.
            bool IsConnected = true;
            try
            {
                while (true)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    // Masking clears the sign bit, so the millisecond tick stays non-negative
                    // after Environment.TickCount wraps.
                    int TekTime = Environment.TickCount & Int32.MaxValue;
                    if (filename_queue.Count > 0)
                    {
                        if ((filename_queue.CanSend == true) || // либо передачу сделать по любому
                            ((TekTime - filename_queue.CreationTime) > TimeWaitAnswer)) // либо если кусок долго стоит
                        {
                            // вытаскиваем новый запрос из очереди
                            FrameName_and_FileName_Struct request = filename_queue.Get();
                            // Set before sending, so the reader drops leftovers of the previous
                            // response before the new response arrives.
                            lock (lockClean)
                                this.NeedCleanBrokenBuff = true;
                            // проьуем выполнить его на сервере
                            if (NavigateTo(worker, request.FileName) == ExchangeResult.Ok)
                            {
                                // Code 3 raises FileProgressStart once every chunk of the request
                                // has been answered.
                                if (worker.WorkerReportsProgress)
                                    worker.ReportProgress(3);
                                if (!IsConnected)
                                {
                                    IsConnected = true;
                                    string portName;
                                    lock (lockThis)
                                    {
                                        try
                                        {
                                            portName = PortName;
                                        }
                                        catch
                                        {
                                            portName = String.Empty;
                                        }
                                    }
                                    if (worker.WorkerReportsProgress)
                                        worker.ReportProgress(4, portName);
                                }
                            }
                            else
                            {
                                this.CloseCOMPort();
                                if (IsConnected)
                                {
                                    IsConnected = false;
                                    if (worker.WorkerReportsProgress)
                                        worker.ReportProgress(5);
                                }
                                // The port is now closed, and Send_Mess_AutoEvent reopens it on
                                // the next send, so each following queued request also tries to
                                // reconnect.
                                this.filename_queue.CanSend = true;
                            }
                        }
                    }
                    Thread.Sleep(1);
                }
            }
            finally
            {
                // StopThreads blocks until this runs.
                FileNameWriteThreadEvent.Set();
            }
        }

    }
}
