/*
 * Manages one connection to an ELM327 OBD-II adapter and polls vehicle data through it, using
 * either a Bluetooth RFCOMM socket or a TCP socket depending on EnableTcpIp. ConnectELM327 opens
 * the link with setupElm327Comm, which starts receiverTask on a background task, and then runs
 * SetupELM327 to reset and configure the adapter and to record the supported PIDs in the enable
 * flags. Every exchange follows the same order: SendCommandOBDII clears the shared ResponseData
 * queue and the delmReceived flag and writes one CR-terminated command. receiverTask then splits
 * incoming bytes into lines at each '>' or '?' and sets the flag, and WaitResponseOBDII waits for
 * that flag and drains the queue. SendOBD2Command builds a polling request from the enable flags
 * and a step counter, and ParseOBD2Data decodes the reply into CarData; sockets, flags, status and
 * logs are static, so every caller of the singleton shares them.
 */
using System;
using System.Net.Sockets;
using Android.Bluetooth;
using Android.Content;
using Android.App;
using Android.Content.PM;
using Android.OS;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections;

namespace ES4HV.Droid
{
    /// <summary>
    /// Connection state and settings live in static fields while the events are instance members,
    /// so the single object from GetInstance raises the events and any code can read status and
    /// settings directly.
    /// </summary>
    public class Elm327Comm
    {
        /// <summary>
        /// UUID string passed to CreateRfcommSocketToServiceRecord when the Bluetooth socket is
        /// created.
        /// </summary>
        private const string BT_UUID = "00001101-0000-1000-8000-00805f9b34fb";

        private const int    BT_REQUEST_CONNECT_DEVICE = 1;
        private const int    BT_REQUEST_ENABLE_BT      = 2;
        /// <summary>
        /// Human-readable text for Status, written only by the Status setter when the value
        /// changes; TIMEOUT has no case there, so the text is left as it was.
        /// </summary>
        public static string ELM327StatMsg { get; set; }
        /// <summary>
        /// Stored as an int in _elm327Status. The setter does nothing when the value is unchanged;
        /// otherwise it swaps the new value in with Interlocked.Exchange and refreshes
        /// ELM327StatMsg.
        /// </summary>
        public static int Status
        {
            get { return _elm327Status; }
            set
            {
                if (Status != value)
                {
                    Interlocked.Exchange(ref _elm327Status, value);
                    switch ((Elm327Status)Status)
                    {
                        case Elm327Status.NOT_CONNECT: ELM327StatMsg = "Select ELM327 device."; break;
                        case Elm327Status.CONNECTING: ELM327StatMsg = "ELM327:Connecting"; break;
                        case Elm327Status.CONNECTED: ELM327StatMsg = "ELM327:Connected"; break;
                        case Elm327Status.ERROR: ELM327StatMsg = "ELM327:Error"; break;
                    }
                }
            }
        }
        /// <summary>
        /// Kept as an int so that Interlocked.Exchange can be used; starts as NOT_CONNECT.
        /// </summary>
        private static int _elm327Status = (int)Elm327Status.NOT_CONNECT;
        /// <summary>
        /// When true, a send failure in SendCommandOBDII calls setupElm327Comm to reconnect;
        /// setupElm327Comm sets it back to true on every call.
        /// </summary>
        public static bool AutoReconnect = true;
        /// <summary>
        /// Timestamped send (S:) and receive (R:) lines. Normal traffic is added only while fewer
        /// than 100 entries exist, but error entries are added regardless; the list is cleared on
        /// each connect and by Dispose.
        /// </summary>
        public static List<string> ECLogging = new List<string>();
        /// <summary>
        /// Set by receiverTask once a complete reply has been queued, and cleared by
        /// SendCommandOBDII before each write; WaitResponseOBDII polls it to learn that the reply
        /// has ended.
        /// </summary>
        private static bool delmReceived = false;
        /// <summary>
        /// Error counter shared by receiverTask and SendCommandOBDII; each of them resets it to 0
        /// on success.
        /// </summary>
        private static int errorCount = 0;

        // Receive data. sub thread & message queue
        private static Queue ResponseData = Queue.Synchronized(new Queue());

        // Bluetooth
        private static string DeviceName = "";
        /// <summary>
        /// Created in setupElm327Comm, then released and set to null by Dispose.
        /// </summary>
        private static BluetoothAdapter BtAdapter  = null;
        private static BluetoothDevice  BtDevice   = null;
        private static BluetoothSocket  BtSocket   = null;

        // TCP/IP connection
        public static bool EnableTcpIp = false;
        public static string TargetIpAddress = "192.168.0.10";	//!< IP address of the connection target that connects with TCP/IP.
        /// <summary>
        /// Port as text; setupElm327Comm uses 35000 when this does not parse as an integer.
        /// </summary>
        public static string TargetTcpPort = "35000";
        /// <summary>
        /// TCP client and its stream, used in place of the Bluetooth socket while EnableTcpIp is
        /// true.
        /// </summary>
        private static TcpClient      tcpClient = null;
        private static NetworkStream  tcpStream = null;

        /// <summary>
        /// Background task running receiverTask. The cancelRequestMain token cancels it and also
        /// bounds the connect, read and write waits.
        /// </summary>
        private static Task recvTask = null;
        private static CancellationTokenSource cancelRequestMain = null;

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check.
        /// BTServiceConnected fires after the link is open and receiverTask has started.
        /// </summary>
        public event EventHandler<EventArgs> BTServiceConnected = delegate { };

        public event EventHandler<ECResponseEventArgs> BTResponseReceived = delegate { };

        /// <summary>
        /// Carries progress and error text from the connect, setup and send steps.
        /// </summary>
        public event EventHandler<Elm327CommMessageEventArgs> ServiceMessageReceived = delegate { };

        /// <summary>
        /// Time of the last throttle value decoded by ParseOBD2Data.
        /// </summary>
        public DateTime LastRecvTimeThrotleData = DateTime.Now;

        private static Elm327Comm _singletonInstance = null;

        /// <summary>
        /// Set to the device string passed to ConnectELM327.
        /// </summary>
        public static string BT_Name = "OBDII";
        /// <summary>
        /// Reply to AT Z with "ELM327" removed and the rest upper-cased; set in SetupELM327.
        /// </summary>
        public static string ELM327Version = "";
        /// <summary>
        /// Last line of the reply to AT DP.
        /// </summary>
        public static string OBD2Protocol = "";
        /// <summary>
        /// Counts polls in SendOBD2Command that got no reply while not connecting; any reply resets
        /// it to 0.
        /// </summary>
        public static int ELM327ErrorCounter = 0;
        /// <summary>
        /// Reset to 0 by ConnectELM327.
        /// </summary>
        public static int ELM327ErrorCounterMax = 0;
        /// <summary>
        /// One entry per accepted supported-PID reply, encoded as shown in SetupELM327 step 11.
        /// </summary>
        public static List<UInt64> ELM327SupportedPids = new List<UInt64>();
        /// <summary>
        /// Per-PID support flags. SetupELM327 clears them to 0 and sets a flag to 2 when that PID's
        /// bit is set in a supported-PID reply; readers test &gt; 1 or &gt;= 2.
        /// </summary>
        private static int enable0104 = 0, enable0105 = 0, enable010C = 0, enable010D = 0, enable0111 = 0, enable0143 = 0, enable0145 = 0, enable0147 = 0;
        private static int enable0148 = 0, enable0149 = 0, enable014A = 0, enable014B = 0, enable014C = 0, enable015B = 0;
        /// <summary>
        /// Fields of the active protocol entry. The instance initializer can read ProtocolDef
        /// because that static array is initialised before it is first read.
        /// </summary>
        private string[] ProtoDefArr = ProtocolDef[0].Split(',');
        /// <summary>
        /// Index into ProtocolDef; only the ProtocolNo setter changes it.
        /// </summary>
        private static int _ProtocolNo = 0;
        /// <summary>
        /// Each entry has five comma-separated fields: display name, space-separated
        /// protocol-select commands, space-separated header commands (may be empty), a selector,
        /// and a suffix for PID requests. With a selector of "0", requests start with 0 and replies
        /// with 4; any other value uses 2 and 6.
        /// </summary>
        public static string[] ProtocolDef = new string[] {
            "Automatic,ATSP0,,0,1",
            "SAE J1850 PWM(41.6kb),ATSPA1,,0,1",
            "SAE J1850 VPW(10.4kb),ATSPA2,,0,1",
            "ISO 9141-2(5baud 10.4kb),ATSPA3,,0,1",
            "ISO 14230-4 KWP(5baud 10.4kb),ATSPA4,,0,1",
            "ISO 14230-4 KWP(fast init.),ATSPA5,,0,1",
            "ISO 15765-4 CAN(11bit 500kb),ATSPA6,,0,1",
            "ISO 15765-4 CAN(29bit 500kb),ATSPA7,,0,1",
            "ISO 15765-4 CAN(11bit 250kb),ATSPA8,,0,1",
            "ISO 15765-4 CAN(29bit 250kb),ATSPA9,,0,1",
            "SAE J1939 CAN(29bit 250kb),ATSPAA,,0,1",
            "ISO CAN 11bit ID ADR-0,ATSPA6,ATSH7E0,0,1",
            "ISO CAN 11bit ID ADR-2,ATSPA6,ATSH7E0,2,1",
            "ISO CAN 29bit I1 ADR-0,ATSPA7,ATSHDA11F1,0,1",
            "ISO CAN 29bit ID ADR-2,ATSPA7,ATSHDA11F1,2,1",
            "TOYOTA CAN,ATSPA6,,2,1",
            "TOYOTA K-LINE,ATSPA4 ATIB96,ATIIA13 ATSH8113F0,0,1",
            "DAIHATSU K-LINE,ATSPA5 ATIB10,ATIIA10 ATSH8110F0,2,01",
            "Custom protocol,ATSP0,,0,1"
        };
        public static bool IsConnected()   { return Status == (int)Elm327Status.CONNECTED; }
        public static bool IsConnecting() { return Status == (int)Elm327Status.CONNECTING; }
        /// <summary>
        /// Stored as int values in _elm327Status.
        /// </summary>
        public enum Elm327Status
        {
            NOT_CONNECT,
            CONNECTING,
            CONNECTED,
            ERROR,
            TIMEOUT
        }

        /// <summary>
        /// Cancels the shared token, waits for the receiver task, disposes it and clears recvTask.
        /// cancelRequestMain itself is kept, so later checks of IsCancellationRequested see true
        /// until a new source is created.
        /// </summary>
        public void TerminateTask() // thanks http://stackoverflow.com/a/4512373
        {
            if (cancelRequestMain != null)
            {
                cancelRequestMain.Cancel(true);
            }

            if (recvTask != null)
            {
                // Gives receiverTask up to 5 seconds to notice the cancellation and leave its
                // loop.
                recvTask.Wait(5000);
                recvTask.Dispose();
            }
            recvTask = null;
        }

        /// <summary>
        /// Return the singleton instance of this class.
        /// </summary>
        public static Elm327Comm GetInstance
        {
            get
            {
                // Created on first access; later calls return the same object.
                if (_singletonInstance == null)
                    _singletonInstance = new Elm327Comm();
                return _singletonInstance;
            }
        }

        /// <summary>
        /// Singleton is an anti-pattern try not to use constructor explicitly
        /// </summary>
        private Elm327Comm()
        {
        }

        /// <summary>
        /// Setup Connection with ELM327 device.
        /// </summary>
        /// <returns><c>true</c>, if elm327connection was setuped, <c>false</c> otherwise.</returns>
        /// <param name="dev_name">Dev name.</param>
        private bool setupElm327Comm(String dev_name = null)
        {
            // A null or empty argument keeps the previous DeviceName, which is how the reconnect
            // in SendCommandOBDII reuses the last device.
            if (!string.IsNullOrEmpty(dev_name)) // only change value is param was provided.
            {
                DeviceName = dev_name;
            }

            // DeviceName has the form "name,address". Text before the first comma is the name and
            // text after it is the address; with no comma the address is empty, and both must
            // later match a bonded device.
            String name = (DeviceName.Contains(",") ? DeviceName.Substring(0, DeviceName.IndexOf(",")) : DeviceName);
            String addr = (DeviceName.Contains(",") ? DeviceName.Substring(DeviceName.IndexOf(",") + 1) : "");

            // cancelRequestMainを更新するか否かを判定
            if (cancelRequestMain != null)
            {
                // Stops any running receiver before its sockets are replaced.
                TerminateTask();
            }

            AutoReconnect = true;
            DateTime limitTime = DateTime.Now;
            if (EnableTcpIp)
            {
                // Closes any earlier Bluetooth or TCP link first, because Dispose terminates the
                // receiver under the old token before the new source replaces it.
                Dispose(true);
                cancelRequestMain = new CancellationTokenSource();
                int port = 35000;
                // Keeps 35000 when TargetTcpPort equals that value or is not a valid integer.
                if (TargetTcpPort != port.ToString())
                {
                    if (!int.TryParse(TargetTcpPort, out port)) port = 35000;
                }
                try
                {
                    ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "[" + TargetIpAddress + ":" + TargetTcpPort + "] Connecting..." });
                    // Thanks; http://stackoverflow.com/questions/15079503/tcpclient-timeout
                    tcpClient = new TcpClient();
                    Task task = tcpClient.ConnectAsync(TargetIpAddress, port);
                    // Waits at most 8 seconds. A timeout throws SocketException and cancelling the
                    // token throws OperationCanceledException; the catch below handles both.
                    if (!task.Wait(8000, cancelRequestMain.Token)) throw new SocketException(10060);
                    tcpStream = tcpClient.GetStream();
                    // Stream read and write timeouts, in milliseconds.
                    tcpStream.ReadTimeout = 10000;
                    tcpStream.WriteTimeout = 5000;
                }
                catch (Exception e)
                {
                    // Clearing EnableTcpIp sends the next setup attempt down the Bluetooth path;
                    // this attempt reports ERROR and returns false.
                    EnableTcpIp = false;
                    string msg = "Failed to connect to [" + TargetIpAddress + ":" + TargetTcpPort + "] (" + e.Message + ")";
                    ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = msg });
                    Dispose(true);
                    Status = (int)Elm327Status.ERROR;
                    return false;
                }
            }
            else if (tcpClient != null)
            {
                // In Bluetooth mode a TCP client left over from earlier is closed, so only one
                // transport stays open.
                if (tcpClient.Client != null) tcpClient.Client.Close();
                tcpClient.Close();
                tcpClient = null;
            }

            try
            {
                if (!EnableTcpIp)
                {
                    // 各処理が処理が既に完了しているかどうかを判定
                    // 複数回実行する可能性のある処理は、すでに一度実行したかによらず
                    // 改めて実行を行うと、以下の例外が生成されることがわかっている
                    // Java.Lang.IllegalStateException: This operation cannot be completed because the Bluetooth connection controller is busy.
                    if (BtAdapter != null) Dispose(true);
                    // New token source for this connection; receiverTask and every send read this
                    // shared field.
                    cancelRequestMain = new CancellationTokenSource();

                    // Dispose above sets BtAdapter to null, so the default adapter is fetched
                    // again on every Bluetooth connect after the first.
                    if (BtAdapter == null)
                    {
                        BtAdapter = BluetoothAdapter.DefaultAdapter;

                        if (BtAdapter == null) throw new Exception("No Bluetooth adapter found.");

                        limitTime = DateTime.Now.AddMilliseconds(3000);
                        // Polls for up to 3 seconds, calling Enable every 150 ms until the adapter
                        // reports enabled; the blocking Wait keeps the caller here until then.
                        Task.Run(delegate ()
                        {
                            while (DateTime.Now < limitTime && BtAdapter.IsEnabled == false)
                            {
                                BtAdapter.Enable();
                                Thread.Sleep(150);
                            }
                        }).Wait();
                    }
                    if (BtAdapter.IsEnabled == false) throw new Exception("Bluetooth adapter is not enabled.");

                    limitTime = DateTime.Now.AddMilliseconds(3000);
                    // Searches the bonded devices for up to 3 seconds, retrying every 150 ms, for
                    // one whose name and address both equal the parts split from DeviceName.
                    Task.Run(delegate ()
                    {
                        while (DateTime.Now < limitTime && BtDevice == null)
                        {
                            BtDevice = BtAdapter.BondedDevices.Where(bd => bd.Name == name && bd.Address == addr).FirstOrDefault();
                            if (BtDevice != null)
                                break;
                            Thread.Sleep(150);
                        }
                    }).Wait();
                    if (BtDevice == null) throw new Exception("[" + name + "] device not found.");

                    // Closes any socket left from before and creates a new one for the device.
                    if (BtSocket != null) BtSocket.Close();
                    BtSocket = BtDevice.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString(BT_UUID));

                    if ((BtSocket != null) && (BtSocket.IsConnected == false))
                    {
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "[" + name + "] Connecting..." });
                        Task task = BtSocket.ConnectAsync();
                        // ConnectAsync gets at most 13 seconds. A timeout, or a socket that still
                        // reports not connected, throws SocketException and falls to the catch
                        // below.
                        if (!task.Wait(13000, cancelRequestMain.Token)) throw new SocketException(10060);

                        if (!BtSocket.IsConnected) throw new SocketException(10060);

                        // ペアリング時のみ当たる処理.
                        Task.Run(delegate() {
                            // No time limit applies; the loop runs until both streams report
                            // usable.
                            while (BtSocket.OutputStream.CanWrite == false || BtSocket.InputStream.CanRead == false)
                               Thread.Sleep(100);
                        }).Wait();

                    }
                    else throw new Exception("Bluetooth socket is not connected.");
                }
                // Drops lines and log entries from any earlier connection before the new receiver
                // starts filling them. This also runs for TCP, since the TCP branch above falls
                // through to here.
                ResponseData.Clear();
                ECLogging.Clear();
                // The receiver runs for the life of the connection and ends when cancelRequestMain
                // is cancelled or after repeated read errors.
                recvTask = new Task(() => { receiverTask(); });
                recvTask.Start();

                BTServiceConnected(this, new EventArgs());
                return true;
            }
            catch (Exception e)
            {
                // Status is not changed here; ConnectELM327 sets ERROR when this method returns
                // false.
                string msg = "Failed to connect to [" + name + "] (" + e.Message + ")";
                ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = msg });
                Dispose(true);
            }
            return false;
        }

        // Call when service stops
        public  void Dispose(bool withTerminate)
        {
            // Terminates the receiver when asked to, or when the current token has not yet been
            // cancelled.
            if (withTerminate || (cancelRequestMain != null && cancelRequestMain.IsCancellationRequested == false))
            {
                TerminateTask();
            }

            if (BtSocket != null)
            {
                // Errors while closing are ignored so that the references below are still cleared.
                try
                {
                    BtSocket.Close();
                    if (BtSocket.OutputStream != null)
                        BtSocket.OutputStream.Dispose();
                    if (BtSocket.InputStream != null)
                        BtSocket.InputStream.Dispose();
                    BtSocket.Dispose();
                }
                catch (Exception) { }
            }

            if (BtDevice != null)
                BtDevice.Dispose();
            if (BtAdapter != null)
                BtAdapter.Dispose();

            // With these cleared, the next setupElm327Comm fetches the adapter and searches for
            // the device again.
            BtSocket = null;
            BtDevice = null;
            BtAdapter = null;

            if (tcpStream != null)
            {
                try
                {
                    tcpStream.Close();
                    tcpStream.Dispose();
                }
                catch (Exception) { }
                tcpStream = null;
            }
            if (tcpClient != null)
            {
                try
                {
                    if (tcpClient.Client != null) tcpClient.Client.Close();
                    tcpClient.Close();
                }
                catch (Exception) { }
                tcpClient = null;
            }
            ECLogging.Clear();
        }


        /// <summary>
        /// Entry parallel communication receipt of data in another thread
        /// </summary>
        private void receiverTask()
        {
            // UTF-8 only now. Use async await ,thanks > http://codereview.stackexchange.com/questions/40633/processing-input-from-inputstream-one-byte-at-a-time-without-blocking
            List<byte> bread = new List<byte>();
            // Loops until the token is cancelled. The read waits observe the same token, so
            // cancelling ends a blocked read with an exception that the catch below handles.
            while (!cancelRequestMain.IsCancellationRequested)
            {
                try
                {
                    int k = 0;
                    // Reads one byte per call so that each byte can be checked for the
                    // end-of-reply characters.
                    byte[] tbuf = new byte[1];
                    if (EnableTcpIp)
                    {
                        Task<int> t = tcpStream.ReadAsync(tbuf, 0, tbuf.Length, cancelRequestMain.Token);
                        t.Wait(cancelRequestMain.Token);
                        k = t.Result;
                    }
                    else
                    {
                        Task<int> t = BtSocket.InputStream.ReadAsync(tbuf, 0, tbuf.Length, cancelRequestMain.Token);
                        t.Wait(cancelRequestMain.Token);
                        k = t.Result;
                    }
                    // A read of 0 bytes means the stream has ended, and it is treated as an error.
                    if (k > 0)
                    {
                        bread.Add(tbuf[0]);
                        // '>' is the ELM327 prompt that follows a reply and '?' is its reply to a
                        // command it does not accept; either one ends the current reply.
                        if ((tbuf[0] == (byte)'>') || (tbuf[0] == (byte)'?'))
                        {
                            // packet boundary received.
                            // parse message to array and remove empty strings
                            string str = System.Text.Encoding.UTF8.GetString(bread.ToArray());
                            char[] splitter = { '\r','\n'};
                            // Example: the bytes "41 0D 3C\r\r>" split on CR and LF into "41 0D
                            // 3C", "" and ">". The empty string is dropped, so "41 0D 3C" and ">"
                            // are queued, and WaitResponseOBDII later filters out the ">".
                            string[] arr = str.Split(splitter);
                            foreach(string s in arr)
                            {
                                if(!string.IsNullOrEmpty(s))
                                    ResponseData.Enqueue(s);
                            }
                            // The flag is set only after the lines are queued, so a waiter that
                            // sees it finds the whole reply already in ResponseData.
                            delmReceived = true;
                            bread.Clear();
                            // A complete reply ends any run of errors.
                            errorCount = 0;
                            if (ECLogging.Count < 100)
                            {
                                // CRs become tabs so that a reply stays on one log line, which is
                                // logged in the form "HHmmss.fff R:..." followed by CR.
                                str = str.Replace("\r", "\t");
                                ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " R:" + str + "\r");
                            }
                        }
                    }
                    else throw new System.IO.IOException("Connection closed by the adapter.");
                }
                catch (Exception ex)
                {
                    // The first error after a good reply is tolerated. On the next one, unless
                    // cancellation was requested, the loop reports the error and exits, and no
                    // further replies are queued until the next connect.
                    if (errorCount++ > 0)
                    {
                        if ((cancelRequestMain != null) && (cancelRequestMain.IsCancellationRequested == false))
                        {
                            ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "ReceiverTask abnormal terminated. [" + ex.Message + "]" });
                            ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " R:" + ex.Message);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Send commands to ELM327
        /// </summary>
        public bool SendCommandOBDII(String command)
        {
            // Returns true only when the write task finishes within 1.5 seconds; an empty command,
            // an unwritable stream or a failed write gives false.
            bool ret = false;

            bool canWrite = false;
            // Gives the stream up to 100 ms, checked every 10 ms, to become writable.
            DateTime limitTime = DateTime.Now.AddMilliseconds(100);
            Task.Run(delegate () {
                do
                {
                    if (EnableTcpIp)
                        canWrite = (tcpStream != null && tcpStream.CanWrite == true);
                    else
                        canWrite = (BtSocket != null && BtSocket.OutputStream != null && BtSocket.OutputStream.CanWrite == true);
                    if (canWrite) break;
                    Thread.Sleep(10);
                } while (DateTime.Now < limitTime);
            }).Wait();

            if (!canWrite) return false;

            if (!string.IsNullOrEmpty(command))
            {
                // reset response data queue.
                ResponseData.Clear();

                // The ELM327 runs a command when it receives CR, so a CR is added if the command
                // lacks one.
                if (command.EndsWith("\r") == false)
                    command += "\r";

                byte[] sbuff = Encoding.UTF8.GetBytes(command);

                try
                {
                    // Cleared before writing so that WaitResponseOBDII waits for this command's
                    // own end of reply, not an earlier one.
                    delmReceived = false;
                    Task task = new Task(delegate() { 
                        // Send data via OutputStream
                        if (EnableTcpIp)
                        {
                            // Write and flush each wait up to 1 second, and the whole task gets
                            // 1.5 seconds below.
                            tcpStream.WriteAsync(sbuff, 0, sbuff.Length, cancelRequestMain.Token).Wait(1000, cancelRequestMain.Token);
                            tcpStream.FlushAsync(cancelRequestMain.Token).Wait(1000, cancelRequestMain.Token);
                        }
                        else
                        {
                            BtSocket.OutputStream.WriteAsync(sbuff, 0, sbuff.Length, cancelRequestMain.Token).Wait(1000, cancelRequestMain.Token);
                            BtSocket.OutputStream.Flush();
                        }
                     });
                    task.Start();
                    task.Wait(1500, cancelRequestMain.Token);
                    // A write still running after 1.5 seconds gives false without throwing, so
                    // errorCount is still reset and the command is still logged.
                    ret = task.IsCompleted;

                    errorCount = 0;
                    if (ECLogging.Count < 100)
                    {
                        ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " S:" + command);
                    }
                }
                catch (Exception e)
                {
                    // A failure is reported and triggers a reconnect only while errorCount is
                    // below 3 before the increment; after that, failures just return false until a
                    // success resets the counter.
                    if (errorCount++ < 3)
                    {
                        if ((cancelRequestMain != null) && (cancelRequestMain.IsCancellationRequested == false))
                        {
                            ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "Sending error.[" + e.Message + "]" });
                            ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " S:" + e.Message);
                            if (AutoReconnect == true)
                            {
                                // Reconnects to the stored DeviceName without changing Status.
                                setupElm327Comm();
                            }
                        }
                    }
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Waits up to timeout ms (doubled over TCP) for the end-of-reply flag, then drains every
        /// queued line. Unless noFilter is set, empty lines, the echoed cmd and the "&gt;" prompt
        /// are skipped, and spaces are removed when delSpace is set. The echo check runs before
        /// spaces are removed, so cmd must match the echo as sent; for example, queued "AT Z",
        /// "ELM327 v1.5", "&gt;" with cmd "AT Z" returns {"ELM327v1.5"}.
        /// </summary>
        public String[] WaitResponseOBDII(int timeout, String cmd=null, bool delSpace = true, bool noFilter = false)
        {
            List<string> response = new List<string>();
            // Returns an empty array at once when the active transport has no stream or connected
            // socket.
            bool isConnectBreak = EnableTcpIp ? (tcpStream == null) : (BtSocket == null || BtSocket.IsConnected == false);
            if (isConnectBreak) return response.ToArray();

            if (EnableTcpIp) timeout *= 2;
            DateTime limitTime = DateTime.Now.AddMilliseconds(timeout);
            // Ends at once if the flag is already set. Lines that arrive after the wait stay
            // queued until the next SendCommandOBDII clears them.
            Task.Run(delegate () {
                while (DateTime.Now < limitTime && delmReceived == false) Thread.Sleep(10);
            }).Wait();

            while (ResponseData.Count > 0)
            {
                string tstr = (string)ResponseData.Dequeue();
                if (!noFilter && string.IsNullOrEmpty(tstr)) continue;
                if (!noFilter && tstr.Equals(cmd)) continue;
                if (!noFilter && tstr.Equals(">")) continue;
                if (!noFilter && delSpace) tstr = tstr.Replace(" ", "");
                response.Add(tstr);
            }
            return response.ToArray();
        }

        /// <summary>
        /// True when SetupELM327 found PID 5B supported, or forced every flag on for a non-genuine
        /// device.
        /// </summary>
        public static bool HasBattery()
        {
            return (enable015B > 1);
        }

        /// <summary>
        /// Nexus then ATSPA6; Insight then ATSPA6 (or ATSPA7); Prius then ATSPA6; HS then ATSPA4;
        /// </summary>
        public int ProtocolNo
        {
            get { return _ProtocolNo;  }
            set
            {
                // Out-of-range values are ignored, leaving both the index and ProtoDefArr
                // unchanged.
                if(value >= 0 && value < ProtocolDef.Length) {
                    _ProtocolNo = value;
                    ProtoDefArr = ProtocolDef[value].Split(',');
                }
            }
        }

        public string GetProtocolName(int index)
        {
            // Out-of-range indexes fall back to entry 0, whose name is "Automatic".
            if(index < 0 || index >= ProtocolDef.Length)
                index = 0; 
            string[] tmp = ProtocolDef[index].Split(',');
            return tmp[0];
        }

        public void SetCustomProtocol(string protocolStr)
        {
            // Uses the caller's fields directly and leaves _ProtocolNo unchanged. With fewer than
            // five fields, the ProtocolNo setter reloads entry 0 so that SetupELM327 can index
            // fields 0 to 4.
            ProtoDefArr = protocolStr.Split(',');
            if(ProtoDefArr.Length < 5)
                ProtocolNo = 0;
        }

        /// <summary>
        /// Returns CONNECTING at once if a connect is already under way. Otherwise it sets
        /// CONNECTING, connects and configures on a pool thread, and returns the resulting Status:
        /// CONNECTED only when both setupElm327Comm and SetupELM327 succeed, ERROR otherwise.
        /// </summary>
        public async Task<Elm327Comm.Elm327Status> ConnectELM327(string name)
        {
            if(IsConnecting()) {
                return Elm327Status.CONNECTING;
            }
            Status = (int)Elm327Status.CONNECTING;
            await Task.Run(delegate() {
                try
                { 
                    ELM327ErrorCounterMax = 0;
                    // Stops any running receiver before setup replaces the sockets.
                    TerminateTask();
                    Elm327Comm.BT_Name = name;
                    if (setupElm327Comm(name))
                    {
                        if (SetupELM327() == false)
                        {
                            Status = (int)Elm327Status.ERROR;
                        }
                        else
                        {
                            Status = (int)Elm327Status.CONNECTED;
                        }
                    }
                    else
                    {
                        Status = (int)Elm327Status.ERROR;
                    }
                }
                catch(Exception e)
                {
                    Status = (int)Elm327Status.ERROR;
                    ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "ELM327 setup error. [" + e.Message + "]" });
                }
                });
            return (Elm327Status)Status;
        }

        /// <summary>
        /// Resets the adapter, applies the protocol in ProtoDefArr and reads three supported-PID
        /// bitmaps into the enable flags. It returns true when vehicle speed (PID 0D) is supported
        /// or when the device is flagged non-genuine. An open link from setupElm327Comm is needed
        /// first, since every step goes through SendCommandOBDII and WaitResponseOBDII.
        /// </summary>
        public bool SetupELM327(bool dbgMode = false)
        {
            bool ret = false;
            // Every flag and the PID list start cleared, so nothing carries over from an earlier
            // device.
            ELM327SupportedPids.Clear();
            enable0104 = 0;
            enable0105 = 0;
            enable010C = 0;
            enable010D = 0;
            enable0111 = 0;
            enable0143 = 0;
            enable0145 = 0;
            enable0147 = 0;
            enable0148 = 0;
            enable0149 = 0;
            enable014A = 0;
            enable014B = 0;
            enable014C = 0;
            enable015B = 0;

            List<string> response = new List<string>();
            string commandStr = "";
            bool sendSucceeded = false;
            bool nonGenuine = false;
            // K-LINE entries wait 5 seconds per reply instead of 3.
            int timeout = 3000;
            if(ProtoDefArr[0].Contains("K-LINE")) {
                timeout = 5000;
            }
            // Example: entry "ISO CAN 11bit ID ADR-2" has selector "2", so requests begin with 2
            // and replies with 6 (2100 is answered by 6100). A suffix of "1" becomes empty, while
            // the DAIHATSU entry's "01" makes the first PID query 210001.
            string prtPrefix = (ProtoDefArr[3] == "0" ? "0" : "2" );
            string prtRespond = (ProtoDefArr[3] == "0" ? "4" : "6" );
            string prtSuffix = ProtoDefArr[4];
            if(prtSuffix == "1") prtSuffix = "";

            //　clear response buffer
            WaitResponseOBDII(timeout/2, null, true, false);

            // 1. Reset all
            commandStr = "AT Z";
            // The loop makes a single attempt, since retryCount only takes the value 1.
            for(int retryCount=1; retryCount<2; retryCount++)
            {
                response.Clear();
                if(SendCommandOBDII(commandStr))
                {
                    response.AddRange(WaitResponseOBDII(timeout, commandStr));
                    if(response.Count == 0)
                    {
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "No response from ELM327 device. retry=" + retryCount });
                    }
                    else
                    {
                        string recvStr = "";
                        // Only the last reply line is kept as the version. Example: "ELM327 v1.5"
                        // arrives as "ELM327v1.5" after space removal and is stored as "V1.5";
                        // because it contains "1.5" it sets sendSucceeded, which lets the
                        // protocol, header and PID steps run even for a non-genuine device.
                        foreach(var res in response)
                        {
                            recvStr = res;
                        }
                        if(recvStr.Contains("1.5"))
                        {
                            sendSucceeded = true;
                        }
                        ELM327Version = recvStr.Replace("ELM327", "").ToUpper();
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "ELM327 device version : " + ELM327Version });
                        break;
                    }
                }
            }
            // No reply to the reset means no usable adapter, so setup stops before sending
            // anything else.
            if(response.Count == 0) return false;

            // 2. Non-genuine check
            commandStr = "AT D";
            response.Clear();
            if(SendCommandOBDII(commandStr))
            { 
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }
            if(response.Count > 0)
            {
                // A first line containing "?", the adapter's reply to a command it does not
                // accept, marks the device as non-genuine.
                if(response[0].Contains("?"))
                {
                    nonGenuine = true;
                    ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "!!! This ELM327 device is Non-genuine. !!!" });
                }
            }

            // 3. Echo off
            commandStr = "AT E0";
            response.Clear();
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }

            // 4. Protocol close
            commandStr = "AT PC";
            response.Clear();
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }

            // 5. Key word checking off
            commandStr = "AT KW0";
            response.Clear();
            // Skipped for non-genuine devices.
            if(nonGenuine == false) {
                if (SendCommandOBDII(commandStr))
                {
                    response.AddRange(WaitResponseOBDII(timeout, commandStr));
                }
            }

            // 6. Set Protocol 
            commandStr = "AT SP";
            // Runs for genuine devices, or for non-genuine ones whose reset reply contained "1.5".
            // Field 1 may hold several commands: "ATSPA4 ATIB96" sends ATSPA4 and then ATIB96,
            // each waiting for its own reply.
            if ((nonGenuine == false) || (sendSucceeded == true))
            {
                string[] commands = ProtoDefArr[1].Split(' ');
                foreach (var cmd in commands)
                {
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        response.Clear();
                        if (SendCommandOBDII(cmd))
                        {
                            response.AddRange(WaitResponseOBDII(timeout, commandStr));
                        }
                    }
                }
            }
            
            // 7.Get OBD2 Protocol format.
            commandStr = "AT DP";
            response.Clear();
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
                // The last line of the reply is kept as the protocol description.
                if((response.Count > 0))
                {
                    OBD2Protocol = "";
                    foreach (var res in response)
                    {
                        OBD2Protocol = res;
                    }
                    ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "OBD2 Protocol : " + OBD2Protocol });
                }
            }

            // 8. Set Transmit Header
            commandStr = "AT SH ";
            if ((nonGenuine == false) || (sendSucceeded == true))
            {
                // Field 2 is often empty, and then nothing is sent; "ATIIA13 ATSH8113F0" sends two
                // commands in turn.
                string[] commands = ProtoDefArr[2].Split(' ');
                foreach (var cmd in commands)
                {
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        response.Clear();
                        if (SendCommandOBDII(cmd))
                        {
                            response.AddRange(WaitResponseOBDII(timeout, commandStr));
                        }
                    }
                }
            }

            // 9. Spaces off
            commandStr = "AT S0";
            response.Clear();
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }

            // 10. Set Time out value
            commandStr = "AT ST FF";
            // FF, the largest one-byte argument, applies only during the PID queries; step 14
            // lowers it to 32 again.
            response.Clear();
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }

            // 11.Check supported PIDs
            commandStr = prtPrefix + "100" + prtSuffix;
            response.Clear();
            if ((nonGenuine == false) || (sendSucceeded == true))
            {
                if (SendCommandOBDII(commandStr))
                {
                    // PID queries wait twice the normal timeout.
                    response.AddRange(WaitResponseOBDII(timeout * 2, commandStr));
                }
            }

            foreach (var res in response)
            {
                // A frame number before ':' on multi-line replies is stripped. The rest must be at
                // least 12 characters and begin with the expected reply prefix, and its last 8 hex
                // digits hold the 32-bit support bitmap.
                string tmpstr = RemoveUntil(res, ":");
                if (tmpstr.Length >= 12 && tmpstr.StartsWith(prtRespond + "100"))
                {
                    string pidstr = tmpstr.Substring(tmpstr.Length-8, 8);
                    uint tmpint = Convert.ToUInt32(pidstr, 16);
                    // Example: "4100BE3FA813" gives "BE3FA813" and bits
                    // "10111110001111111010100000010011". The first 16 bits read as a decimal
                    // number give 1011111000111111, so 12001011111000111111 is stored; a leading
                    // 12 marks this range, and 13 and 14 mark the later ones.
                    string bits = Convert.ToString(tmpint, 2).PadLeft(32, '0');
                    UInt64 longbits = Convert.ToUInt64(bits.Substring(0, 16), 10);
                    ELM327SupportedPids.Add(12000000000000000000UL + longbits);
                    // Supported PID[01-20]
                    if (bits.Substring(3, 1) == "1") enable0104 = 2; // pid(04):Calculated engine load　(OPTION)
                    if (bits.Substring(4, 1) == "1") enable0105 = 2; // pid(05):Engine coolant temperature (OPTION)
                    if (bits.Substring(11, 1) == "1") enable010C = 2; // pid(0C):Engine speed (Required)
                    if (bits.Substring(12, 1) == "1") enable010D = 2; // pid(0D):Vehicle speed (Required)
                    if (bits.Substring(16, 1) == "1") enable0111 = 2; // pid(11):Throttle position (OPTION)
                    if (dbgMode)
                    {
                        // Debug mode reports the bitmap in four 8-bit groups.
                        var compareStr = "Supported PID[01-20] : " + bits.Substring(0, 8) + " " + bits.Substring(8, 8) + " " + bits.Substring(16, 8) + " " + bits.Substring(24, 8);
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = compareStr });
                    }
                }
            }

            // 12.Check supported PIDs
            commandStr = prtPrefix + "120" + prtSuffix;
            response.Clear();
            if ((nonGenuine == false) || (sendSucceeded == true))
            {
                if (SendCommandOBDII(commandStr))
                {
                    response.AddRange(WaitResponseOBDII(timeout * 2, commandStr));
                }
            }
            foreach (var res in response)
            {
                string tmpstr = RemoveUntil(res, ":");
                if (tmpstr.Length >= 12 && tmpstr.StartsWith(prtRespond + "120"))
                {
                    string pidstr = tmpstr.Substring(tmpstr.Length-8, 8);
                    uint tmpint = Convert.ToUInt32(pidstr, 16);
                    string bits = Convert.ToString(tmpint, 2).PadLeft(32, '0');
                    UInt64 longbits = Convert.ToUInt64(bits.Substring(0, 16), 10);
                    // The 21-40 bitmap is recorded in the list but sets no flags.
                    ELM327SupportedPids.Add(13000000000000000000UL + longbits);
                     if (dbgMode)
                    {
                        var compareStr = "Supported PID[21-40] : " + bits.Substring(0, 8) + " " + bits.Substring(8, 8) + " " + bits.Substring(16, 8) + " " + bits.Substring(24, 8);
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = compareStr });
                    }
                }
            }
            // 13.Check supported PIDs
            commandStr = prtPrefix + "140" + prtSuffix;
            response.Clear();
            if ((nonGenuine == false) || (sendSucceeded == true))
            {
                if (SendCommandOBDII(commandStr))
                {
                    response.AddRange(WaitResponseOBDII(timeout * 2, commandStr));
                }
            }
            foreach (var res in response)
            {
                string tmpstr = RemoveUntil(res, ":");
                if (tmpstr.Length >= 12 && tmpstr.StartsWith(prtRespond + "140"))
                {
                    string pidstr = tmpstr.Substring(tmpstr.Length-8, 8);
                    uint tmpint = Convert.ToUInt32(pidstr, 16);
                    string bits = Convert.ToString(tmpint, 2).PadLeft(32, '0');
                    UInt64 longbits = Convert.ToUInt64(bits.Substring(0, 16), 10);
                    ELM327SupportedPids.Add(14000000000000000000UL + longbits);
                    
                    // Index i here stands for PID 0x41+i, so index 2 is 43 and index 26 is 5B.
                    if (bits.Substring(2, 1) == "1") enable0143 = 2; // Absolute load　(OPTION)
                    if (bits.Substring(4, 1) == "1") enable0145 = 2; // Relative throttle pos.  (OPTION)
                    if (bits.Substring(6, 1) == "1") enable0147 = 2; // Absolute throttle pos.B (OPTION)
                    if (bits.Substring(7, 1) == "1") enable0148 = 2; // Absolute throttle pos.C (OPTION)
                    if (bits.Substring(8, 1) == "1") enable0149 = 2; // Accelerator pedal pos.D (OPTION)
                    if (bits.Substring(9, 1) == "1") enable014A = 2; // Accelerator pedal pos.E (OPTION)
                    if (bits.Substring(10, 1) == "1") enable014B = 2; // Accelerator pedal pos.F (OPTION)
                    if (bits.Substring(11, 1) == "1") enable014C = 2; // Commanded throttle actuator (OPTION)

                    if (bits.Substring(26, 1) == "1") enable015B = 2; // Hybrid battery SOC (OPTION)
                    if (dbgMode)
                    {
                        var compareStr = "Supported PID[41-60] : " + bits.Substring(0, 8) + " " + bits.Substring(8, 8) + " " + bits.Substring(16, 8) + " " + bits.Substring(24, 8);
                        ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = compareStr });
                    }
                }
            }

            // 14. Set normal Time out value
            commandStr = "AT ST 32";
            response.Clear();
            // Restores the shorter reply timeout used while polling.
            if(SendCommandOBDII(commandStr))
            {
                response.AddRange(WaitResponseOBDII(timeout, commandStr));
            }

            if (enable0104 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0104 (Engine load)" });
            if (enable0105 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0105 (Engine coolant temp.)" });
            if (enable010C > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:010C (Engine RPM)" });
            if (enable010D > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:010D (Vehicle speed)" });
            if (enable0111 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0111 (Throttle position)" });
            if (enable0143 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0143 (Absolute load)" });
            if (enable0145 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0145 (Relative throttle pos.)" });
            if (enable0147 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0147 (Absolute throttle pos.B)" });
            if (enable0148 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0148 (Absolute throttle pos.C)" });
            if (enable0149 > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:0149 (Accelerator pedal pos.D)" });
            if (enable014A > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:014A (Accelerator pedal pos.E)" });
            if (enable014B > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:014B (Accelerator pedal pos.F)" });
            if (enable014C > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:014C (Commanded throttle actuator)" });
            if (enable015B > 1) ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "PID:015B (Hybrid battery SOC)" });

            // Setup succeeds only when vehicle speed is supported; the status text below uses this
            // result before the non-genuine override.
            ret = (enable010D > 1);
            ServiceMessageReceived(this, new Elm327CommMessageEventArgs() { Message = "ELM327 device status : " + ((ret == true) ? "Good" : (nonGenuine ? "Non-genuine" : "Error")) });
            // A non-genuine device has every tracked flag turned on and reports success, whatever
            // its bitmap replies held.
            if (nonGenuine)
            {
                enable0104 = 2;
                enable0105 = 2;
                enable010C = 2;
                enable010D = 2;
                enable0111 = 2;
                enable0143 = 2;
                enable0145 = 2;
                enable0147 = 2;
                enable0148 = 2;
                enable0149 = 2;
                enable014A = 2;
                enable014B = 2;
                enable014C = 2;
                enable015B = 2;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Send ODB2 commands 
        /// </summary>
        /// <param name="step">Polling step count.</param>
        /// <param name="mode">Operation mode.</param>
        /// <param name="timeout">In ms</param>
        public string[] SendOBD2Command(long step, MainTask.OpMode mode, int timeout=2000)
        {
            // Load and rpm are requested only outside Electric and VRPM_Srv modes, or while
            // recording.
            bool getLoad = ((mode != MainTask.OpMode.Electric && mode != MainTask.OpMode.VRPM_Srv) || (MainTask.RecEnabled));

            // Builds one request from the enable flags and step, sends it, and returns the
            // filtered reply lines; an empty array means nothing was requested or nothing came
            // back.
            List<string> buf = new List<string>();
            string prtPrefix = (ProtoDefArr[3] == "0" ? "0" : "2" );
            // Field 4 is appended unchanged here, while SetupELM327 drops a value of "1"; with the
            // default entries a request such as 010D0C is sent as 010D0C1.
            string prtSuffix = ProtoDefArr[4];
            string commandStr = prtPrefix + "1";
            // K-LINE asks for one PID per call, chosen by the first matching rule: coolant on
            // multiples of 79, load on multiples of 11, rpm on multiples of 3, a throttle PID when
            // step % 3 is 1, and otherwise speed. Example: step 33 gives 04 when load is enabled
            // and fetched, and step 4 gives 49 when that PID is supported.
            if(ProtoDefArr[0].Contains("K-LINE")) {
                timeout *= 2;
                if(enable0105 >= 2 && step % 79 == 0) {
					commandStr += "05";
                } else if (getLoad && enable0104 >= 2 && step % 11 == 0) {
					commandStr += "04";
                } else if (getLoad && enable010C >= 2 && step % 3 == 0) {
					commandStr += "0C";
                } else if (enable0149 >= 2 && step % 3 == 1) {
					commandStr += "49";
                } else if (enable014A >= 2 && step % 3 == 1) {
					commandStr += "4A";
                } else if (enable014B >= 2 && step % 3 == 1) {
					commandStr += "4B";
                } else if (enable0111 >= 2 && step % 3 == 1) {
					commandStr += "11";
                } else if (enable010D >= 2) {
                    commandStr += "0D";
                }
            } else {
                // Other protocols combine several PIDs in one request: speed, rpm, the first
                // supported of 49, 4A, 4B and 11, then load on even steps, coolant every 79th step
                // and battery every 31st. Example: step 0 with every flag on and getLoad true
                // gives 010D0C4904055B before the suffix.
                if(enable010D >= 2) {
					commandStr += "0D";			// speed
				}
				if (getLoad && enable010C >= 2) {
                    commandStr += "0C";         // rpm
                }
                if(enable0149 >= 2) {
                    commandStr += "49";
                } else if(enable014A >= 2) {
                    commandStr += "4A";
                } else if(enable014B >= 2) {
                    commandStr += "4B";
                } else if(enable0111 >= 2) {                    
                    commandStr += "11";
                }
                if (getLoad && enable0104 >= 2 && step % 2 == 0) {
					commandStr += "04"; // load
                }
                if(enable0105 >= 2 && step % 79 == 0) {
					commandStr += "05"; // temp
                }
                if (enable015B >= 2 && step % 31 == 0) {
                    commandStr += "5B"; // battery
                }
            }

            // A length over 3 means at least one two-character PID followed the two-character
            // start.
            if(commandStr.Length > 3)
            {
                commandStr += prtSuffix;
                if(SendCommandOBDII(commandStr))
                {
                    buf.AddRange(WaitResponseOBDII(timeout, commandStr).ToArray());
                }

                // Any reply resets ELM327ErrorCounter; an empty one counts as an error unless a
                // connect is in progress.
                if(buf.Count > 0) {
					ELM327ErrorCounter = 0;
				} else if (!IsConnecting()) {
					ELM327ErrorCounter++;
				}
            }
            return buf.ToArray();
        }

        /// <summary>
        /// Decodes reply lines into CD.Latest and returns true when at least one value was set.
        /// Each line of six or more characters loses its first two characters and is then read as
        /// PID/data pairs while four or more characters remain. Example: "410D3C0C1AF8" sets Speed
        /// to 60 from 3C, then Rpm to 6904/4 = 1726 from 1AF8.
        /// </summary>
        public bool ParseOBD2Data(string[] values, ref CarData CD)
        {
            int tmp = 0;
            bool ret = false;

            // Any parse error ends decoding quietly and keeps the values already stored.
            try
            {
                foreach (var line in values)
                {
                    if (!string.IsNullOrEmpty(line) && line.Length >= 6)
                    {
                        string recv = line.Substring(2);
                        while (recv.Length >= 4)
                        {
                            // Each pass takes a two-character PID. A PID not matched below
                            // consumes nothing more, so the next two characters are read as the
                            // following PID.
                            string pid = recv.Substring(0, 2);
                            recv = recv.Remove(0, 2);
                            // Rpm needs two data bytes and is capped at MainTask.MAX_RPM; when
                            // fewer than four characters follow, nothing is stored and the loop
                            // ends.
                            if (pid.Equals("0C") && recv.Length >= 4) //OBD2 rpm
                            {
                                tmp = (Convert.ToInt32(recv.Substring(0, 4), 16) / 4);
                                if (tmp > MainTask.MAX_RPM) tmp = MainTask.MAX_RPM;
                                CD.Latest.Rpm = tmp;
                                ret = true;
                                recv = recv.Remove(0, 4);
                            }
                            else if (pid.Equals("0D")) //OBD2 speed
                            {
                                // Speed is one byte, capped at MainTask.MAX_SPEED.
                                tmp = Convert.ToInt32(recv.Substring(0, 2), 16);
                                if (tmp > MainTask.MAX_SPEED) tmp = MainTask.MAX_SPEED;
                                CD.Latest.Speed = tmp;
                                ret = true;
                                recv = recv.Remove(0, 2);
                            }
                            else if (pid.Equals("04")) //OBD2 Load
                            {
                                tmp = Convert.ToInt32(recv.Substring(0, 2), 16);
                                // Scales 0-255 to 0-100 with integer division, so 0x80 = 128 gives
                                // 50.
                                CD.Latest.Load = tmp * 100 / 255;
                                ret = true; 
                                recv = recv.Remove(0, 2);
                            }
                            else if (pid.Equals("05")) //OBD2 Coolant
                            {
                                tmp = Convert.ToInt32(recv.Substring(0, 2), 16);
                                // Coolant is the byte minus 40, so 0x5A = 90 gives 50.
                                CD.Latest.Coolant = tmp - 40;
                                ret = true;
                                recv = recv.Remove(0, 2);
                            }
                            else if (pid.Equals("5B")) //OBD2 SOC(Hybrid)
                            {
                                tmp = Convert.ToInt32(recv.Substring(0, 2), 16);
                                CD.Latest.Battery = tmp * 100 / 255;
                                ret = true;
                                recv = recv.Remove(0, 2);
                            }
                            else if (pid.Equals("11") || pid.Equals("45") || pid.Equals("47") || pid.Equals("48") || 
                                pid.Equals("49") || pid.Equals("4A") || pid.Equals("4B") || pid.Equals("4C")) //OBD2 throttle
                            {
                                tmp = Convert.ToInt32(recv.Substring(0, 2), 16);
                                // Any of these throttle PIDs yields whole percent times ten: 0x80
                                // gives 50, stored as 500.
                                CD.Latest.Throttle = (tmp * 100 / 255) * 10;
                                LastRecvTimeThrotleData = DateTime.Now;
                                ret = true;
                                recv = recv.Remove(0, 2);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return ret;
        }

        public string RemoveUntil(string srcStr, string trgStr)
        {
            // Returns the text after the first occurrence of trgStr, or srcStr unchanged when it
            // is absent; "0:4100BE3FA813" with ":" gives "4100BE3FA813".
            int index = srcStr.IndexOf(trgStr);
            int len = trgStr.Length;
            if (index >= 0)
            {
                return  srcStr.Substring(index + len);
            }
            else
            {
                return  srcStr;
            }
        }

        public static int DataLen(string pid)
        {
            // Parses pid as hex and looks up its length in the table; any value not listed returns
            // 1, and text that is not hex throws. Example: "0C" is 12 and returns 2.
            int pidbase = Convert.ToUInt16(pid, 16);
            switch(pidbase) {
                case 0x00:
                case 0x20:
                case 0x40:
                case 0x60:
                case 0x80:
                case 0xA0:
                case 0x01:
                case 0x41:
                case 0x4F:
                case 0x50:
                    return 4;
                case 0x02:
                case 0x03:
                case 0x0C:
                case 0x10:
                case 0x1F:
                case 0x31:
                case 0x32:
                case 0x4D:
                case 0x4E: // 2
                case 0x5D:
                case 0x5E:
                case 0x63:
                case 0x65:
                    return 2;
                case 0x14:
                case 0x15:
                case 0x16:
                case 0x17:
                case 0x18:
                case 0x19:
                case 0x1A:
                case 0x1B:
                case 0x21:
                case 0x22:
                case 0x23:
                case 0x3C:
                case 0x3D:
                case 0x3E:
                case 0x3F:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x53:
                case 0x54:
                case 0x55:
                case 0x56:
                case 0x57:
                case 0x58:
                case 0x59:
                    return 2;
                case 0x24:
                case 0x25:
                case 0x26:
                case 0x27:
                case 0x28:
                case 0x29:
                case 0x2A:
                case 0x2B:
                case 0x34:
                case 0x35:
                case 0x36:
                case 0x37:
                case 0x38:
                case 0x39:
                case 0x3A:
                case 0x3B:
                    return 4;
                case 0x64: // 5
                case 0x66: // 5
                case 0x6A:
                case 0x6C:
                case 0x6E:
                case 0x71:
                case 0x74:
                case 0x77:
                case 0x83: // 5
                    return 5;
                case 0x67:
                case 0x6F: // 3
                    return 3;
                // The trailing comments give the count in hex: D is 13 and 15 is 21.
                case 0x7F: // D
                    return 13;
                case 0x81:
                case 0x82: // 15
                    return 21;
                case 0x6D: // 6
                    return 6;
                case 0x70:
                case 0x78:
                case 0x79:
                case 0x7C: // 9
                    return 9;
                case 0x68:
                case 0x69:
                case 0x75:
                case 0x76:
                case 0x7A:
                case 0x7B: // 7
                    return 7;
                default:
                    return 1;
            }
        }
    }
}
