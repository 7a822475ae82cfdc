using System;
using Xunit;

namespace PAHelper.Tests
{
	[Collection("Helper")]
	public class ConversionTests
	{
		[Fact]
		public void TimeTIsSecondsSince1970()
		{
			// 86430 is one day (86400 seconds) plus 30 seconds.
			Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 30), new ValbeLia.Conversion().Time_tToDateTime(86430));
		}
	}
}
