using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace QUAREREX.MatchDB.Tests
{
	public class DataHandlerTests
	{
		[Fact]
		public void OpeningTheDatabaseListsItsStagesAndPacksTheCabinetAgain()
		{
			var match = new TestMatch();

			DataTable stages = match.Open().Stages;

			Assert.Equal(new[] { "1", "2", "10" }, stages.Select("", "PK_StageId").Select(row => (string)row["StageId"]));
			Assert.Equal("Plates", stages.Select("StageId = '2'")[0]["StageName"]);
			Assert.Equal(new[] { "WinMSS.cab" }, Directory.GetFiles(match.WinMss).Select(Path.GetFileName));
			string listing = Path.Combine(match.WinMss, "listing");
			new Microsoft.Deployment.Compression.Cab.CabInfo(Path.Combine(match.WinMss, "WinMSS.cab")).Unpack(listing);
			Assert.Equal(new[] { "ENROLLED.XML", "MEMBER.XML", "SCORE.XML", "STAGE.XML", "THEMATCH.XML" }, Directory.GetFiles(listing).Select(Path.GetFileName).OrderBy(name => name));
		}
	}
}
