using System.Linq;
using PAService;
using ValbeLia;
using Xunit;

namespace PAHelper.Tests
{
	// $Mon's calls to the service, on a PSMonScriptObj built from a monitor archive
	[Collection("Helper")]
	public class MonCallsTests
	{
		private readonly Service m_service;
		/// <summary>
		/// The archive is for monitor 10 on web01, so "Threshold" and inventory pid 5 come from the
		/// seed.
		/// </summary>
		private readonly PSMonScriptObj m_mon = new PSMonScriptObj(true, HelperFixture.MonitorArchive("Write-Output 1"));

		public MonCallsTests(HelperFixture fixture)
		{
			m_service = fixture.Service;
		}

		[Fact]
		public void ValuesStatsAndCustomPropertiesAreKeptByTheService()
		{
			m_mon.StoreValue("last", "42");
			Assert.Equal("42", m_mon.GetValue("last"));

			uint cpu = m_mon.GetStatID("cpu", 1);
			Assert.NotEqual(0u, cpu);
			Assert.Equal(cpu, m_mon.GetStatID("cpu", 1));
			Assert.NotEqual(cpu, m_mon.GetStatID("mem", 1));
			m_mon.RecordStat(cpu, 1.5f);
			// 1.5 is exact in a float, so it compares equal once widened to double.
			Assert.Equal(1.5, m_service.StatValues[cpu].Last());

			Assert.Equal("90", m_mon.CustomProp("Threshold"));
			// Id 0 ends on computer 1, the archive's machine, as the assert on Computers[1] shows.
			m_mon.SetComputerCustomPropByID(0, "Owner", "dba");
			Assert.Equal("dba", m_service.Computers[1].Props["Owner"]);
			Assert.Equal("16 GB", m_mon.InventoryValue(5));
		}

		[Fact]
		public void MonitorStatusSetByIdIsReadByComputerAndTitle()
		{
			// Monitor 11 is the seeded "Ping" of type 1 on web01, so it is set by id and read back
			// by computer, title and type.
			m_mon.ChangeMonitorStatus(11, PSMonScriptObj.MonitorStatusCodes.msALERT, "down");
			Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msALERT, m_mon.GetMonitorStatus("web01", "Ping", 1));
			m_mon.ChangeMonitorStatus(11, PSMonScriptObj.MonitorStatusCodes.msOK, "up");
			Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msOK, m_mon.GetMonitorStatus("web01", "Ping", 1));
			// unknown monitor: the status stays unknown
			Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, m_mon.GetMonitorStatus("web01", "Nope", 1));
			// and so when the answer holds no status
			RequestTests.WithListener(new System.Collections.Generic.Queue<string>(new[] { "RC:0\n" }),
				() => Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, m_mon.GetMonitorStatus("web01", "Ping", 1)));
		}

		[Fact]
		public void CredentialsComeByKeyAndTypeAndAnUnknownKeyGivesFalse()
		{
			Assert.True(m_mon.GetCredentials("db", CredType.ctWIN, out string user, out string domain, out string password));
			Assert.Equal(new[] { "sa", "CORP", "pw" }, new[] { user, domain, password });
			// 'db' is seeded only as ctWIN, so the same key with ctSSH matches nothing.
			Assert.False(m_mon.GetCredentials("db", CredType.ctSSH, out user, out domain, out password));
			Assert.False(m_mon.GetCredentials("nobody", CredType.ctWIN, out user, out domain, out password));
			// without an engine there is no PSCredential to give
			Assert.Null(m_mon.GetCredentialsObj("nobody", CredType.ctWIN));
		}

		[Fact]
		public void MailLogAndRunMonitorReachTheServiceAndAFailureIsLogged()
		{
			m_mon.SendMail("to@x", "from@x", "subj", "body");
			m_mon.ToLog("hello");
			m_mon.RunMonitor(10);
			// 999 is not a seeded monitor, so the service refuses it and the helper writes the
			// failure to the log.
			m_mon.RunMonitor(999);

			// Names are the RIDs as text, since these calls go by RID rather than API name.
			Assert.Contains(m_service.Requests, r => r.Name == "252" && r.Payload.Contains("<SUBJECT>subj</SUBJECT>"));
			Assert.Contains(m_service.Requests, r => r.Name == "350" && r.Payload.Contains("MONITOR_SCRIPT_LOG: hello"));
			Assert.Contains(m_service.Requests, r => r.Name == "1" && r.Payload == "<MonitorID>10</MonitorID>");
			Assert.Contains("Monitor 999 failed to run", HelperFixture.Log());
		}
	}
}
