using System.IO;
using ReqRespDNClient;
using Xunit;

namespace PAHelper.Tests
{
	// Request and PowerShellLoader hold static state, so every test runs in this one collection
	[CollectionDefinition("Helper")]
	public class HelperCollection : ICollectionFixture<HelperFixture>
	{
	}

	public class HelperFixture
	{
		public HelperFixture()
		{
			// a log path before anything logs, or RecordErrMsg starts a log thread that waits for one
			Request.sLogFilePath = Path.Combine(Path.GetTempPath(), $"PAHelper.Tests-{System.Environment.ProcessId}.log");
		}
	}
}
