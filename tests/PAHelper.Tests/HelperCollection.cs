using System;
using System.IO;
using System.Threading;
using ReqRespDNClient;
using Xunit;

namespace PAHelper.Tests
{
	// Request and PowerShellLoader hold static state, so every test runs in this one collection
	[CollectionDefinition("Helper")]
	public class HelperCollection : ICollectionFixture<HelperFixture>
	{
	}

	// Logs to a file of its own, and starts the stand-in service with a seed that the tests share
	public class HelperFixture : IDisposable
	{
		/// <summary>
		/// The tests rely on these ids. web01 (1) is in group 2 with monitors 10 and 11, db01 (3)
		/// is alone in group 4, and key 'db' exists only as ctWIN.
		/// </summary>
		public const string Seed = @"<seed>
	<computer id='1' name='web01' group='2'>
		<prop name='Owner' value='ops'/>
		<inventory pid='5' value='16 GB'/>
	</computer>
	<computer id='3' name='db01' group='4'/>
	<monitor id='10' computer='1' title='Disk' type='3' status='1'>
		<prop name='Threshold' value='90'/>
	</monitor>
	<monitor id='11' computer='1' title='Ping' type='1' status='1'/>
	<credential key='db' type='ctWIN' user='sa' domain='CORP' password='pw'/>
	<credential key='nopass' type='ctWIN' user='sa' domain='' password=''/>
</seed>";

		public PAService.Service Service;

		public HelperFixture()
		{
			// a log path before anything logs, or RecordErrMsg starts a log thread that waits for one
			Request.sLogFilePath = Path.Combine(Path.GetTempPath(), $"PAHelper.Tests-{Environment.ProcessId}.log");

			// Service loads its seed from a path, so the text goes to a temporary file first.
			string seedPath = Path.GetTempFileName();
			File.WriteAllText(seedPath, Seed);
			Service = new PAService.Service(seedPath);
			// Port 0 takes a free loopback port, and Request.sPort below points every Request at
			// it.
			Service.Start(0);
			Request.sHostServer = "http://127.0.0.1";
			Request.sPort = (ushort)Service.Port;
		}

		public void Dispose()
		{
			Service.Stop();
		}

		public static string Log()
		{
			// FileShare.ReadWrite lets the read share the file with a writer that still holds it
			// open.
			using (FileStream fs = new FileStream(Request.sLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(fs).ReadToEnd();
		}

		// waits up to ten seconds for what another thread does
		public static bool Eventually(Func<bool> condition)
		{
			// 100 tries of 100 ms. The condition is checked once more after the last sleep, so a
			// late success still counts.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		// a monitor archive as the service sends it, in the order PSMonScriptObj.Serialize reads it
		public static string MonitorArchive(string script, uint allowCredsAccess = 0, string user = "", string password = "", string var0 = "v0")
		{
			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
			arch.WriteToArchive("SCRIPT", script);
			// Monitor 10 on machine 1 matches the seed, so the service finds the monitor and
			// computer these ids name.
			arch.WriteToArchive("MONID", 10u);
			arch.WriteToArchive("COMPUTER", "web01");
			arch.WriteToArchive("MACHINEID", 1u);
			arch.WriteToArchive("USER", user);
			arch.WriteToArchive("DOMAIN", "");
			arch.WriteToArchive("PASSWORD", password);
			arch.WriteToArchive("GROUPPATH", "Root/Web");
			arch.WriteToArchive("MONTITLE", "Disk");
			arch.WriteToArchive("AC", allowCredsAccess);
			arch.WriteToArchive("SKIPIMPERSONATE", 1u);
			arch.WriteToArchive("VARCOUNT", 1u);
			arch.WriteToArchive("VAR0", var0);
			arch.WriteToArchive("ALIAS", "web");
			return arch.GetXML();
		}
	}
}
