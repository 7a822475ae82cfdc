using CommandLine.Utility;
using Xunit;

namespace PAHelper.Tests
{
	[Collection("Helper")]
	public class ArgumentsTests
	{
		[Fact]
		public void NamedParametersInEachFormKeepTheirValueWhole()
		{
			// The forms are -name=value, /name:"quoted", --name=value, -name value, and a bare
			// -name that reads "true". Lookups ignore case.
			Arguments args = new Arguments(new[] { "http://127.0.0.1", "-DEXID=a-b=c:d", "/user:\"John Smith\"",
				"--Pass=x:y", "-DOMAIN", "CORP", "-RUN-CHECK" });

			Assert.Equal("http://127.0.0.1", args.OrigArgs[0]);
			Assert.Equal("a-b=c:d", args["DEXID"]);
			Assert.Equal("John Smith", args["USER"]);
			Assert.Equal("x:y", args["PASS"]);
			Assert.Equal("CORP", args["domain"]);
			Assert.Equal("true", args["RUN-CHECK"]);
			Assert.True(args.Contains("run-check"));
			Assert.Null(args["MONID"]);
			Assert.False(args.Contains("MONID"));
		}
	}
}
