using System;
using System.Collections.Generic;
using System.IO;
using CommandLine.Utility;
using PAService;
using ReqRespDNClient;
using ValbeLia;
using Xunit;

namespace PAHelper.Tests
{
	// Monitor and action scripts on a real PowerShell 7, placed in PowerShellLoader's cache as the one for version 7
	[Collection("Helper")]
	public class ScriptTests
	{
		/// <summary>
		/// Created once and shared by every test instance, so the PowerShell 7 runtime under the
		/// build output's PowerShell/7.6.10 folder is loaded only once per run.
		/// </summary>
		private static readonly Lazy<PowerShellContext> s_context = new Lazy<PowerShellContext>(() =>
			new PowerShellContext(Path.Combine(AppContext.BaseDirectory, "PowerShell", "7.6.10"), "7.6.10"));

		private readonly Service m_service;

		public ScriptTests(HelperFixture fixture)
		{
			m_service = fixture.Service;
			// Put back for every test because WithoutPowerShell... removes entry 7. xUnit builds a
			// new instance per test, so each test starts with the cache filled.
			Cache()[7] = s_context.Value;
		}

		private static Dictionary<int, PowerShellContext> Cache()
		{
			// The loader's private static "_contexts" field is reached through reflection, so
			// renaming it or changing its type breaks every test here.
			return (Dictionary<int, PowerShellContext>)typeof(PowerShellContext).Assembly.GetType("ValbeLia.PowerShellLoader")
				.GetField("_contexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
		}

		// runs PSHELL_MON on the archive and reads back what the handler put under <DEXID>-RET, to be read in the order written
		private XMLArchive RunMonitor(string archive, params string[] extraArgs)
		{
			// A fresh id per run keeps runs from reading each other's entries in the shared
			// DataExchange.
			string dexID = Guid.NewGuid().ToString("N");
			m_service.DataExchange[dexID] = archive;
			List<string> args = new List<string> { $"-DEXID={dexID}" };
			args.AddRange(extraArgs);
			Assert.Equal(0u, PowerShell.HandlePowerShellScriptMonitor(new Arguments(args.ToArray()), true));
			XMLArchive ret = new XMLArchive(eXMLArchiveMode.xamREAD);
			ret.SetXML(m_service.DataExchange[dexID + "-RET"]);
			return ret;
		}

		private static string Str(XMLArchive arch, string name)
		{
			string val = "";
			arch.ReadFromArchive(name, ref val, null);
			return val;
		}

		private static int Int(XMLArchive arch, string name)
		{
			int val = 0;
			// The -1 default makes a missing element differ from a written 0, so an assert of 0
			// shows the value was really sent.
			arch.ReadFromArchive(name, ref val, -1);
			return val;
		}

		[Fact]
		public void MonitorScriptResultsComeBackToTheService()
		{
			XMLArchive ret = RunMonitor(HelperFixture.MonitorArchive(
				"$Mon.Details = 'item a'; $Mon.FireActions = $true; $Mon.ReportResults('a')\r\n" +
				"$Mon.Details = 'all done on ' + $Mon.ComputerName\r\n" +
				"$Mon.SetMonitorStatus($Mon.msERROR)\r\n" +
				"$Mon.Var0 = $Mon.Var0 + '-changed'\r\n" +
				"$Mon.StoreValue('seen', $Mon.MonTitle)\r\n"));

			// The asserts keep the order the handler writes. FIRE and DESC take the final state,
			// while DESC0/FIRE0/ITEM0 hold what was set at the one ReportResults call.
			Assert.Equal(1, Int(ret, "FIRE"));
			Assert.Equal(0, Int(ret, "ERR"));
			Assert.Equal("all done on web01", Str(ret, "DESC"));
			Assert.Equal(18, Int(ret, "MONSTATUS"));
			Assert.Equal(1, Int(ret, "MULTI_COUNT"));
			Assert.Equal("item a", Str(ret, "DESC0"));
			Assert.Equal(1, Int(ret, "FIRE0"));
			Assert.Equal("a", Str(ret, "ITEM0"));
			Assert.Equal("v0-changed", Str(ret, "VAR0"));
			Assert.Equal("", Str(ret, "VAR9"));
			// StoreValue files the value under the monitor's id from the archive, here 10.
			Assert.Equal("Disk", m_service.ScriptData[10]["seen"]);
		}

		[Fact]
		public void ActionScriptDetailsOrErrorsAreLogged()
		{
			string mark = Guid.NewGuid().ToString("N");
			// MonID and CompID come from the MONID and MACHINEID values below, giving "10/1".
			m_service.DataExchange["act-" + mark] = $"$Act.Details = 'acted {mark} on ' + $Act.MonID + '/' + $Act.CompID";
			m_service.DataExchange["fail-" + mark] = $"Get-Item '/no/such/{mark}'";
			XMLArchive vars = new XMLArchive(eXMLArchiveMode.xamWRITE);
			vars.WriteToArchive("MONID", 10u);
			vars.WriteToArchive("MACHINEID", 1u);
			vars.WriteToArchive("SKIPIMPERSONATE", 0u);
			m_service.DataExchange["vars-" + mark] = vars.GetXML();

			PowerShell.HandlePowerShellScriptAction(new Arguments(new[] { $"-SCRDEX=act-{mark}", $"-VARDEX=vars-{mark}", "-USER=bob", "-DOMAIN=CORP", "-PASSWORD=pw" }), false);
			// Runs without credentials; the Get-Item failure must reach the log as an error
			// description.
			PowerShell.HandlePowerShellScriptAction(new Arguments(new[] { $"-SCRDEX=fail-{mark}", $"-VARDEX=vars-{mark}" }), false);

			string log = HelperFixture.Log();
			Assert.Contains($"acted {mark} on 10/1", log);
			Assert.Matches($"Error description: .*/no/such/{mark}", log);
		}

		[Fact]
		public void SupportedVersionsArePutUnderTheirId()
		{
			PowerShell.HandleGetSupportedPowershellVersions(new Arguments(new[] { "-DEXID=versions" }), false);
			// no Program Files here, so no installation is found
			Assert.Equal("", m_service.DataExchange["versions"]);
		}

		[Fact]
		public void ScriptErrorsSetErrUnlessIgnored()
		{
			// A non-terminating error still sets ERR and FIRE, and its text replaces the Details
			// the script set later.
			XMLArchive nonTerminating = RunMonitor(HelperFixture.MonitorArchive("Write-Error 'disk gone'; $Mon.Details = 'not used'"));
			Assert.Equal(1, Int(nonTerminating, "FIRE"));
			Assert.Equal(1, Int(nonTerminating, "ERR"));
			Assert.Contains("disk gone", Str(nonTerminating, "DESC"));

			XMLArchive terminating = RunMonitor(HelperFixture.MonitorArchive("throw 'boom'"));
			Assert.Equal(1, Int(terminating, "ERR"));
			Assert.Contains("boom", Str(terminating, "DESC"));

			// With errors ignored, neither FIRE nor ERR is set.
			XMLArchive ignored = RunMonitor(HelperFixture.MonitorArchive("$Mon.IgnoreScriptErrors = $true; Write-Error 'disk gone'"));
			Assert.Equal(0, Int(ignored, "FIRE"));
			Assert.Equal(0, Int(ignored, "ERR"));
		}

		[Fact]
		public void WithoutPowerShellTheMonitorReportsAnErrorAndTheActionLogsIt()
		{
			// Without entry 7 no PowerShell 7 is found. No archive is stored for dexID, yet the
			// monitor still writes its -RET reply.
			Cache().Remove(7);
			string dexID = Guid.NewGuid().ToString("N");
			PowerShell.HandlePowerShellScriptMonitor(new Arguments(new[] { $"-DEXID={dexID}" }), false);
			PowerShell.HandlePowerShellScriptAction(new Arguments(new[] { "-SCRDEX=none", "-VARDEX=none" }), false);

			XMLArchive ret = new XMLArchive(eXMLArchiveMode.xamREAD);
			ret.SetXML(m_service.DataExchange[dexID + "-RET"]);
			Assert.Equal(1, Int(ret, "ERR"));
			Assert.Contains("PowerShell 7+ not available", Str(ret, "DESC"));
			Assert.Contains("#### PowerShell 7+ not available", HelperFixture.Log());
		}

		[Fact]
		public void ImportModuleLinesAreCollectedAndCommentedOutUnlessImportIsOff()
		{
			System.Collections.ArrayList modules = new System.Collections.ArrayList();
			string newScript = "";
			// Only uncommented Import-Module lines are collected, with names upper-cased. Each one
			// stays in the script as a commented line.
			PowerShell.FindPSImportedModules("Import-Module Foo\r\n$x = 1\r\n# Import-Module Bar\r\n", ref newScript, ref modules);
			Assert.Equal(new object[] { "FOO" }, modules.ToArray());
			Assert.Contains("# Import-Module FOO", newScript);
			Assert.Contains("$x = 1", newScript);

			// Each run below uses a fresh monitor archive. The LF run checks that lines are still
			// split, and the -IMPORTMODULE=0 run shows the import line left in place.
			string script = "Import-Module NoSuchModule\r\n$Mon.Details = 'ran'\r\n";
			// the commented-out line does not run; the module is handed to the runspace instead
			Assert.Equal("ran", Str(RunMonitor(HelperFixture.MonitorArchive(script)), "DESC"));
			// and so with LF line ends
			Assert.Equal("ran", Str(RunMonitor(HelperFixture.MonitorArchive(script.Replace("\r\n", "\n"))), "DESC"));
			// with -IMPORTMODULE=0 the script runs as it is
			Assert.Contains("The specified module 'NoSuchModule' was not loaded", Str(RunMonitor(HelperFixture.MonitorArchive(script), "-IMPORTMODULE=0"), "DESC"));
		}

		[Fact]
		public void CredentialsObjectsArePSCredentialsOrNull()
		{
			// With credential access on, a named entry comes back as a PSCredential and an unknown
			// one as null.
			XMLArchive ret = RunMonitor(HelperFixture.MonitorArchive(
				"$c = $Mon.GetCredentialsObj('db', 'ctWIN'); $t = $Mon.TargetCredentials\r\n" +
				"$Mon.Details = $c.GetType().FullName + '|' + $c.UserName + '|' + $t.UserName + '|' + ($null -eq $Mon.GetCredentialsObj('nopass', 'ctWIN'))\r\n",
				allowCredsAccess: 3, user: "bob", password: "pw"));
			Assert.Equal("System.Management.Automation.PSCredential|CORP\\sa|bob|True", Str(ret, "DESC"));

			// A user without a password gives no TargetCredentials.
			XMLArchive noPassword = RunMonitor(HelperFixture.MonitorArchive("$Mon.Details = ($null -eq $Mon.TargetCredentials)", allowCredsAccess: 3, user: "bob"));
			Assert.Equal("True", Str(noPassword, "DESC"));
		}
	}
}
