using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

namespace ReqRespDNClient
{
    using RID = UInt32;

    // This helper class mimics the the C++ static helper class of a similar name.
    //  It is used to setup a process for sending requests to a remote local host or
    //  remote central server.  It should only be included by code running in a process
    //  known to host the low priority helper.

    public class Request
    {
        // RID values -- make sure to keep in sync between .NET and real clients.

        private const RID RID_PING_HOST = 6;
        private const RID RID_CLIENT_LOGIN = 30;
        private const RID RID_SECURE_PING_HOST = 32;
        private const RID RID_DATA_EXCHANGE_PUT = 34;
        private const RID RID_DATA_EXCHANGE_GET = 35;
        private const RID RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const RID RID_GET_MONITOR_STATUS = 202;
        private const RID RID_SEND_DEVICE_PROPS = 232;
        private const RID RID_PS_GETSTATID = 248;
        private const RID RID_PS_RECORDSTAT = 249;
        private const RID RID_PS_GETSCRIPTDATA = 250;
        private const RID RID_PS_STORESCRIPTDATA = 251;
        private const RID RID_SEND_EMAIL = 252;
        private const RID RID_GET_CUSTOM_PROP = 278;
        private const RID RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const RID RID_SET_CUSTOM_PROP = 325;
        private const RID RID_TO_LOG = 350;
        private const RID RID_RUN_ACTION = 383;
        private const RID RID_SET_MONITOR_STATUS = 412;

        /// <summary>
        /// When this is empty, nothing is written directly, and queued lines wait in memory until
        /// it is set.
        /// </summary>
        public static string sLogFilePath = "";
        /// <summary>
        /// Size in bytes that triggers trimming of the log. It also sets how much is cut: a quarter
        /// of this value, taken from the start of the file.
        /// </summary>
        public static int sMaxLogFileSize = 20000000;
        public static string sHostServer = "127.0.0.1";
        /// <summary>
        /// 0 means not configured. Both send paths refuse to send when the port they end up with is
        /// 0.
        /// </summary>
        public static UInt16 sPort = 0;
        public static string sAlternateAPIHostServer = "";
        public static UInt16 sAlternateAPIHostPort = 0;

        private static bool bFirstException = true;
        private static CookieContainer globalCookieContainer = new CookieContainer();  // This cookie container can be used to share session cookies across multiple threads.

        private static object logWriteLockObj = new object();  // A lock on this object is taken when writing to log file.
        private static string sessionIDToLocalService = "";  // All calls to the local companion use this session
        private static string sessionIDToCentralServerForExternalAPIUsage = "";  // All calls requested by third party code use this session
        public bool bForceUTF8 = false;  // If true, server will force returnedData element to be UTF8 encoded
        private static bool bSecurityProtocolSet = false;  // Has it been set already?
        private static object globalsLockObj = new object();  // All accesses to the global static variables require lock on this object

        private static bool bShuttingDown = false;  // Set to true during shutdown sequence to allow shutdown logging that does not wait till buffer(s) full.
        private static bool bForceDirectLogging = true;  // By default, always log directly from RecordErrMsg calls.

        public Request()
        {
        }

        /// <summary>
        /// Only the AppDomain handler is attached here.
        /// </summary>
        public static void EnableExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        /// <summary>
        /// Logs only the first exception seen, then ends the process with code 4; the domain
        /// handler uses code 5, so the exit code tells them apart. The logging is wrapped so that a
        /// failure to log still reaches the exit.
        /// </summary>
        private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs t)
        {
            if (true == bFirstException)
            {
                bFirstException = false; // only record the first exception
                try
                {
                    string excpInfo = "";
                    if (t != null)
                    {
                        excpInfo = t.ToString();
                        excpInfo = excpInfo + "    ";
                        if (t.Exception != null)
                        {
                            excpInfo = excpInfo + t.Exception.ToString();
                        }
                        else
                        {
                            excpInfo = excpInfo + "Null exception";
                        }
                    }
                    else
                    {
                        excpInfo = "Null ThreadExceptionEventArgs";
                    }
                    RecordErrMsg("ThreadExceptionHandler", excpInfo);
                }
                catch (Exception Exc)
                {
                }
            }

            Environment.Exit(4);// Do it immediately
        }

        /// <summary>
        /// Same pattern as ThreadExceptionHandler. Every call exits, not just the first.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (true == bFirstException)
            {
                bFirstException = false; // only record the first exception
                try
                {
                    string excpInfo = "";
                    if (e != null)
                    {
                        excpInfo = e.ToString();
                        excpInfo = excpInfo + "    ";
                        if (e.ExceptionObject != null)
                        {
                            excpInfo = excpInfo + e.ExceptionObject.ToString();
                        }
                        else
                        {
                            excpInfo = excpInfo + "Null exception";
                        }
                    }
                    else
                    {
                        excpInfo = "Null UnhandledExceptionEventArgs";
                    }
                    RecordErrMsg("CurrentDomain_UnhandledException", excpInfo);
                }
                catch (Exception Exc)
                {
                }
            }

            Environment.Exit(5);  // Do it now
        }

        public static void SetSessionID(string sessID)
        {
            lock (globalsLockObj)
            {
                // The new value is sent only if the local HttpClient has not yet added an
                // APP_SESSIONID header.
                sessionIDToLocalService = sessID;
            }
        }

        public static void SetAPISessionID(string sessID)
        {
            lock (globalsLockObj)
            {
                sessionIDToCentralServerForExternalAPIUsage = sessID;
            }
        }

        private void SetSupportedSecurityProtocol()
        {
            if (true == bSecurityProtocolSet)
            {
                return;
            }

            bSecurityProtocolSet = true;
        }

        // HttpClient is intended to be instantiated once and re-used throughout the life of an application. Instantiating an HttpClient class for every request 
        // will exhaust the number of sockets available under heavy loads. This will result in SocketException errors.
        // From: https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclient?view=netframework-4.8
        private static HttpClient httpClientSingletonToLocalSvc = null;  // Only use this for HTTPRequests to local service
        private static HttpClient httpClientSingletonToCentralSvc = null;  // Only use this for HTTPRequests to central service
        private static bool bSetSessionIDInLocalClient = false;
        private static bool bSetSessionIDInCentralClient = false;
        private static readonly object _httpClientInitLock = new object();  // Allow only 1 thread to go through init at a time

        /// <summary>
        /// Sends synchronously on one of two process-wide HttpClient instances: one for the local
        /// service, and one for the central server when bCallingExternalAPI is set. The lock covers
        /// only lazy creation and the one-time session header. Send runs outside it, so requests on
        /// different threads can overlap.
        /// </summary>
        private HttpResponseMessage SendHTTPRequest(HttpRequestMessage httpReq, string caller, bool bCallingExternalAPI)
        {
            // Though HttpClient is thread safe, initialization can occur on multiple threads and we only want 1 instance of HttpClient object.
            lock (_httpClientInitLock)
            {
                // Set up our singleton HTTPClient object if it hasn't already been done.

                if (true == bCallingExternalAPI)
                {
                    // Calls to the external API's are going to the central server, but to an ip/port that's set by the sAlternateAPIHostServer.
                    if (null == httpClientSingletonToCentralSvc)  // Initialize the singleton if not done already
                    {
                        // Note that we cannot set headers into the HttpClient object after we send the first request, thus why all of this "all at once" init.

                        //   ServerCertificateValidationCallback has been replaced by ServerCertificateCustomValidationCallback for Core
                        httpClientSingletonToCentralSvc = new HttpClient(new HttpClientHandler() { ServerCertificateCustomValidationCallback = ValidateServerCertificate2, AllowAutoRedirect = true });

                        // A few usage recommendations:  header check from https://docs.microsoft.com/en-us/dotnet/api/system.net.httpresponsemessage?view=netframework-4.8
                        // Set the UserAgent Http Header some sites require it like www.bndes.gov.br
                        string procName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                        string userAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN-{0})", procName);  // Mimic IE9 per bug 18800
                        httpClientSingletonToCentralSvc.DefaultRequestHeaders.Add("User-Agent", userAgent);

                        // Add headers to indicate no caching OK, as per https://webmasters.stackexchange.com/questions/8968/are-these-http-response-headers-necessary-and-mutually-exclusive
                        // Cache-Control: no-cache, no-store
                        httpClientSingletonToCentralSvc.DefaultRequestHeaders.Add("Cache-Control", "no-cache, no-store");

                        httpClientSingletonToCentralSvc.Timeout = new TimeSpan(0, 0, 30);  // Typical authentications take about 15 seconds, so give more than enough time.
                    }

                    // The APP_SESSIONID header is added at most once per client. Until a non-empty
                    // ID exists, requests go out without it and each one logs a reminder. Once it
                    // is added, a later SetAPISessionID does not change what this client sends.
                    if (false == bSetSessionIDInCentralClient && null != sessionIDToCentralServerForExternalAPIUsage && sessionIDToCentralServerForExternalAPIUsage.Length > 0)
                    {
                        httpClientSingletonToCentralSvc.DefaultRequestHeaders.Add("APP_SESSIONID", sessionIDToCentralServerForExternalAPIUsage);
                        bSetSessionIDInCentralClient = true;
                        RecordErrMsg("SendHTTPRequest", "Setting ApSI");
                    }
                }
                else
                {
                    if (null == httpClientSingletonToLocalSvc)  // Initialize the singleton if not done already
                    {
                        // Note that we cannot set headers into the HttpClient object after we send the first request, thus why all of this "all at once" init.

                        httpClientSingletonToLocalSvc = new HttpClient(new HttpClientHandler() { ServerCertificateCustomValidationCallback = ValidateServerCertificate2, AllowAutoRedirect = true });

                        // A few usage recommendations:  header check from https://docs.microsoft.com/en-us/dotnet/api/system.net.httpresponsemessage?view=netframework-4.8
                        // Set the UserAgent Http Header some sites require it like www.bndes.gov.br
                        string procName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                        string userAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN-{0})", procName);  // Mimic IE9 per bug 18800
                        httpClientSingletonToLocalSvc.DefaultRequestHeaders.Add("User-Agent", userAgent);

                        // Add headers to indicate no caching OK, as per https://webmasters.stackexchange.com/questions/8968/are-these-http-response-headers-necessary-and-mutually-exclusive
                        // Cache-Control: no-cache, no-store
                        httpClientSingletonToLocalSvc.DefaultRequestHeaders.Add("Cache-Control", "no-cache, no-store");

                        httpClientSingletonToLocalSvc.Timeout = new TimeSpan(0, 0, 30);  // Typical authentications take about 15 seconds, so give more than enough time.
                    }

                    // Same one-time rule for the local client: once the header is in place, a new
                    // value from SetSessionID or from a later login reply is not sent.
                    if (false == bSetSessionIDInLocalClient && null != sessionIDToLocalService && sessionIDToLocalService.Length > 0)
                    {
                        httpClientSingletonToLocalSvc.DefaultRequestHeaders.Add("APP_SESSIONID", sessionIDToLocalService);
                        bSetSessionIDInLocalClient = true;
                        RecordErrMsg("SendHTTPRequest", "Setting ASI");
                    }
                }
            }

            if (true == bCallingExternalAPI)
            {
                if (false == bSetSessionIDInCentralClient)
                {
                    RecordErrMsg("SendHTTPRequest", "Have not yet set ApSI");
                }
                return httpClientSingletonToCentralSvc.Send(httpReq);
            }
            else
            {
                if (false == bSetSessionIDInLocalClient)
                {
                    RecordErrMsg("SendHTTPRequest", "Have not yet set ASI");
                }
                return httpClientSingletonToLocalSvc.Send(httpReq);
            }
        }

        // Return value is true if the call was successful.

        public bool SendExternalAPIRequest(string apiFunction, string parameters, ref string returnedData, bool bRetryOnError, string caller)
        {
            // The central API host and port fall back to sHostServer and sPort separately. An
            // empty or null alternate host uses the main host, and an alternate port of 0 uses the
            // main port, so either alternate can be combined with the other main value.
            SetSupportedSecurityProtocol();
   

            string externalAPIHost = sAlternateAPIHostServer;
            if (null == externalAPIHost)
            {
                externalAPIHost = sHostServer;
            }
            if (0 == externalAPIHost.Length)
            {
                externalAPIHost = sHostServer;
            }
            UInt16 externalAPIPort = sAlternateAPIHostPort;
            if (0 == externalAPIPort)
            {
                externalAPIPort = sPort;
            }

            // After the fallback, the host must still be at least 2 characters and the port must
            // be nonzero.
            if (null == externalAPIHost || externalAPIHost.Length < 2)
            {
                RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Host not set");
                return false;
            }

            if (0 == externalAPIPort || externalAPIPort > 65535)
            {
                RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Port not set");
                return false;
            }

            if (null == parameters)
            {
                parameters = "";
            }

            // There are up to two attempts when bRetryOnError is set. A non-success HTTP status
            // triggers the second attempt, just as an exception does.
            bool bSuccess = false;
            int tryNum = 0;
            do
            {
                if (tryNum > 0)
                {
                    RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Retrying previous failed call");
                }
                try
                {
                    // Builds "{host}:{port}?API={apiFunction}" and then appends the parameters. A
                    // leading '&' in parameters is not doubled, so "a=1" and "&a=1" both give
                    // "...?API=fn&a=1". Nothing is URL-encoded here, so callers pass encoded
                    // values. The host string is used as is, so any scheme must be part of it.
                    string urlStr = string.Format("{0}:{1}?API={2}", externalAPIHost, externalAPIPort, apiFunction);
                    if (parameters.Length > 0)
                    {
                        if ('&' != parameters[0])
                        {
                            urlStr += "&";
                        }
                        urlStr += parameters;
                    }
                    Uri url = new Uri(string.Format("{0}:{1}", externalAPIHost, externalAPIPort));

                    HttpRequestMessage httpReq = new HttpRequestMessage(HttpMethod.Get, urlStr);
                    HttpResponseMessage resp = SendHTTPRequest(httpReq, caller, true);

                    // The body is read and stored even for a non-success status, so returnedData
                    // can hold an error body when this returns false.
                    returnedData = resp.Content.ReadAsStringAsync().Result;

                    bSuccess = resp.IsSuccessStatusCode;
                }
                catch (Exception Excpt)
                {
                    StringBuilder excpInfo = new StringBuilder();
                    excpInfo.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}", Excpt.Message, Excpt.Source, Excpt.StackTrace, externalAPIHost, externalAPIPort);
                    RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), excpInfo.ToString());
                }

                if (false == bRetryOnError)
                {
                    break;
                }
                tryNum++;

            } while (tryNum < 2 && false == bSuccess);

            return bSuccess;
        }

        /// <summary>
        /// Fire and forget: the send runs on a new foreground thread, so a pending send keeps the
        /// process alive. Its result and return code are discarded, and failures show up only in
        /// the log.
        /// </summary>
        public void QuickSendRequest(RID requestID, string xmlPayload, bool bRetryOnError, string caller)
        {
            SetSupportedSecurityProtocol();

            SendParams sp = new SendParams();
            sp.pThis = this;
            sp.requestID = requestID;
            sp.xmlPayload = xmlPayload;
            sp.bRetryOnError = bRetryOnError;
            sp.caller = caller;

            ThreadStart startThreadStart = new ThreadStart(sp.DoSend);
            Thread newThread = new Thread(startThreadStart);
            newThread.Start();
        }

        // These error codes must be the same in the original C++ code
        public enum rrCode : UInt32
        {
            S_SUCCESS = 0,
            E_UNKNOWN = 0xffffffff,
            /// <summary>
            /// Codes from here increase by one, so E_LONG_RUNNING_TXN is 0x8000000E. Inserting or
            /// reordering members shifts every later value on the wire.
            /// </summary>
            E_BAD_REQUEST = 0x80000001,
            E_UNKNOWN_REQUESTID,
            E_BAD_OR_MISSING_PARAMS,
            E_UNINITIALIZED,
            E_CANT_CONTACT_HOST,
            E_MALFORMED_DATA,
            E_REQUEST_FAILED,
            E_SERVER_EXCEPTION,
            E_TIMEOUT,
            E_TEXT_CONVERSION_ERROR,
            E_BAD_SECURITY,
            E_COMPRESSION_FAILURE,
            E_NO_SESSION,
            E_LONG_RUNNING_TXN,  // Don't consider this an error that is passed back, but means we must issue GET_LONG_RUNNING_TXN_RESULT
            E_CANT_CONVERT_TO_UNICODE,
            E_INVALID_SESSIONID,
            E_SATELLITE_NOT_CONNECTED,
            E_DISCONNECTED_FROM_THREAD,
            E_SATELLITES_NOT_SUPPORTED,
            E_REQRESP_FORM_HEADER,
            E_WRONG_APP,
            E_BAD_REQ_DATA,
            E_SLAVE_NOT_MONITORING
        };

        /// <summary>
        /// Carries the QuickSendRequest arguments onto the worker thread. pThis is replaced by the
        /// calling instance, so that instance's bForceUTF8 setting applies.
        /// </summary>
        private class SendParams
        {
            public RID requestID;
            public bool bRetryOnError;
            public Request pThis = new Request();
            public string xmlPayload = "";
            public string caller = "";

            public void DoSend()
            {
                string returnedData = "";
                rrCode retCode = rrCode.E_UNKNOWN;
                pThis.SendRequest(requestID, xmlPayload, ref returnedData, ref retCode, bRetryOnError, caller);
            }
        }

        public bool SendRequest(RID requestID, string xmlPayload, ref string returnedData, ref rrCode retCode, bool bRetryOnError, string caller)
        {
            SetSupportedSecurityProtocol();

            // A call that never parses an RC: line leaves retCode at E_UNKNOWN.
            retCode = rrCode.E_UNKNOWN;

            // The host must be at least 2 characters. It is placed in front of ":port" as is, so
            // any scheme has to be part of sHostServer.
            if (null == sHostServer || sHostServer.Length < 2)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Host not set");
                retCode = rrCode.E_BAD_REQ_DATA;
                return false;
            }

            if (0 == sPort || sPort > 65535)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Port not set");
                retCode = rrCode.E_BAD_REQ_DATA;
                return false;
            }

            if (null == xmlPayload)
            {
                xmlPayload = "";
            }
            // RID 0 is rejected. Request IDs are the nonzero RID_ values, which must match the
            // peer.
            if (0 == requestID)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "RID not set");
                retCode = rrCode.E_BAD_REQ_DATA;
                return false;
            }

            byte[] bytesToWrite;
            // The body is UTF-8 when bForceUTF8 is set, and otherwise UTF-16 little-endian without
            // a byte order mark. For example, "<A/>" becomes 4 bytes or 8 bytes.
            if (bForceUTF8)
            {
                bytesToWrite = new UTF8Encoding().GetBytes(xmlPayload);
            }
            else
            {
                bytesToWrite = new UnicodeEncoding().GetBytes(xmlPayload);
            }

            // There are at most two attempts, and the second happens only when bRetryOnError is
            // set. A reply with a parseable RC: line returns from inside the loop. Only
            // exceptions, a missing RC: line, or a status that fails to parse lead to a second
            // attempt.
            int tryNum = 0;
            do
            {
                if (tryNum > 0)
                {
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Retrying previous failed call");
                }
                try
                {
                    // We're sending an HTTP request to the hostServer/port as configured before calling this method.  All HTTP request/payloads use this form.
                    string urlStr = string.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);
                    Uri url = new Uri(urlStr);
                    string webContent = "";

                    // This is a blocking call that will wait until result is available
                    HttpMethod method = HttpMethod.Get;
                    // An empty payload is sent as a GET with no body. Anything else is sent as a
                    // POST carrying the encoded bytes.
                    if (0 != bytesToWrite.Length)
                    {
                        method = HttpMethod.Post;
                    }

                    HttpRequestMessage httpReq = new HttpRequestMessage(method, urlStr);
                    if (bytesToWrite.Length > 0)
                    {
                        ByteArrayContent content = new ByteArrayContent(bytesToWrite);
                        httpReq.Content = content;
                    }
                    HttpResponseMessage resp = SendHTTPRequest(httpReq, caller, false);
                    webContent = resp.Content.ReadAsStringAsync().Result;

                    if (webContent.IndexOf("RC:") == 0)
                    {
                        // The status text runs from just after "RC:" up to the first "\n". For
                        // "RC:0\n<X/>", rcVal is "0" and returnedData is "<X/>". If a body has
                        // "RC:" but no newline, Substring throws here, outside the inner try. The
                        // outer catch then logs it and it counts as a failed try.
                        int firstCrLfPos = webContent.IndexOf("\n");
                        string rcVal = webContent.Substring(3, firstCrLfPos - 3);
                        try
                        {
                            // Prefixing "0" turns an empty status into 0 (S_SUCCESS) and leaves
                            // digits unchanged. The value is read as decimal, so "RC:2147483649"
                            // gives 0x80000001, which is E_BAD_REQUEST.
                            retCode = (rrCode)Convert.ToUInt32("0" + rcVal);
                            returnedData = webContent.Substring(firstCrLfPos + 1, webContent.Length - (firstCrLfPos + 1));
                            if (retCode == rrCode.E_LONG_RUNNING_TXN)
                            {
                                // A GET_LONG_RUNNING_TXN_RESULT reply that is itself still pending
                                // returns true with retCode left at E_LONG_RUNNING_TXN. The
                                // polling loop in the calling SendRequest sees that code and asks
                                // again, so the recursion stays one level deep.
                                if (RID_GET_LONG_RUNNING_TXN_RESULT == requestID)  // Should not be using big timeout values on sync requests -- avoid potential infinite loop
                                {
                                    return true;
                                }

                                // This is a special case as we must deliver the returned value as an async call to the GET_LONG_RUNNING_TXN_RESULT request
                                // We're going to do a sync call so the caller won't have to worry about this.

                                do
                                {
                                    int asyncIDTagBegin = returnedData.IndexOf("<ASYNCREQID>");
                                    int asyncIDTagEnd = returnedData.IndexOf("</ASYNCREQID>");
                                    if (-1 == asyncIDTagBegin || -1 == asyncIDTagEnd)
                                    {
                                        RecordErrMsg(String.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), String.Format("Got E_LONG_RUNNING_TXN but missing ASYNCREQID"));
                                        break;
                                    }
                                    else
                                    {
                                        // 12 is the length of "<ASYNCREQID>", so the ID starts
                                        // right after the opening tag.
                                        asyncIDTagBegin = asyncIDTagBegin + 12;
                                        string previousAsyncReqID = returnedData.Substring(asyncIDTagBegin, asyncIDTagEnd - asyncIDTagBegin);
                                        SendRequest(RID_GET_LONG_RUNNING_TXN_RESULT, "<ASYNCREQID>" + previousAsyncReqID + "</ASYNCREQID>", ref returnedData, ref retCode, true, caller);
                                    }
                                } while (rrCode.E_LONG_RUNNING_TXN == retCode);
                            }

                            // Every error code has the top bit set, including E_UNKNOWN and
                            // E_LONG_RUNNING_TXN. So a long-running reply whose ASYNCREQID could
                            // not be found also ends up here and returns false. Any nonzero code
                            // below 0x80000000 still returns true.
                            if ((uint)retCode >= 0x80000000)
                            {
                                // The login payload is kept out of the log.
                                string loggedPayload = (RID_CLIENT_LOGIN == requestID) ? "(hidden)" : xmlPayload;
                                RecordErrMsg(String.Format("#### SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), String.Format("HTTPRequest failed with code {2}.  Payload=[{0}].  RetData=[{1}].  Host={3}:{4}", loggedPayload, returnedData, retCode, sHostServer, sPort.ToString()));
                                return false;
                            }

                            // If this was a client login request, then start saving the returned session ID and using it for subsequent requests.

                            if (rrCode.S_SUCCESS == retCode)
                            {
                                if (RID_CLIENT_LOGIN == requestID)
                                {
                                    int sessTagBegin = returnedData.IndexOf("<SID>");
                                    int sessTagEnd = returnedData.IndexOf("</SID>");
                                    if (-1 != sessTagBegin && -1 != sessTagEnd)
                                    {
                                        // 5 is the length of "<SID>". The session ID is captured
                                        // only from a successful login reply. If the local
                                        // HttpClient already carries an APP_SESSIONID header, the
                                        // new ID is not sent.
                                        sessTagBegin = sessTagBegin + 5;
                                        sessionIDToLocalService = returnedData.Substring(sessTagBegin, sessTagEnd - sessTagBegin);
                                    }
                                }
                            }
                            return true;
                        }
                        catch (Exception Excpt2)
                        {
                            RecordErrMsg(String.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), String.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}", Excpt2.Message, Excpt2.Source, Excpt2.StackTrace, rcVal, webContent));
                        }
                    }
                    else
                    {
                        RecordErrMsg(String.Format("SendRequest[{0}:{1}] - data = {2}", caller, requestID, webContent), "unrecognized response -- no RC:");
                        returnedData = "Error - Unrecognized Response";
                    }
                }
                catch (Exception Excpt)
                {
                    StringBuilder excpInfo = new StringBuilder();
                    excpInfo.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}", Excpt.Message, Excpt.Source, Excpt.StackTrace, sHostServer, sPort.ToString());
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}, Srv={2}:{3}]", caller, requestID, sHostServer, sPort), excpInfo.ToString());
                }

                if (false == bRetryOnError)
                {
                    break;
                }
                tryNum++;

            } while (tryNum < 2);

            return false;
        }

        // First test for 2 colons, which would mean the string represents an IPv6 address.
        // Then test for all characters count and '.' chars being digits.
        public static bool IsIPv4Orv6Address(string hostNameOrIPAddress)
        {
            hostNameOrIPAddress = hostNameOrIPAddress.Trim();

            int firstColonIndex = hostNameOrIPAddress.IndexOf(':');
            if (false == firstColonIndex.Equals(-1))
            {
                int secondColonIndex = hostNameOrIPAddress.IndexOf(':', firstColonIndex + 1);
                if (false == secondColonIndex.Equals(-1))
                {
                    return true;  // 2 colons means this is an IPv6 address
                }
            }

            string decimalDigits = "0123456789";
            int numDotChars = 0;
            int index = 0;
            for (index = 0; index < hostNameOrIPAddress.Length; index++)
            {
                if ((-1).Equals(decimalDigits.IndexOf(hostNameOrIPAddress[index])))  // if not a digit, look for '.' characters
                {
                    if ('.' == hostNameOrIPAddress[index])
                    {
                        numDotChars++;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            if (false == numDotChars.Equals(3))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check, with the RemoteCertificateValidationCallback signature.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A name mismatch or an untrusted chain (as a MITM proxy such as AMS Fiddler presents) is an error like any other

            if (SslPolicyErrors.None == sslPolicyErrors)
            {
                // No errors.
                return true;
            }

            RecordErrMsg("Certificate error", String.Format("{0}", sslPolicyErrors));
            return false;  // Don't accept this certificate as valid
        }

        /// <summary>
        /// Used by both HttpClient handlers. Any nonzero SslPolicyErrors fails the TLS handshake
        /// for that request, and the flags are logged.
        /// </summary>
        private static bool ValidateServerCertificate2(HttpRequestMessage requestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslErrors)
        {
            // A name mismatch or an untrusted chain (as a MITM proxy such as AMS Fiddler presents) is an error like any other

            if (SslPolicyErrors.None == sslErrors)
            {
                 // No errors.
                return true;
            }

            RecordErrMsg("Certificate error", String.Format("{0}", sslErrors));
            return false;  // Don't accept this certificate as valid
        }

        // It's typically not a good idea to use direct log on tasks that run frequently, but since Low Priority tasks only run what's specified
        //  in the customer configuration file, this is ok.

        public static void RecordErrMsgDirect(string caller, string msg)
        {
            // Writes one line synchronously, serialised across processes by the named mutex from
            // GetLogFileMutexName. If the mutex cannot be created, the line is appended without
            // it. All failures are swallowed, so logging never throws into the caller.
            if ("" == sLogFilePath)
            {
                return;
            }
            try
            {
                string fileMutexName = GetLogFileMutexName();
                Mutex m;
                try
                {
                    m = new Mutex(false, fileMutexName);
                }
                catch (Exception err)
                {
                    m = null;
                }

                // Format: MM-DD-YYYY, HH:MM:SS.mmm, TID:#####, PID:#####, <procname>, <caller>: <msg>

                string procName = "unknown ProcName";
                int procID = -1;

                System.Diagnostics.Process proc = Process.GetCurrentProcess();
                if (null != proc)
                {
                    if (null != proc.MainModule)
                    {
                        // The process name is the last segment after '\\'. If MainModule is null,
                        // both defaults stay, and a procID of -1 prints as "-00001" with D5.
                        string fullPath = proc.MainModule.FileName;  // Sometime throws exception -- so safeguard (Bugzilla #27)
                        string[] pathParts = fullPath.Split('\\');
                        procName = pathParts[pathParts.Length - 1];
                        procID = proc.Id;
                    }
                }

                int threadID = Thread.CurrentThread.ManagedThreadId;
                DateTime currTime = DateTime.Now;

                string s = String.Format("{0}-{1}-{2}, {3}:{4}:{5}.{6}, TID:{7}, PID:{8}, {9}, {10}: {11}",
                                         currTime.Month.ToString("D2"), currTime.Day.ToString("D2"), currTime.Year.ToString("D4"), currTime.Hour.ToString("D2"),
                                         currTime.Minute.ToString("D2"), currTime.Second.ToString("D2"), currTime.Millisecond.ToString("D3"), threadID.ToString("D5"),
                                         procID.ToString("D5"), procName, caller, msg);
                if (null != m)
                {
                    // The line is formatted before the mutex is taken, so the lock is held only
                    // for the append.
                    m.WaitOne();  // Block until we can successfully write to log -- important for multi process/thread access to same file
                }
                try
                {
                    using (StreamWriter sw = File.AppendText(sLogFilePath))
                    {
                        sw.WriteLine(s);
                        sw.Flush();
                    }
                }
                finally
                {
                    if (null != m)
                    {
                        m.ReleaseMutex();  // Next thread or process can write now
                        m.Dispose();
                    }
                }
            }
            catch (Exception err)
            {
            }
        }

        // Because of the "Force direct logging" optimization, we don't want to exit a process without having a chance to log any strings that
        //  it was trying to log.  It is up to the process owner to call ShutdownNotification before exiting.
        public static void ShutdownNotification()
        {
            // Switching to direct mode sends new lines straight to the file. The 4-second sleep
            // gives the writer thread time to flush the queue and stop, and it blocks the caller
            // for the full 4 seconds.
            bShuttingDown = true;
            bForceDirectLogging = true;
            System.Threading.Thread.Sleep(4000);
        }

        public static void ForceDirectLogging()
        {
            bForceDirectLogging = true;
        }

        /// <summary>
        /// From here on, RecordErrMsg calls go through the queue and the background writer instead
        /// of opening the file each time.
        /// </summary>
        public static void DoQueuedLogging()
        {
            bForceDirectLogging = false;
        }

        public static void RecordException(string caller, System.Exception ex, string extra = null)
        {
            string msg = Utils.GetExceptionInfo(ex, extra);
            RecordErrMsg(caller, msg);
        }

        // This version can be used when there is no exception, and just the caller and message are logged

        public static void RecordErrMsg(string caller, string msg)
        {
            // Lines are written directly only when direct mode is on and a path is known.
            // Otherwise they are queued, even in direct mode with no path, and the writer thread
            // holds them until sLogFilePath is set.
            if (true == bForceDirectLogging && "" != sLogFilePath)
            {
                RecordErrMsgDirect(caller, msg);
                return;
            }

            System.Diagnostics.Process proc = Process.GetCurrentProcess();
            string procName = proc.ProcessName;  // break it into parts to make sure not null

            // This implementation uses a multi-process / multi-thread, async buffered log mechanism.  LogFilePath controls where this log mechanism will write to.

            // Format: MM-DD-YYYY, HH:MM:SS.mmm, TID:#####, PID:#####, <procname>, <caller>: <msg>

            int threadID = Thread.CurrentThread.ManagedThreadId;
            DateTime currTime = DateTime.Now;

            string s = String.Format("{0}-{1}-{2}, {3}:{4}:{5}.{6}, TID:{7}, PID:{8}, {9}, {10}: {11}",
                                     currTime.Month.ToString("D2"), currTime.Day.ToString("D2"), currTime.Year.ToString("D4"), currTime.Hour.ToString("D2"),
                                     currTime.Minute.ToString("D2"), currTime.Second.ToString("D2"), currTime.Millisecond.ToString("D3"), threadID.ToString("D5"),
                                     proc.Id.ToString("D5"), procName, caller, msg);

            lock (sToLog)
            {
                // At most 1000 lines wait in the queue. Further lines are dropped without notice
                // until the writer drains it.
                if (sToLog.Count < 1000)
                {
                    sToLog.Add(s);
                    // The writer thread starts on the first queued line and, because the flag is
                    // checked under the sToLog lock, only once per process.
                    if (!sbStartedLogThread)
                    {
                        sbStartedLogThread = true;
                        ThreadStart startThreadStart = new ThreadStart(WriteToLogFileProc);
                        Thread newThread = new Thread(startThreadStart);
                        newThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Every process started from the same base directory gets the same mutex, and so shares
        /// one log lock. Backslashes are replaced because only the namespace prefix may contain
        /// one. "Global\" makes the name visible across sessions. For example, "C:\App\" becomes
        /// "Global\C=_App_".
        /// </summary>
        private static string GetLogFileMutexName()
        {
            string currDirectory = AppContext.BaseDirectory;  // application base directory

            currDirectory = currDirectory.Replace('\\', '_');  // Convert all backslashes into underscores
            currDirectory = currDirectory.Replace(':', '=');  // Convert colon into = sign -- colons are not allowed in mutex names
            return string.Format("Global\\{0}", currDirectory);
        }

        // This is the logging implementation.  To prevent the caller from experiencing any delay, the RecordErrMsg method simply
        //  puts the data into a list and returns.  The following thread proc is started lazily to monitor the queue and send
        //  messages to the log file.  It keeps running until a shutdown notification has been received and the queue is drained.

        private static List<string> sToLog = new List<string>();
        private static bool sbStartedLogThread = false;

        /// <summary>
        /// The single writer for queued lines. It drains the queue under the sToLog lock and writes
        /// to the file outside it. Callers of RecordErrMsg wait only for the list copy, never for
        /// file I/O.
        /// </summary>
        private static void WriteToLogFileProc()
        {
            string MutexName = GetLogFileMutexName();

            Mutex m = null;
            try
            {
                m = new Mutex(false, MutexName);
            }
            catch (Exception err)
            {
                m = null;
            }

            // Queued lines build up in memory, up to the 1000 cap, while no path is set.
            while (null == sLogFilePath || 0 == sLogFilePath.Length)
            {
                Thread.Sleep(2000); // Don't start trying to log until we know where we should log to.  Wait for sLogFilePath to be set.
            }

            List<string> wrkLog = new List<string>();
            // Starting one minute in the past means no size check happens until about 4 minutes
            // after the writer starts.
            DateTime lastFileSizeCheck = DateTime.Now - new TimeSpan(0, 1, 0);
            int noLogDataToWriteTimes = 0;
            while (true)
            {
                // While shutting down, the counter rises on every pass whether or not lines were
                // written. The thread therefore breaks at the start of the third pass, and only
                // two passes after shutdown begins can flush lines.
                if (true == bShuttingDown)
                {
                    noLogDataToWriteTimes++;
                }
                if (noLogDataToWriteTimes > 2)
                {
                    break;  // We've written all log data, and have been shutting down for at least 200ms
                }

                // Gather the log elements into a working log
                lock (sToLog)
                {
                    if (sToLog.Count > 0)
                    {
                        wrkLog.AddRange(sToLog);
                        sToLog.RemoveRange(0, sToLog.Count);
                    }
                }

                if (wrkLog.Count > 0)
                {
                    if ((DateTime.Now - lastFileSizeCheck).TotalMinutes > 5 && false == bShuttingDown)
                    {
                        lastFileSizeCheck = DateTime.Now;
                        try  // This might be redundant, but don't want worker to die, so make sure this doesn't throw.
                        {
                            // Surrounding double quotes are stripped, and the cleaned path is
                            // stored back into sLogFilePath for all later writers.
                            sLogFilePath = sLogFilePath.Trim(new char[] { '"' });
                            FileInfo fi = new FileInfo(sLogFilePath);
                            if (fi.Length > sMaxLogFileSize)
                            {
                                // The cross-process mutex is held from the copy through the
                                // rename, so no other writer appends to a file that is about to be
                                // deleted.
                                if (null != m)
                                {
                                    m.WaitOne();  // Block until we are guaranteed to have exclusive access to this file -- important for multiple thread/process concurrent log access
                                }
                                // When the file get's big, we copy the last 3/4 of it down to the end of a temporary file, flush it and
                                //  then delete the original and overwrite it with the updated temp file.  (We have to delete the original
                                //  as OpenText refuses to overwrite existing file, after copying much of anyway, it's probably just
                                //  as good to have it work on a fresh file.)
                                try
                                {
                                    // The skip is sMaxLogFileSize / 4 bytes from the start of the
                                    // file, not a quarter of the file's actual size. With the
                                    // default limit of 20,000,000, 5,000,000 bytes are dropped, so
                                    // a 21,000,000-byte file keeps 16,000,000. The cut can land in
                                    // the middle of a line. FileMode.Create truncates any .tmp
                                    // left over from an earlier attempt.
                                    using (FileStream fs = File.Open(sLogFilePath + ".tmp", FileMode.Create))
                                    {
                                        using (FileStream fs2 = File.Open(sLogFilePath, FileMode.Open))
                                        {
                                            // the next line skips the first 1/4 of the original
                                            fs2.Position = (sMaxLogFileSize / 4);
                                            const int TEMP_BUF_SIZE = 1000000;
                                            byte[] temp_buf = new byte[TEMP_BUF_SIZE];
                                            while (true)
                                            {
                                                int bytesRead = fs2.Read(temp_buf, 0, TEMP_BUF_SIZE);
                                                if (0 == bytesRead)
                                                {
                                                    break;
                                                }
                                                fs.Write(temp_buf, 0, bytesRead);  // Creates temp file containing tail of original
                                            }
                                        }
                                    }
                                    fi.Delete();  // only once the tail is safe in the temp file
                                }
                                catch (Exception err)
                                {
                                }

                                // If the delete above failed, the move fails too because the
                                // target still exists. The old log is then kept, with the .tmp
                                // beside it.
                                try
                                {
                                    FileInfo fi2 = new FileInfo(sLogFilePath + ".tmp");
                                    fi2.MoveTo(sLogFilePath);  // temp file now becomes new log file
                                }
                                catch (Exception err)
                                {
                                }
                                if (null != m)
                                {
                                    m.ReleaseMutex();  // Go ahead and let other threads/procs write log entries
                                }
                            }
                        }
                        catch (Exception err)
                        {
                        }
                    }

                    if (null != m)
                    {
                        m.WaitOne();  // Block until we are guaranteed to have exclusive access to this file
                    }

                    try  // This could fail if we don't have write access, but don't want to kill process, so shouldn't throw an exception
                    {
                        using (StreamWriter sw = File.AppendText(sLogFilePath))
                        {
                            foreach (string str in wrkLog)
                            {
                                sw.WriteLine(str);
                            }
                            sw.Flush();
                        }
                    }
                    catch (Exception err)
                    {
                        string errMsg = err.Message;
                    }

                    if (null != m)
                    {
                        m.ReleaseMutex();  // Go ahead and let other threads/procs write log entries
                    }
                    // The batch is cleared even when the append failed, so lines that could not be
                    // written are not tried again.
                    wrkLog.RemoveRange(0, wrkLog.Count);
                }
                else
                {
                    Thread.Sleep(bShuttingDown ? 100 : 2000);  // When shutting down, force continuous log writes, otherwise, save CPU by throttling.
                }
            }
        }

        /// <summary>
        /// Returns each folder name under Program Files\dotnet\shared\Microsoft.WindowsDesktop.App
        /// as is, and an empty list if the folder is missing. SpecialFolder.ProgramFiles resolves
        /// to the x86 folder in a 32-bit process.
        /// </summary>
        public static List<string> GetDotNetStandardVers()
        {
            List<string> retVal = new List<string>();
            try
            {
                string pfPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                string[] dirs = Directory.GetDirectories(string.Format("{0}\\dotnet\\shared\\Microsoft.WindowsDesktop.App", pfPath));
                foreach (string dir in dirs)
                {
                    int index = dir.LastIndexOf('\\');
                    string ver = dir.Substring(index + 1);
                    retVal.Add(ver);
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        // .NET 4.5 through 4.8.1 use a different registry structure.  This method returns values for both type of structures.
        // Return format will match value from registry and is thus different depending on specific .NET versions involved.

        public static List<string> GetInstalledDotNetVersions()
        {
            // The result lists desktop runtime folder names first, then the 4.5+ entry, then older
            // framework entries. Formats differ by source, and duplicates are not removed.
            List<string> retVal = GetDotNetStandardVers();

            foreach (var item in Get45PlusFromRegistry())
            {
                retVal.Add(item);
            }

            List<string> framework1ToV45Versions = Get1To45VersionFromRegistry();
            foreach (var dotNetVer in framework1ToV45Versions)
            {
                retVal.Add(dotNetVer);
            }
            return retVal;
        }

        // This is an inner function used by Get1To45VersionFromRegistry
        private static void AddVersionToList(ref List<string> retVal, string version, string spLevel = "")
        {
            // Null or blank versions are dropped. A non-empty spLevel is appended, so "4.8" with
            // "1" gives "4.8 Service Pack 1".
            if (null == version)
            {
                return;
            }
            version = version.Trim();
            if (String.IsNullOrEmpty(version))
            {
                return;
            }
            string spDesc = "";
            if (!String.IsNullOrEmpty(spLevel))
            {
                spDesc = " Service Pack " + spLevel;
            }
            retVal.Add(String.Format("{0}{1}", version, spDesc));
        }

        // Get 'Enabled' from HKLM\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\<protocol>\Client
        public static List<string> GetSChannelSupportedProtocols()
        {
            // A protocol is listed only when its Client subkey has a nonzero Enabled value.
            // Prefixing "0" makes an empty value read as disabled. A value that fails to parse
            // skips that one protocol and leaves the rest unaffected.
            List<string> retVal = new List<string>();
            var subKey = "SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols";

            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, false);
            if (null != key)
            {
                using (key)
                {
                    String[] names = key.GetSubKeyNames();
                    foreach (string name in names)
                    {
                        try
                        {
                            using var specificProtocolKey = key.OpenSubKey(name, false);
                            if (null != specificProtocolKey)
                            {
                                using var savedClientKeyToOpen = specificProtocolKey.OpenSubKey("Client", false);
                                if (null != savedClientKeyToOpen)
                                {
                                    var val = savedClientKeyToOpen.GetValue("Enabled");
                                    if (null != val)
                                    {
                                        if (0 != Convert.ToInt32("0" + val.ToString()))
                                        {
                                            retVal.Add(name);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads pre-4.5 entries under NDP and skips "v4", which Get45PlusFromRegistry covers. A
        /// version key with an Install value is listed only when Install is "1" and SP is present.
        /// A key without Install is listed as is.
        /// </summary>
        private static List<string> Get1To45VersionFromRegistry()
        {
            var retVal = new List<string>();

            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    if (ndpKey != null)
                    {
                        foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                        {
                            if (versionKeyName == "v4")
                                continue; // skip .NET 4.x
                            if (versionKeyName.StartsWith("v"))
                            {
                                RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                                if (versionKey == null)
                                    continue;
                                // get .NET Framework version value
                                string name = (string)versionKey.GetValue("Version", "");
                                // get Service Pack (SP) number (if available)
                                string sp = versionKey.GetValue("SP", "").ToString();

                                // Framework v1, 2.0
                                string install = versionKey.GetValue("Install", "").ToString();
                                if (String.IsNullOrEmpty(install)) // no install info, must be later
                                {
                                    AddVersionToList(ref retVal, name);
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(sp) && install == "1")
                                    {
                                        AddVersionToList(ref retVal, name, sp);
                                    }
                                }
                                // Keys without their own Version keep it in subkeys. There, an
                                // Install of "1" lists the entry with or without an SP. A subkey
                                // whose name stays empty is dropped by AddVersionToList.
                                if (String.IsNullOrEmpty(name)) // Framework v3.x SubKeys contain the version
                                {
                                    foreach (string subKeyName in versionKey.GetSubKeyNames())
                                    {
                                        RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                                        if (subKey == null)
                                            continue;
                                        name = (string)subKey.GetValue("Version", "");
                                        if (!String.IsNullOrEmpty(name))
                                            sp = subKey.GetValue("SP", "").ToString();
                                        install = subKey.GetValue("Install", "").ToString();
                                        if (String.IsNullOrEmpty(install)) // no install info
                                        {
                                            AddVersionToList(ref retVal, name);
                                        }
                                        else
                                        {
                                            if (!String.IsNullOrEmpty(sp) && install == "1")
                                            {
                                                AddVersionToList(ref retVal, name, sp);
                                            }
                                            else if (install == "1")
                                            {
                                                AddVersionToList(ref retVal, name);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        // .NET 4.5 and greater uses a different registry structure.
        // Code borrowed from https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed

        private static List<string> Get45PlusFromRegistry()
        {
            var retVal = new List<string>();

            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null)
                    {
                        // The Version string is preferred, and Release is read only when Version
                        // is absent. The (Int32) cast throws if Release is stored as another type;
                        // the catch below then returns an empty list.
                        if (ndpKey.GetValue("Version") != null)
                        {
                            object ndpKeyVal = ndpKey.GetValue("Version");
                            if (ndpKeyVal != null)
                            {
                                AddVersionToList(ref retVal, ndpKeyVal.ToString());
                            }
                        }
                        else if (ndpKey.GetValue("Release") != null)
                        {
                            object ndpKeyVal = ndpKey.GetValue("Release");
                            if (ndpKeyVal != null)
                            {
                                int releaseKey = (Int32)ndpKeyVal;
                                AddVersionToList(ref retVal, CheckFor45PlusVersion(releaseKey));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        /// <summary>
        /// Thresholds are tested from highest down, and the first one met wins. For example, 528049
        /// lies between 528040 and 533320 and gives "4.8". Anything below 378389 gives "", which
        /// AddVersionToList drops. A new entry belongs above the current highest.
        /// </summary>
        private static string CheckFor45PlusVersion(int releaseKey)
        {
            if (releaseKey >= 533320)
            {
                return "4.8.1";
            }
            if (releaseKey >= 528040)
            {
                return "4.8";
            }
            if (releaseKey >= 461808)
            {
                return "4.7.2";
            }
            if (releaseKey >= 461308)
            {
                return "4.7.1";
            }
            if (releaseKey >= 460798)
            {
                return "4.7";
            }
            if (releaseKey >= 394802)
            {
                return "4.6.2";
            }
            if (releaseKey >= 394254)
            {
                return "4.6.1";
            }
            if (releaseKey >= 393295)
            {
                return "4.6";
            }
            if (releaseKey >= 379893)
            {
                return "4.5.2";
            }
            if (releaseKey >= 378675)
            {
                return "4.5.1";
            }
            if (releaseKey >= 378389)
            {
                return "4.5";
            }
            return "";
        }
    }
}
