/*
 * Drives one serial port: it opens and closes the port by plain or display name, writes raw bytes,
 * text or protocol frames, and collects incoming bytes in a shared input buffer. Bytes that arrive
 * through the port's DataReceived event are parsed into frames. Each frame is published through
 * the event aggregator and kept as the last received frame. SyncWrite sends a frame and lets a
 * timer resend it while attempts remain. It then polls until the last received frame answers it or
 * the timer gives up. Callers can also drain the buffer themselves through Read, InputBufferToText
 * and GetInputBufferBytes, which consume what they return.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Caliburn.Micro;
using Belretix.Logger;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers;
using EcoUpdater.Common.Enums;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Belretix.Serial.Helpers;
using System.Diagnostics;
using System.Management;
using ObjectExtensions.Copy;
using System.Timers;
using System.Threading;

namespace Belretix.Serial
{
    public class SerialCommunication
    {
        #region Members

        private ILogger _logger;
        /// <summary>
        /// Filled by DataReceived and Read; the parse loop and the buffer getters remove bytes from
        /// its front as they consume them.
        /// </summary>
        private List<byte> _inputBuffer;
        private IEventAggregator _eventAggregator;
        private System.Timers.Timer _writeTimer;
        /// <summary>
        /// The model whose attempts the retry timer counts down and resends; each SyncWrite call
        /// replaces it.
        /// </summary>
        private WriteModel _lastWrittenFrameModel;
        /// <summary>
        /// A copy of the most recently parsed frame, set by DataReceived and cleared only when
        /// SyncWrite sees its reply.
        /// </summary>
        private IFrame _lastReceivedFrame;
        /// <summary>
        /// Kept as one delegate instance so the -= in Close and in Write's failure path removes the
        /// exact handler that Open added.
        /// </summary>
        private SerialDataReceivedEventHandler _dataReceivedHandler;
        /// <summary>
        /// False while the retry timer runs and set true by StopTimer; SyncWrite polls it to stop
        /// waiting.
        /// </summary>
        private bool _timerTimeout;

        #endregion

        #region Properties

        public SerialPort SerialPort { get; private set; }

        #endregion

        #region Constructor

        public SerialCommunication(IEventAggregator eventAggregator, ILogger logger)
        {
            _eventAggregator = eventAggregator;
            _logger = logger;

            // Uses 115200 baud and 8 data bits, with DTR and RTS asserted. The 800 ms write
            // timeout makes a stalled write end in the catch of Write(byte[]).
            SerialPort = new SerialPort()
            {
                BaudRate = 115200,
                DataBits = 8,
                ReadTimeout = 1,
                WriteTimeout = 800,
                DtrEnable = true,
                RtsEnable = true
            };
            _inputBuffer = new List<byte>();
            _eventAggregator.Subscribe(this);
            _dataReceivedHandler = new SerialDataReceivedEventHandler(DataReceived);
            InitTimers();

        }

        #endregion

        private void InitTimers()
        {
            _writeTimer = new System.Timers.Timer();
            _writeTimer.Elapsed += new ElapsedEventHandler(WriteTimerElapsed);
            // StartTimer overwrites this interval; the timer stays off until then.
            _writeTimer.Interval = 1;
            _writeTimer.Enabled = false;

        }
        /// <summary>
        /// System.Timers.Timer repeats by default, so WriteTimerElapsed runs every interval
        /// milliseconds until StopTimer.
        /// </summary>
        private void StartTimer(int interval)
        {
            _writeTimer.Interval = interval;
            _writeTimer.Start();
            _writeTimer.Enabled = true;
            _timerTimeout = false;

        }

        private void StopTimer()
        {
            _writeTimer.Stop();
            _writeTimer.Enabled = false;
            _timerTimeout = true;
        }

        /// <summary>
        /// Runs on a timer thread at each tick. It resends the last frame while attempts remain;
        /// otherwise it stops the timer, which raises the timeout flag that SyncWrite waits on.
        /// </summary>
        private void WriteTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_lastWrittenFrameModel.WriteAttempsLeft <= 0)
            {
                StopTimer();

                return;
            }
            Write(_lastWrittenFrameModel);

        }

        /// <summary>
        /// One attempt is counted before writing, so the count falls even when the write fails;
        /// WriteSucceeded holds only the latest outcome.
        /// </summary>
        public bool Write(WriteModel writeModel)
        {
            writeModel.WriteAttempsLeft--;
            writeModel.WriteSucceeded = Write(writeModel.Frame);
            return writeModel.WriteSucceeded;
        }

        /// <summary>
        /// With the defaults of 5 attempts at 100 ms, the first write here leaves 4. Ticks near
        /// 100, 200, 300 and 400 ms resend until 0 remain, and the tick near 500 ms stops the
        /// timer. Returns true on a matching reply, false on timeout or cancellation.
        /// </summary>
        public async Task<bool> SyncWrite(IFrame frame, int attempsCnt = 5, int interval = 100, CancellationToken cancellationToken = default(CancellationToken))
        {
            _lastWrittenFrameModel = new WriteModel(frame, attempsCnt, interval);
            Write(_lastWrittenFrameModel.Frame);
            _lastWrittenFrameModel.WriteAttempsLeft--;
            StartTimer(interval);

            // A reply matches when its Function equals the sent Function plus 128, e.g. request 3
            // is answered by 131.
            while (_lastReceivedFrame == null || frame.Function != _lastReceivedFrame.Function - 128)
            {
                // Polls about every millisecond; the await frees the caller while DataReceived and
                // the timer run on other threads.
                await Task.Delay(1);
                // After timeout the expected reply never came, whether or not some other frame
                // was received meanwhile.
                if (_timerTimeout)
                    return false;
 
                if (cancellationToken.IsCancellationRequested)
                {
                    StopTimer();
                    return false;
                }

            }
            // Clearing the matched reply makes the next SyncWrite wait for a new frame.
            _lastReceivedFrame = null;
            StopTimer();
            return true;
        }
        /// <summary>
        /// Serialises the frame with ToBytes and sends it through Write(byte[]); SyncWrite and the
        /// retry path use it.
        /// </summary>
        private bool Write(IFrame frame)
        {
            return Write(frame.ToBytes());
        }

        #region Methods

        /// <summary>
        /// Runs on the port's event thread when bytes arrive. It appends all waiting bytes to the
        /// input buffer, then extracts as many frames as the parser finds.
        /// </summary>
        public void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!SerialPort.IsOpen)
                return;

            _eventAggregator.PublishOnUIThread(TransmissionStatesEnum.Receiving);
    
            byte[] receivedBytes;
            int matchedCnt;
            IFrame frame = null;

            try
            {
                if (SerialPort.BytesToRead == 0) return;
                receivedBytes = new byte[SerialPort.BytesToRead];

                SerialPort.Read(receivedBytes, 0, receivedBytes.Length);

                _inputBuffer.AddRange(receivedBytes);

                matchedCnt = 1;
                // TryParse's result is taken as the number of leading bytes to drop. matchedCnt
                // then becomes the remaining count, so the loop repeats while bytes remain and
                // stops when TryParse returns 0 or the buffer empties. E.g. 12 buffered bytes and
                // a 7-byte match leave 5 for the next pass.
                while (matchedCnt > 0)
                {
                    matchedCnt = FrameParser.TryParse(_inputBuffer, out frame);
                    if (matchedCnt > 0)
                    {
                        List<byte> deletedData = _inputBuffer.GetRange(0, matchedCnt);
                        Debug.WriteLine("Deleted: " + deletedData.ToHexString());
                        _inputBuffer.RemoveRange(0, matchedCnt);
                        matchedCnt = _inputBuffer.Count;
                    }

                    // frame is reassigned by every TryParse call, so each pass logs either the
                    // frame found or a dump of the latest received bytes and the remaining buffer.
                    if (frame != null)
                    {
                        _eventAggregator.PublishOnUIThread(frame);
                        // Stored as a copy for SyncWrite to compare against; later frames
                        // overwrite it.
                        _lastReceivedFrame = frame.Copy();

                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine(new string('+', 10) + "Start Correct Frame " + new string('-', 10));
                        stringBuilder.AppendLine(string.Format("{0, -20} {1}", "Frame", frame.ToString()));
                        stringBuilder.AppendLine(new string('+', 10) + "End Correct Frame " + new string('-', 10));

                        // Debug.WriteLine writes only in builds with DEBUG defined.
                        Debug.WriteLine(stringBuilder.ToString());

                    }
                    else
                    {
                        string msg = string.Empty;
                        receivedBytes.ToList().ForEach(el => msg += el.ToString("X2") + " ");

                        string msgInp = string.Empty;
                        _inputBuffer.ToList().ForEach(el => msgInp += el.ToString("X2") + " ");

                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine(new string('-', 10) + "Start Incorrect Frame " + new string('-', 10));
                        stringBuilder.AppendLine(string.Format("{0, -20} {1}", "Received Data", msg));
                        stringBuilder.AppendLine(string.Format("{0, -20} {1}", "Input Buffer", msgInp));
                        stringBuilder.AppendLine(new string('-', 10) + "End Incorrect Frame " + new string('-', 10));

                        Debug.WriteLine(stringBuilder.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from reading or parsing is logged and swallowed, and bytes still
                // buffered wait for the next event.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// A count of 0 clears the whole buffer, after which the RemoveRange removes nothing; a
        /// count larger than the buffer makes RemoveRange throw.
        /// </summary>
        public void RemoveFromBuffer(int charsCnt = 0)
        {
            if (charsCnt == 0)
                _inputBuffer.Clear();
            _inputBuffer.RemoveRange(0, charsCnt);
        }

        /// <summary>
        /// Lists ports from the WMI Win32_PnPEntity class so each entry carries the device caption,
        /// e.g. "Serial Device (COM3)" yields "COM3: Serial Device ". If the query fails, plain
        /// names from SerialPort.GetPortNames replace anything collected. Both paths are then
        /// sorted.
        /// </summary>
        public IEnumerable<string> GetAvailablePortNames()
        {
            List<string> portList = new List<string>();
            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
                using (ManagementObjectCollection devices = mos.Get())
                foreach (ManagementBaseObject mbo in devices)
                {
                    string name;
                    try
                    {
                        // A device without a readable Caption gets an empty name, and the check
                        // below skips it.
                        name = mbo["Caption"].ToString();
                    }
                    catch
                    {
                        name = string.Empty;
                    }

                    if (name.Contains("(COM"))
                    {
                        string portCandidate;
                        int start = name.IndexOf("(COM");
                        // Starting at start + 1 drops the '(' ; cutting at the first ')' then
                        // leaves just the port name.
                        portCandidate = name.Substring(start + 1);
                        int stop = portCandidate.IndexOf(")");
                        portCandidate = portCandidate.Remove(stop);
                        portList.Add(portCandidate + ": " + name.Substring(0, start));
                    }
                }
            }
            catch (Exception ex)
            {
                portList.Clear();

                foreach (string s in SerialPort.GetPortNames())
                {
                    portList.Add(s);
                }
                _logger.Error(ex);
            }
            // Sorting goes by COM number through PortNamesHelper.Comparer, so COM10 follows COM9.
            portList.Sort(PortNamesHelper.Comparer);

            return portList;
        }

        /// <summary>
        /// Accepts a plain name or a display entry from GetAvailablePortNames, cut to the part
        /// before ':'. Returns true at once when that port is already open, and closes a different
        /// open port first. Exceptions are logged and reported as false.
        /// </summary>
        public async Task<bool> Open(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                string serialPortName = PortNamesHelper.GetPortDefaultName(name);

                if (SerialPort.PortName == serialPortName && SerialPort.IsOpen)
                    return true;

                if (!string.IsNullOrWhiteSpace(SerialPort.PortName) && SerialPort.PortName != serialPortName && SerialPort.IsOpen)
                    await Close();

                SerialPort.PortName = serialPortName;
                SerialPort.Open();
                // Attached only after a successful Open; the already-open early return keeps it
                // from being attached twice.
                SerialPort.DataReceived += _dataReceivedHandler;

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Detaches the data handler first so no new DataReceived calls start, waits 100 ms, then
        /// closes; errors are logged rather than thrown.
        /// </summary>
        public async Task Close()
        {
            try
            {
                SerialPort.DataReceived -= _dataReceivedHandler;
                await Task.Delay(100);
                SerialPort.Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Moves waiting bytes into the input buffer without parsing them. Returns true even when
        /// nothing was read, and false only when the port throws.
        /// </summary>
        public bool Read()
        {
            int bytesToRead;
            byte[] buff;

            try
            {
                bytesToRead = SerialPort.BytesToRead;
                if (bytesToRead > 0)
                {
                    buff = new byte[bytesToRead];
                    SerialPort.Read(buff, 0, buff.Length);
                    _inputBuffer.AddRange(buff);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Decodes as ASCII and consumes what it returns. charsCnt 0 takes the whole buffer,
        /// otherwise the first charsCnt bytes, e.g. 5 buffered with charsCnt 3 returns 3 characters
        /// and leaves 2. Bytes above 0x7F decode as '?'.
        /// </summary>
        public string InputBufferToText(int charsCnt = 0)
        {
            if (!_inputBuffer.Any())
                return string.Empty;
            string text = charsCnt == 0 ? Encoding.ASCII.GetString(_inputBuffer.ToArray()) : Encoding.ASCII.GetString(_inputBuffer.ToArray(), 0, charsCnt);
            RemoveFromBuffer(charsCnt);
            return text;
        }
        /// <summary>
        /// Throws when fewer than bytesCnt bytes are buffered. A count of 0 means all, so with 4
        /// bytes buffered it returns those 4 and empties the buffer.
        /// </summary>
        public List<byte> GetInputBufferBytes(int bytesCnt = 0)
        {
            if (_inputBuffer.Count() < bytesCnt) throw new Exception();
            if (bytesCnt == 0) bytesCnt = _inputBuffer.Count();
            List<byte> bufferBytes = _inputBuffer.GetRange(0, bytesCnt);
            RemoveFromBuffer(bytesCnt);
            return bufferBytes;
        }

        public bool Write(string data)
        {
            return Write(Encoding.ASCII.GetBytes(data));
        }

        public bool Write(List<byte> data)
        {
            return Write(data.ToArray());
        }

        /// <summary>
        /// Every write overload ends here. Sending is published before the attempt, and a closed
        /// port gets an Open call under its stored name. A timeout or port error is logged and
        /// returned as false.
        /// </summary>
        public bool Write(byte[] data)
        {
            _eventAggregator.PublishOnUIThread(TransmissionStatesEnum.Sending);
            try
            {
                if (!SerialPort.IsOpen)
                    Open(SerialPort.PortName);

                string frameString = string.Empty;
                data.ToList().ForEach(x => frameString += x.ToString("X2") + " ");
                Debug.WriteLine("----------Send Frame: " + frameString);
                SerialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                // On a failed write the port is closed, so the next write triggers a reopen.
                // The handler is detached as Close does, so the reopen attaches it only once.
                SerialPort.DataReceived -= _dataReceivedHandler;
                if (SerialPort.IsOpen)
                    SerialPort.Close();
                _logger.Error(ex);
                return false;
            }
        }

        public async Task<bool> ChangeBaudrate(int baudrate)
        {
            // When the rate already matches on an open port, no reopen is needed.
            if (SerialPort.BaudRate == baudrate && SerialPort.IsOpen)
            {
                return true;
            }

            // Bytes pending in both directions are dropped before the port closes.
            if (SerialPort.IsOpen)
            {
                SerialPort.DiscardInBuffer();
                SerialPort.DiscardOutBuffer();
                await Close();
            }

            SerialPort.BaudRate = baudrate;

            // Reopens under the current port name, so a port that was closed before the call is
            // opened too; the result is Open's.
            if (!await Open(SerialPort.PortName))
            {
                return false;
            }

            return true;
        }

        #endregion
    }


}
