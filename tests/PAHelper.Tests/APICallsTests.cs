using System.Collections;
using PAService;
using ValbeLia;
using Xunit;

namespace PAHelper.Tests
{
	// The external API behind $Mon.GetServerList, $Mon.GetMonitorList and APICalls.ackAlert
	[Collection("Helper")]
	public class APICallsTests
	{
		private readonly Service m_service;
		/// <summary>
		/// The archive names computer 1 (web01) as its machine, so calls without a computer id ask
		/// about web01.
		/// </summary>
		private readonly PSMonScriptObj m_mon = new PSMonScriptObj(false, HelperFixture.MonitorArchive(""));

		public APICallsTests(HelperFixture fixture)
		{
			m_service = fixture.Service;
		}

		[Fact]
		public void ListsAreKeyedByIdWithTheOtherAttributes()
		{
			// Group 4 holds only db01, whose id 3 is the key of its entry.
			Hashtable servers = m_mon.GetServerList(4);
			Assert.Single(servers);
			Assert.Equal("db01", ((Hashtable)servers["3"])["name"]);
			// Group 0 with the all flag gives every computer, and the seed has two.
			Assert.Equal(2, m_mon.GetServerList(0, 1).Count);

			// With no computer id, the list is of web01's monitors, 10 and 11 in the seed.
			Hashtable monitors = m_mon.GetMonitorList();
			Assert.Equal(2, monitors.Count);
			Assert.Equal("Disk", ((Hashtable)monitors["10"])["title"]);
			// Every attribute comes back as a string, the type as well.
			Assert.Equal("3", ((Hashtable)monitors["10"])["type"]);
		}

		[Fact]
		public void AckAlertReachesTheServiceAndAFailedCallPutsItsMessageInTheTable()
		{
			new APICalls().ackAlert(77, 1, "tester");
			Assert.Contains(m_service.Requests, r => r.Name == "ACK_ALERT" && r.Payload.Contains("ERRID=77") && r.Payload.Contains("ACKBY=tester"));
			// a name with the query's own characters arrives as it is, and adds no parameter
			new APICalls().ackAlert(78, 1, "ops & dev=1");
			System.Collections.Specialized.NameValueCollection query = System.Web.HttpUtility.ParseQueryString(m_service.Requests.FindLast(r => r.Name == "ACK_ALERT").Payload);
			Assert.Equal("ops & dev=1", query["ACKBY"]);
			// Unescaped, "&" would split the name into ACKBY "ops " and a " dev" parameter of "1".
			Assert.Null(query[" dev"]);

			// Computer 999 is not seeded, so the service answers 404 and the table's one key is
			// the error message.
			Hashtable failed = m_mon.GetMonitorList(999);
			Assert.Single(failed);
			Assert.Contains("Failed to get API Monitor Information output", (string)new ArrayList(failed.Keys)[0]);
		}
	}
}
