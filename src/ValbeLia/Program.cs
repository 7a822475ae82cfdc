using NordaLix;
using ReqRespDNClient;
using ValbeLia.MMF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using CommandLine.Utility;
using CommandLine;
using static ReqRespDNClient.Request;
using System.Security.Principal;

namespace ValbeLia
{
    public class Program
    {
        private static MemoryMappedFile m_mmf = new MemoryMappedFile();
        public static MapViewStream m_dataStream = new MapViewStream();
        private static bool bKeepRunning = true;
        private static EventWaitHandle shuttingDownNotification = null;
        private static int inProgressRequests = 0;
        private static int coInitSecurityRetVal = -1;

        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        private const int RID_DATA_EXCHANGE_PUT = 34;
        private const int RID_DATA_EXCHANGE_GET = 35;
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const int RID_GET_MONITOR_STATUS = 202;
        private const int RID_SEND_DEVICE_PROPS = 232;
        private const int RID_PS_GETSTATID = 248;
        private const int RID_PS_RECORDSTAT = 249;
        private const int RID_PS_GETSCRIPTDATA = 250;
        private const int RID_PS_STORESCRIPTDATA = 251;
        private const int RID_SEND_EMAIL = 252;
        private const int RID_GET_CUSTOM_PROP = 278;
        private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const int RID_SET_CUSTOM_PROP = 325;
        private const int RID_TO_LOG = 350;
        private const int RID_RUN_ACTION = 383;
        private const int RID_SET_MONITOR_STATUS = 412;

        private const uint HELPER_E_BASE = 0xF0F05123;
        private const uint HELPER_E_EXCEPTION = 0xF0F05124;

        /// <summary>
        /// Maps each key handed to the parent to that request's result. 0xFFFFFFFF means the
        /// request is still running. Every access takes the lock, because worker threads write here
        /// while the main loop reads. Entries stay after they are read, so the same key can be
        /// asked for again.
        /// </summary>
        private static Dictionary<uint, uint> m_returnValues = new Dictionary<uint, uint>();

        private static bool bDebugging = false;

        private static bool Debugging(ref Arguments CommandLine)
        {
            bool bDebugging = true;

            return (bDebugging);
        }

        public Program()
        {
        }

        static bool bDidFirstKeepAlive = false;
        private static void sessionKeepAlive_Elapsed(object sender, ElapsedEventArgs e)
        {

            // Only the first keep-alive is logged. Later ones go out every 2 minutes without a log
            // entry.
            if (bDidFirstKeepAlive == false)
            {
                bDidFirstKeepAlive = true;
                Request.RecordErrMsg("sessionKeepAlive_Elapsed", "Sending first keep alive");
            }

            Request kaRequest = new Request();
            string responseBuf = "";
            rrCode responseRC = rrCode.S_SUCCESS;
            kaRequest.SendRequest(RID_SECURE_PING_HOST, "", ref responseBuf, 
                ref responseRC, true, "sessionKeepAlive_Elapsed");
        }

        private static void opTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {

            StartShutdown(false);

            // Logging runs on its own thread so the timer callback is not held up by the write.
            new Thread(() =>
            {
                Request.RecordErrMsgDirect("PAHelper", "Timed out -- trying to shut down");
            }).Start();
        }

        private static void forceShutdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            new Thread(() =>
            {
                Request.RecordErrMsgDirect("PAHelper", "Final time out -- forcing shut down");
            }).Start();
            StartShutdown(true); //true = shutdown NOW
        }

        private static void parentProcess_Exited(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                Request.RecordErrMsgDirect("PAHelper", "Parent shutdown -- shutting down NOW");
            }).Start();
            StartShutdown(true);
        }

        /// <summary>
        /// The shared event is set once and then dropped, so repeat calls do not signal the parent
        /// again. Clearing bKeepRunning makes the main loop stop accepting new work.
        /// </summary>
        private static void StartShutdown(bool bImmediateShutdown)
        {
            if (shuttingDownNotification != null)
            {
                shuttingDownNotification.Set();
            }
            shuttingDownNotification = null;
            Request.ShutdownNotification();
            bKeepRunning = false;
            if (bImmediateShutdown)
            {
                // The two-second pause gives log threads started just before this call time to
                // write before the process exits.
                Thread.Sleep(2000);
                Environment.Exit(1);
            }
        }

        public static void LogThreadPrincipal()
        {
            IPrincipal TP = Thread.CurrentPrincipal;
            if (TP != null)
            {
                string s = "";
                if (TP.Identity != null)
                    if (TP.Identity.Name != null)
                        s = TP.Identity.Name;
                    else
                        s = "Identity.Name is null";
                else
                    s = "Identity is null";

                if (TP.GetType() != null)
                    if (TP.GetType().Name != null)
                        s += String.Format(" [{0}]", TP.GetType().Name);
                    else
                        s += " [type.Name is null]";
                else
                    s += " [type is null]";

                Request.RecordErrMsg("Helper", String.Format("Thread Principal: {0}", s));
            }
            else
            {
                Request.RecordErrMsg("Helper", String.Format("Thread Principal: null"));
            }
        }

        private static void Main(string[] args)
        {

            try
            {
                new Program();

                // The Windows principal is set before any worker starts, so LogThreadPrincipal in
                // ProcessReq reports it.
                AppDomain.CurrentDomain.SetThreadPrincipal(
                        new WindowsPrincipal(WindowsIdentity.GetCurrent()));
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

                DateTime dtStartup = System.DateTime.Now;
                string startupLog = "";
                startupLog += String.Format("CLR: {0}, ",
                                                        Environment.Version.ToString());
                startupLog += String.Format("Runtime: {0}, ", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                startupLog += String.Format("PowerShell versions: {0}, ", PowerShell.GetSupportedPowerShellVersions());

                if (coInitSecurityRetVal != -1)
                    startupLog += String.Format("CoInitSec: {0}, ", coInitSecurityRetVal.ToString("X"));
                
                WindowsIdentity me = WindowsIdentity.GetCurrent();
                startupLog += String.Format("running as {0}, ", me.Name);

                startupLog += String.Format("TS:{0}, ", 
                    (int)(System.DateTime.Now - dtStartup).TotalSeconds);
                Trace.WriteLine(startupLog);

                // Parse command line arguments
                Arguments CommandLine = new Arguments(args);

                Request.sHostServer = "";

                // With no arguments or RUN-CHECK, the helper logs, shows a message box and exits
                // with code 1 without touching the map.
                if ((args.Length == 0) || CommandLine.Contains("RUN-CHECK"))
                {
                    Request.sHostServer = "testing";

                    string testMsg = String.Format("BraviRa Started successfully.\r\n{0}", startupLog);
                    Request.RecordErrMsg("Main", "RUN-CHECK tests OK");
                    Request.RecordErrMsg("Main", testMsg);
                    // yeah I know this is not the usual context for a MessageBox... I'm being lazy.
                    NativeMethods.MessageBoxW(IntPtr.Zero, testMsg, "Start Test", 0);

                    StartShutdown(true);
                    return;
                }

                Request.RecordErrMsg("Main-Start-Log", startupLog);
                Request.DoQueuedLogging();

                Request.EnableExceptionHandling();
            
                // Positional arguments, in order: host, port, map size, map name, three event
                // names, parent PID, debug flag, log path, max log size, max threads, operation
                // timeout, alternate host and port, kill timeout. A missing position throws, and
                // the top-level catch handles it.
                Request.sHostServer = CommandLine.OrigArgs[0];
                // The "0" prefix makes an empty argument parse as 0, and "8080" becomes "08080",
                // which parses as 8080. Non-numeric text still throws.
                Request.sPort = Convert.ToUInt16("0" + CommandLine.OrigArgs[1]);
                uint mmfSize = Convert.ToUInt32("0" + CommandLine.OrigArgs[2]);
                string mmfName = CommandLine.OrigArgs[3];
                string okToSendName = CommandLine.OrigArgs[4];
                string okToRecvName = CommandLine.OrigArgs[5];
                string shuttingDownName = CommandLine.OrigArgs[6];
                int parentPID = Convert.ToInt32("0" + CommandLine.OrigArgs[7]);

                // Only the exact text "D" turns on debugging.
                if (CommandLine.OrigArgs[8] == "D")
                {
                    bDebugging = true;
                }

                Request.sLogFilePath = CommandLine.OrigArgs[9];
                // If TryParse fails it leaves 0, so a bad value falls back to the 20000000 default
                // just like 0.
                int.TryParse(CommandLine.OrigArgs[10], out Request.sMaxLogFileSize);
                if (Request.sMaxLogFileSize == 0)
                    Request.sMaxLogFileSize = 20000000;

                uint maxThreads = Convert.ToUInt32("0" + CommandLine.OrigArgs[11]);
                uint operationTimeoutMinutes = Convert.ToUInt32("0" + CommandLine.OrigArgs[12]);

                Request.sAlternateAPIHostServer = CommandLine.OrigArgs[13];
                Request.sAlternateAPIHostPort = Convert.ToUInt16("0" + CommandLine.OrigArgs[14]);

                // time to stop processing new commands if we have some to go
                uint killTimeoutMinutes = Convert.ToUInt32("0" + CommandLine.OrigArgs[15]);

                LogThreadPrincipal();

                if (bDebugging)
                {
                    // show the command line for diagnostics
                    string sCmd = "";
                    for (int i=0; i<CommandLine.OrigArgs.Length; ++i)
                        sCmd += String.Format("{0} ", CommandLine.OrigArgs[i]);

                    Request.RecordErrMsg("Helper", String.Format("DEBUG: Helper Cmd: {0}", sCmd));
                }

                // maxThreads becomes both the worker and the I/O completion cap of the thread
                // pool. SetMaxThreads refuses a value below the processor count and then leaves
                // the limits unchanged.
                if (maxThreads == 0)
                    maxThreads = 20;

                if (killTimeoutMinutes == 0)
                    killTimeoutMinutes = 15;

                if (killTimeoutMinutes < 5)
                    killTimeoutMinutes = 5;


                if (operationTimeoutMinutes == 0)
                    operationTimeoutMinutes = 30;

                // Keeps the forced exit at least 10 minutes after the soft stop. For example, kill
                // 15 and operation 0 gives operation 30. Kill 30 gives operation 40. Kill 2 is
                // first raised to 5, which makes the operation time at least 15.
                if (operationTimeoutMinutes < (killTimeoutMinutes+10))
                    operationTimeoutMinutes = killTimeoutMinutes+10;

                // prevent addin of threads
                ThreadPool.SetMaxThreads((int)maxThreads, (int)maxThreads);

                // kTM shows operationTimeoutMinutes and runM shows killTimeoutMinutes.
                startupLog += String.Format("maxT:{0} kTM:{1}, runM:{2} ", maxThreads, operationTimeoutMinutes, killTimeoutMinutes);

                // after we've completed log and other startup, set the timer
                System.Timers.Timer opTimer = new System.Timers.Timer(killTimeoutMinutes * 60 * 1000);
                // opTimer runs for killTimeoutMinutes, for example 15 × 60 × 1000 = 900000 ms.
                // AutoReset is true by default, so a soft stop is requested again on every
                // interval. A Timer interval above Int32.MaxValue ms, about 35791 minutes, makes
                // the constructor throw.
                opTimer.Elapsed += opTimeout_Elapsed;
                opTimer.Start();

                // foTimer uses operationTimeoutMinutes and forces exit through
                // StartShutdown(true).
                System.Timers.Timer foTimer = new System.Timers.Timer(operationTimeoutMinutes * 60 * 1000); //operations timeout after 30 minutes
                foTimer.Elapsed += forceShutdownTimer_Elapsed;
                foTimer.Start();

                //now create a keepAlive to keep the websocket for the helper session alive
                //this is every 2 minutes
                System.Timers.Timer sessionKeepAliveTimer = new System.Timers.Timer(120000);
                sessionKeepAliveTimer.Elapsed += sessionKeepAlive_Elapsed;
                sessionKeepAliveTimer.Start();

                                 
                startupLog += String.Format("PCL:{0} ", (int)(System.DateTime.Now - dtStartup).TotalSeconds);
                Request.RecordErrMsg("Helper", String.Format("Helper starting up - {0}, ver={1}, log={2}", 
                    okToSendName, 
                    Assembly.GetExecutingAssembly().GetName().Version, startupLog));

                OperatingSystem os = Environment.OSVersion;
                Request.RecordErrMsg("Helper", String.Format("OS: {0}", os.VersionString));

                Request.RecordErrMsg("Helper", String.Format("Installed .NET versions: "));
                foreach (string s in Request.GetInstalledDotNetVersions())
                    Request.RecordErrMsg("Helper", s);

                string schannelLog = "SChannel (client) supported protocols: ";
                foreach (string s in Request.GetSChannelSupportedProtocols())
                {
                    schannelLog += String.Format("{0}, ", s);
                }
                Request.RecordErrMsg("Helper", schannelLog);

                // Create a memory-mapped file.
                m_mmf.Open(mmfName);

                m_dataStream = m_mmf.MapView(MMF.MapAccess.FileMapAllAccess, 0, mmfSize);

                // Create event sync instances.

                // Reset event is used to communicate that memory-map has been written
                // to and managed:
                EventWaitHandle dataReadyEvent = new EventWaitHandle(
                    false, EventResetMode.AutoReset, okToSendName);

                // Set event is used to communicate that memory-map has been read
                // and new content can be written to:
                EventWaitHandle dataAcceptedEvent = new EventWaitHandle(
                    true, EventResetMode.AutoReset, okToRecvName);

                // All three events are named, so the parent must use the same names.
                // dataReadyEvent starts unset and the parent sets it after writing a command.
                // dataAcceptedEvent starts set so the first write can happen at once. AutoReset
                // releases one waiter per Set.
                shuttingDownNotification = new EventWaitHandle(false,
                    EventResetMode.AutoReset, shuttingDownName);

                // set a callback for when the parent process exits - then go!
                Process parentProcess = Process.GetProcessById(parentPID);
                // Exited is raised only with EnableRaisingEvents on. A PID that is not running,
                // such as 0 from an empty argument, makes GetProcessById throw before this point.
                parentProcess.EnableRaisingEvents = true;
                parentProcess.Exited += parentProcess_Exited;

                Request testReq = new Request();
                string strResponse = "";
                Request.rrCode rrResponse = Request.rrCode.S_SUCCESS;
                // A single retry. Startup continues even if both pings fail.
                bool bRet = testReq.SendRequest(RID_PING_HOST, "", ref strResponse, ref rrResponse, false, "HelperStartup");
                if (bRet == false)
                {
                    //try it again; sometimes the very first http request fails!
                    bRet = testReq.SendRequest(RID_PING_HOST, "", ref strResponse, ref rrResponse, false, "HelperStartup");
                }

                if (bRet == false)
                {
                    Request.RecordErrMsg("Helper", "Failed to send initial ping");
                }
                else
                {
                   Request.RecordErrMsg("Helper", "Initial ping succeeded");
                }

                // Indicate that the main PA process will work now
                string strAck = String.Format("GO {0}\0\0", Process.GetCurrentProcess().Id);
                // "GO <pid>" followed by two NULs is written as UTF-16, which ends it with four
                // zero bytes. It is written only after the map, the events and the parent hook
                // exist.
                byte[] okBuffer = System.Text.Encoding.Unicode.GetBytes(strAck);
                m_dataStream.Seek(0, SeekOrigin.Begin);
                m_dataStream.Write(okBuffer, 0, okBuffer.Length);
                m_dataStream.Flush();

                Request.RecordErrMsg("Helper", String.Format("Helper wrote: GO {0}", Process.GetCurrentProcess().Id));

                // switch down the CPU priority - we don't want to take this over the whole PC!!!
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

                // Read from Map and process messages
                string strResponseAll = "";
                int iLoopCount = 0;
                // This loop keeps going after shutdown starts while requests are still in flight.
                // iLoopCount counts idle passes in a row, so the loop ends once it reaches 2 with
                // nothing in progress. That count may already be reached by the time bKeepRunning
                // turns false.
                while (bKeepRunning || ((inProgressRequests >0) || (iLoopCount < 2)))
                {
                    if (inProgressRequests == 0)
                        iLoopCount++;
                    else
                        iLoopCount = 0;

                    // The 5-second timeout makes bKeepRunning and the counters get rechecked even
                    // when no command arrives.
                    if (dataReadyEvent.WaitOne(new TimeSpan(0, 0, 5), false) == true)
                    {
                        iLoopCount = 0;
                        strResponseAll = "";
                        DateTime dtStart = System.DateTime.Now;

                        m_dataStream.Seek(0, SeekOrigin.Begin);
                        byte[] buffer1 = new byte[mmfSize];
                        m_dataStream.Read(buffer1, 0, (int)mmfSize);
                        string command = System.Text.Encoding.Unicode.GetString(buffer1);                       
                        // The whole map is decoded, so trailing NUL padding has to be removed.
                        command = command.TrimEnd('\0');

                        strResponseAll += String.Format("Read:{0}ms ",
                           (System.DateTime.Now.Subtract(dtStart)).TotalMilliseconds);

                        // this will be enough of a return status to fit in the 4 byte memory mapped file return value buffer
                        uint uMMFWriteRetVal = 0xFFFFFFFF;

                        // handle a RETCODE request - format: RETCODE 123 | 9003
                        // this will get our retVal from the 4 byte buffer - Key is from the above CallParams struct
                        if ((command.Length > 7) && (command.Substring(0, 7) == "RETCODE"))
                        {
                            // The PID is the second space-separated token. The "0" prefix turns an
                            // empty token into 0.
                            string[] arrRetCodeReq = command.Split(' ');
                            int reqPID = Convert.ToInt32("0" + arrRetCodeReq[1]);
                            // The command is meant for another process. Setting the event again
                            // leaves it for another waiter. Nothing is written back, and
                            // dataAcceptedEvent stays unset.
                            if (reqPID != Process.GetCurrentProcess().Id)
                            {
                                Request.RecordErrMsg("Helper", String.Format("Skipping RETCODE request for PID {0}", reqPID));
                                dataReadyEvent.Set();
                                Thread.Sleep(1000); //make sure we wait for the next event if this was actually still in the pipe
                                continue;
                            }

                            // this is safe because our request would expect at least 2 tokens - like "RETCODE 123"
                            string[] arrRetCode = command.Split('|');
                            // Without a '|' no key is read, and the reply stays 0xFFFFFFFF. This
                            // is the same value a pending request returns.
                            if (arrRetCode.Count() > 1)
                            {
                                uint ret = Convert.ToUInt32("0" + arrRetCode[1]);

                                lock (m_returnValues)
                                {
                                    if (m_returnValues.ContainsKey(ret))
                                        uMMFWriteRetVal = m_returnValues[ret];
                                    else //uMMFWriteRetVal out of range?
                                        uMMFWriteRetVal = 0xFFFFFFFE;
                                }
                            }

                            strResponseAll += String.Format("GetRetCode:{0}ms ",
                               (System.DateTime.Now.Subtract(dtStart)).TotalMilliseconds);
                        }
                        else
                        {
                            // Once shutdown has begun, only RETCODE is still served, so the parent
                            // can collect results of work already queued. Other commands are
                            // handed back by setting the event again and are never answered.
                            if (bKeepRunning == false)
                            {
                                dataReadyEvent.Set();
                                Thread.Sleep(1000); //make sure we process the next request another way
                                continue;
                            }

                            while (true)
                            {
                                // Random.Next() returns 0 to Int32.MaxValue-1, so keys fall in
                                // 1..2147483646. Because of that range, a key never equals the
                                // status codes 0xFFFFFFFF, 0xFFFFFFFE, 0xFFFFFFFC or
                                // HELPER_E_EXCEPTION, which are all 2^31 or more. Zero is also
                                // redrawn.
                                uint key = (uint)new Random().Next();
                                for (; key == 0; key = (uint)new Random().Next())
                                    ;

                                uMMFWriteRetVal = key;
                                lock (m_returnValues)
                                {
                                    if (m_returnValues.ContainsKey(key) == false)
                                    {
                                        // The key is reserved as pending before the work is
                                        // queued. A RETCODE that arrives before the worker
                                        // finishes then gets 0xFFFFFFFF, not 0xFFFFFFFE.
                                        m_returnValues[uMMFWriteRetVal] = 0xFFFFFFFF;
                                        break;
                                    }
                                }

                            }

                            strResponseAll += String.Format("SetRetCode:{0}ms ",
                               (System.DateTime.Now.Subtract(dtStart)).TotalMilliseconds);

                            // We've got some work to do: pass it off to a worker thread
                            Interlocked.Increment(ref inProgressRequests);

                            // inProgressRequests was already raised, before the work item exists.
                            // This means the loop condition cannot miss a request that has not
                            // started yet. ProcessReq lowers it on every path.
                            CallParam t = new CallParam();
                            t.cmd = command;
                            t.returnCodeKey = uMMFWriteRetVal;
                            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessReq), t);

                            strResponseAll += String.Format("Queue:{0}ms ",
                               (System.DateTime.Now.Subtract(dtStart)).TotalMilliseconds);
                        }

                        // prepare the buffer to return the value to the main process - 1st 4 bytes only
                        byte[] retValBuffer = BitConverter.GetBytes(uMMFWriteRetVal);

                        // write the return value back to the memory mapped file
                        m_dataStream.Seek(0, SeekOrigin.Begin);
                        // The reply is only the first 4 bytes at offset 0, in BitConverter byte
                        // order. It is the new key for a command, or the stored result for
                        // RETCODE. The rest of the map keeps the command text.
                        m_dataStream.Write(retValBuffer, 0, 4);
                        m_dataStream.Flush();

                        strResponseAll += String.Format("Write:{0}ms ",
                           (System.DateTime.Now.Subtract(dtStart)).TotalMilliseconds);

                        // signal the main process we have a return code to look at
                        dataAcceptedEvent.Set();


                        // Total handling time is logged only when it exceeds 5 seconds.
                        if ((System.DateTime.Now.Subtract(dtStart)).TotalSeconds > 5)
                        {
                            Request.RecordErrMsg("SLOW ", strResponseAll);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Request.RecordErrMsg("Main-Top-Level-Exception", ex.Message);
            }

            // Reached after the loop ends or after an exception. The parent is always signalled.
            // The process exits at once with code 1 only when no request is in flight.
            StartShutdown(false);

            Request.RecordErrMsg("Helper", String.Format("Helper shutting down -- outstanding requests={0}", inProgressRequests));
            if (inProgressRequests == 0)
            {
                StartShutdown(true); //true = shutdown NOW
            }
        }

        /// <summary>
        /// Compares the native thread ID with the process thread list. It returns null when no
        /// entry matches.
        /// </summary>
        public static ProcessThread GetCurrentProcessThread()
        {
            uint nCurrThreadinOurProc = 0;
            // On the Windows platform, the value returned by AppDomain.GetCurrentThreadID
            // is the managed thread ID, not the operating system thread ID.
            nCurrThreadinOurProc = NativeMethods.GetCurrentThreadId();

            //Assumption: we're in the correct process, so get all threads from current process
            ProcessThreadCollection methodThreads = Process.GetCurrentProcess().Threads;
            foreach (ProcessThread currThread in methodThreads)
            {
                if (currThread.Id == (int)nCurrThreadinOurProc)
                {
                    return currThread;
                }
            }

            return null;
        }

        private static void ProcessReq(object stateInfo)
        {
            LogThreadPrincipal();
            string origCmd = "(not set)";
            
            if (stateInfo != null)
            {
                // get the process starting cpu time so we can measure our impact
                ProcessThread currThread = GetCurrentProcessThread();
                TimeSpan startTime = new TimeSpan(0);
                if (currThread != null)
                    startTime = currThread.TotalProcessorTime;

                // Stopwatch for working out how long requests take
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                CallParam makeRequest = (CallParam)stateInfo;
                try
                {
                    string command = makeRequest.cmd;
                    origCmd = command;

                    // split this request at the first | because this preserves the "-" characters in the encoded base 64 string
                    int iSplitPos = command.IndexOf('|');

                    // A command is "<NAME>|<args>". Splitting at the first '|' keeps any later '|'
                    // inside the arguments. With no '|', IndexOf gives -1, Substring throws, and
                    // the catch stores HELPER_E_EXCEPTION.
                    string[] arrCmdParts = new string[2];
                    arrCmdParts[0] = command.Substring(0, iSplitPos);
                    arrCmdParts[1] = command.Substring(iSplitPos + 1, command.Length - (iSplitPos + 1));


                    List<string> arrParams = new List<string>();

                    // split the 2nd half by spaces - this makes command line parsing easier.  Quotes are still handled
                    string paramStr = arrCmdParts[1];
                    int iCurrPos = 0, iStartPos = 0;
                    int iStringLen = paramStr.Length;
                    bool bWithinQuotes = false;

                    // Splits on spaces and tabs outside double quotes, skips empty tokens, and
                    // keeps the quote characters. For example, -a "x y" b gives -a, "x y", b. An
                    // unmatched quote joins the rest into one token.
                    for (iCurrPos = 0; iCurrPos != iStringLen; ++iCurrPos)
                    {
                        char cCurrChar = paramStr[iCurrPos];
                        switch (cCurrChar)
                        {
                            case '\t':
                            case ' ':
                                {
                                    if (bWithinQuotes == false)
                                    {
                                        if (iCurrPos > iStartPos)  // skip the empty token between two spaces
                                            arrParams.Add(paramStr.Substring(iStartPos, iCurrPos - iStartPos));
                                        iStartPos = iCurrPos + 1; //start after this char                                      
                                    }
                                }
                                break;

                            case '\"':
                                {
                                    bWithinQuotes = !bWithinQuotes;
                                }
                                break;

                            default:
                                break;
                        }
                    }
                    if ((iCurrPos == iStringLen) && (iCurrPos > iStartPos)) //catch a possible last one
                    {
                        arrParams.Add(paramStr.Substring(iStartPos, iCurrPos - iStartPos));
                    }


                    Arguments CommandLineWithinCmd = new Arguments(arrParams.ToArray());

                    Request.RecordErrMsg("Helper.ProcessReq Start", String.Format("{0}, retKey:{1}",
                        arrCmdParts[0], makeRequest.returnCodeKey));

                    uint uMMFWriteRetVal = 0;

                    // we could do this dynamically with reflection, but this is more secure via code-gen for native compilation
                    switch (arrCmdParts[0])
                    {
                        // SETSSID and SETAPISSID leave the result at 0.
                        case "GET_SUPPORTED_POWERSHELL_VERS":
                            uMMFWriteRetVal = PowerShell.HandleGetSupportedPowershellVersions(CommandLineWithinCmd, bDebugging);
                            break;

                        case "PSHELL_MON":
                            uMMFWriteRetVal = PowerShell.HandlePowerShellScriptMonitor(CommandLineWithinCmd, bDebugging);
                            break;

                        case "PSHELL_ACT":
                            uMMFWriteRetVal = PowerShell.HandlePowerShellScriptAction(CommandLineWithinCmd, bDebugging);
                            break;

                        case "SETSSID":
                            SetSessionID(CommandLineWithinCmd["SESSID"]);
                            break;
                        
                        case "SETAPISSID":
                            SetAPISessionID(CommandLineWithinCmd["APISESSID"]);
                            break;

                        default:
                            Request.RecordErrMsg("PAHelper:ProcessReq",
                                String.Format("Unrecognized command: {0} from string {1}", arrCmdParts[0], command));
                            // Unknown names store 0xFFFFFFFC.
                            uMMFWriteRetVal = 0xFFFFFFFC; // E_UNEXPECTED
                            break;
                    }

                    lock (m_returnValues)
                    {
                        // Replacing the pending marker is what lets RETCODE report a finished
                        // result.
                        m_returnValues[makeRequest.returnCodeKey] = uMMFWriteRetVal;
                    }

                    stopwatch.Stop();

                    // get the process ending cpu time so we can measure our impact
                    double processLoad = 0;
                    if (currThread != null)
                    {
                        TimeSpan endTime = currThread.TotalProcessorTime;

                        // This is thread CPU time as a percentage of wall time. For example, 50 ms
                        // CPU over 200 ms gives 25.0. Zero elapsed milliseconds leaves 0.
                        if (stopwatch.ElapsedMilliseconds != 0)
                            processLoad = ((100 * (endTime - startTime).TotalMilliseconds) / stopwatch.ElapsedMilliseconds);
                    }


                    Request.RecordErrMsg("Helper.ProcessReq Finished", String.Format("{0}, retKey:{1}, retVal:{2}, time:{3}ms, cpu:{4}%",
                        arrCmdParts[0], makeRequest.returnCodeKey, uMMFWriteRetVal, stopwatch.ElapsedMilliseconds, processLoad.ToString("F1")));

                }
                catch (Exception ex)
                {
                    // set return code but do not worry at the moment, because there are no handlers to accept the message
                    Request.RecordException("Helper.ProcessReq", ex, String.Format("origCmd={0}", origCmd));
                    string excString = String.Format("req={0}\r\nmsg={1}\r\nstack={2}", origCmd, ex.Message, ex.StackTrace);
                    lock (m_returnValues)
                    {
                        // Without a stored value the key would stay pending, 0xFFFFFFFF, forever.
                        m_returnValues[makeRequest.returnCodeKey] = HELPER_E_EXCEPTION;

                        // make this less invasive... only return a fail in the case when we can absolutely not help it
                        if (!excString.Contains("!!0[]"))
                        {
                            m_returnValues[makeRequest.returnCodeKey] = HELPER_E_EXCEPTION;
                        }

                    }
                }
            }
            else
            {
                // Nothing is stored in this case, but the counter below is still lowered, matching
                // the increment made when the work was queued.
                Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");
            }

            Interlocked.Decrement(ref inProgressRequests);
        }

        /// <summary>
        /// Logs only a non-empty message and always clears it.
        /// </summary>
        private static void LogAndClear(string caller, ref string msg)
        {
            if (msg.Length != 0)
            {
                Request.RecordErrMsg(caller, msg);
            }

            msg = "";
        }


    }
}
