using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CommandLine.Utility;
using PAService;
using ReqRespDNClient;
using Xunit;

namespace PAHelper.Tests
{
	// Request: the answers it reads, the follow-ups it sends, sessions and logging
	[Collection("Helper")]
	public class RequestTests
	{
		private readonly Service m_service;

		public RequestTests(HelperFixture fixture)
		{
			m_service = fixture.Service;
		}

		// Answers each RID with the next of the given answers, on a free loopback port, while the action runs
		internal static List<string> WithListener(Queue<string> answers, Action action)
		{
			// Request.sPort is static, so it is swapped to this listener and restored in finally;
			// later tests then reach the shared service again.
			int freePort = Service.FreePort();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{freePort}/");
			listener.Start();
			List<string> seen = new List<string>();
			Thread t = new Thread(() =>
			{
				try
				{
					while (answers.Count > 0)
					{
						HttpListenerContext ctx = listener.GetContext();
						// Each request is recorded before its answer is written, so by the time
						// the client has an answer its request is in the list. The body is read as
						// UTF-16, as the service reads it.
						seen.Add(ctx.Request.QueryString["RID"] + ":" + new System.IO.StreamReader(ctx.Request.InputStream, Encoding.Unicode).ReadToEnd());
						byte[] bytes = Encoding.UTF8.GetBytes(answers.Dequeue());
						ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
						ctx.Response.Close();
					}
				}
				catch (HttpListenerException)
				{
					// stopped before every answer was asked for
				}
			});
			t.Start();
			ushort port = Request.sPort;
			Request.sPort = (ushort)freePort;
			try
			{
				action();
			}
			finally
			{
				Request.sPort = port;
				// Stopping ends a GetContext still waiting for a request, which ends the thread
				// through the catch below.
				listener.Stop();
			}
			return seen;
		}

		private static bool Send(uint rid, string payload, out string data, out Request.rrCode code)
		{
			// Both are out parameters, but SendRequest takes them by ref, so they need a value
			// first.
			data = "";
			code = Request.rrCode.S_SUCCESS;
			return new Request().SendRequest(rid, payload, ref data, ref code, false, "test");
		}

		[Fact]
		public void AnErrorCodeReturnsFalseWithThatCode()
		{
			Assert.True(Send(6, "", out string data, out Request.rrCode code));
			Assert.Equal(Request.rrCode.S_SUCCESS, code);
			Assert.False(Send(999, "<X>1</X>", out data, out code));
			Assert.Equal(Request.rrCode.E_UNKNOWN_REQUESTID, code);
		}

		[Fact]
		public void ALongRunningTransactionIsFollowedUntilItsResultComes()
		{
			uint longRunning = (uint)Request.rrCode.E_LONG_RUNNING_TXN;
			string data = "", unrecognized = "";
			Request.rrCode code = Request.rrCode.S_SUCCESS;
			bool bRet = false, bUnrecognized = true;
			// The answers are used in turn. 77 gets the long-running code twice, each followed by
			// RID 40 with the ASYNCREQID, and then "done". The fourth answer, without RC:, is for
			// 78.
			List<string> seen = WithListener(new Queue<string>(new[] {
				$"RC:{longRunning}\n<ASYNCREQID>7</ASYNCREQID>", $"RC:{longRunning}\n<ASYNCREQID>7</ASYNCREQID>", "RC:0\ndone", "no code" }), () =>
			{
				bRet = Send(77, "<Q>1</Q>", out data, out code);
				bUnrecognized = Send(78, "", out unrecognized, out _);
			});

			Assert.True(bRet);
			Assert.Equal("done", data);
			Assert.Equal(new[] { "77:<Q>1</Q>", "40:<ASYNCREQID>7</ASYNCREQID>", "40:<ASYNCREQID>7</ASYNCREQID>", "78:" }, seen);
			// an answer without RC: fails
			Assert.False(bUnrecognized);
			Assert.Equal("Error - Unrecognized Response", unrecognized);
		}

		[Fact]
		public void AServerWithAnUntrustedCertificateIsRefused()
		{
			using RSA key = RSA.Create(2048);
			// A self-signed certificate has no trusted root, so the client has to refuse the
			// connection before it reads the RC:0.
			CertificateRequest certReq = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(certReq.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
			TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			// a self-signed server that would answer RC:0 to a client that took its certificate
			new Thread(() =>
			{
				try
				{
					using TcpClient client = tcp.AcceptTcpClient();
					using SslStream ssl = new SslStream(client.GetStream());
					ssl.AuthenticateAsServer(cert);
					StreamReader reader = new StreamReader(ssl);
					// The request headers end at the first empty line.
					while (reader.ReadLine() is string line && line.Length > 0)
					{
					}
					// Content-Length 5 is the five bytes of "RC:0\n".
					ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nRC:0\n"));
				}
				catch (Exception)
				{
					// the client refused the certificate
				}
			}) { IsBackground = true }.Start();
			// Host and port are static and shared by every test, so they are restored in finally.
			string host = Request.sHostServer;
			ushort port = Request.sPort;
			Request.sHostServer = "https://127.0.0.1";
			Request.sPort = (ushort)((IPEndPoint)tcp.LocalEndpoint).Port;
			try
			{
				Assert.False(Send(6, "", out _, out _));
			}
			finally
			{
				Request.sHostServer = host;
				Request.sPort = port;
				tcp.Stop();
			}
		}

		[Fact]
		public void SessionIdsAreCarriedByLaterRequests()
		{
			// SETSSID and SETAPISSID as ProcessReq handles them
			Request.SetSessionID(new Arguments(new[] { "-SESSID=S-1" })["SESSID"]);
			// Each id is taken from the parsed argument, as the helper receives it.
			Request.SetAPISessionID(new Arguments(new[] { "-APISESSID=A-1" })["APISESSID"]);
			Send(32, "", out _, out _);
			new ValbeLia.APICalls().ackAlert(1, 0, "s");
			Assert.Equal("S-1", m_service.Requests.FindLast(r => r.Name == "32").SessionID);
			Assert.Equal("A-1", m_service.Requests.FindLast(r => r.Name == "ACK_ALERT").SessionID);

			// a CLIENT_LOGIN answer's session id is kept
			WithListener(new Queue<string>(new[] { "RC:0\n<SID>L-9</SID>" }), () => Send(30, "<U>me</U>", out _, out _));
			// The login session id is private and static, so it is read by reflection.
			Assert.Equal("L-9", typeof(Request).GetField("sessionIDToLocalService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
		}

		[Fact]
		public void HostOrPortNotSetFails()
		{
			ushort port = Request.sPort;
			// A port of 0 counts as not set, and the request fails with E_BAD_REQ_DATA. An empty
			// host below does the same.
			Request.sPort = 0;
			string data = "";
			try
			{
				Assert.False(Send(6, "", out data, out Request.rrCode code));
				Assert.Equal(Request.rrCode.E_BAD_REQ_DATA, code);
				Assert.False(new Request().SendExternalAPIRequest("ACK_ALERT", "", ref data, false, "test"));
			}
			finally
			{
				Request.sPort = port;
			}
			string host = Request.sHostServer;
			Request.sHostServer = "";
			try
			{
				Assert.False(Send(6, "", out data, out Request.rrCode code));
				Assert.Equal(Request.rrCode.E_BAD_REQ_DATA, code);
			}
			finally
			{
				Request.sHostServer = host;
			}
		}

		[Fact]
		public void QuickSendAndQueuedLoggingFinishOnOtherThreads()
		{
			new Request().QuickSendRequest(350, "<MSG>quick</MSG>", false, "test");
			// QuickSendRequest returns before the request arrives, so the test polls for it.
			Assert.True(HelperFixture.Eventually(() => m_service.Requests.Exists(r => r.Name == "350" && r.Payload == "<MSG>quick</MSG>")));

			string direct = Guid.NewGuid().ToString(), queued = Guid.NewGuid().ToString();
			// Before DoQueuedLogging, a message is written at once, so the log can be read right
			// away.
			Request.RecordErrMsg("direct", direct);
			Assert.Contains(direct, HelperFixture.Log());

			Request.DoQueuedLogging();
			Request.RecordErrMsg("queued", queued);
			// Once logging is queued, another thread writes the message, so the test waits for it.
			Assert.True(HelperFixture.Eventually(() => HelperFixture.Log().Contains(queued)));
			// ends the log thread and logs directly again, as the helper does at shutdown
			Request.ShutdownNotification();
		}
	}
}
