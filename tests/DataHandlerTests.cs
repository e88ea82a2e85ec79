/*
 * Tests drive DataHandler end to end over a TestMatch: open the packed database, download chosen
 * stages to a timer file, patch that file's bytes as a timer would, then upload it and read the
 * saved rows back through Repository. The byte offsets used here are the positions DataHandler
 * writes and reads, so a change to the file layout must be made in both places. Each test builds
 * its own TestMatch, so no folder or file is shared between tests.
 */
using System;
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

			// Rows are listed as 12, 10 then 3 across stages 10, 1, 2, so sorting on PK_StageId
			// has to give numeric order 1, 2, 10 rather than text order.
			Assert.Equal(new[] { "1", "2", "10" }, stages.Select("", "PK_StageId").Select(row => (string)row["StageId"]));
			Assert.Equal("Plates", stages.Select("StageId = '2'")[0]["StageName"]);
			// After opening, the folder holds only the cabinet, so the XML files that were taken
			// out of it to read the database are gone again.
			Assert.Equal(new[] { "WinMSS.cab" }, Directory.GetFiles(match.WinMss).Select(Path.GetFileName));
			string listing = Path.Combine(match.WinMss, "listing");
			// Unpacking into a subfolder keeps the listing apart from the cabinet it was taken
			// from.
			new Microsoft.Deployment.Compression.Cab.CabInfo(Path.Combine(match.WinMss, "WinMSS.cab")).Unpack(listing);
			Assert.Equal(new[] { "ENROLLED.XML", "MEMBER.XML", "SCORE.XML", "STAGE.XML", "THEMATCH.XML" }, Directory.GetFiles(listing).Select(Path.GetFileName).OrderBy(name => name));
		}

		[Fact]
		public void DownloadWritesTheTimerFileForTheSelectedStages()
		{
			var match = new TestMatch();

			match.Open().Download(new byte[] { 1, 10 });

			// The file name carries today's date as ddMMyy, so this path only matches a file
			// written on the same day.
			string path = Path.Combine(match.Ced, "in" + DateTime.Now.ToString("ddMMyy") + ".inb");
			byte[] file = File.ReadAllBytes(path);
			Assert.Equal(2611972, file.Length);
			// The header starts with the match id, 7 here; UploadRefusesBadFiles writes 8 in the
			// same place to get a match that is not in the database.
			Assert.Equal(7u, BitConverter.ToUInt32(file, 0));
			Assert.Equal("SPRING C", System.Text.Encoding.Unicode.GetString(file, 50944, 16));
			Assert.Equal(2, BitConverter.ToUInt16(file, 50966));
			Assert.Equal(3, BitConverter.ToUInt16(file, 50968));
			// Stages 1, 2 and 10 in that order; stage 2 is not selected.
			Assert.Equal(new ushort[] { 100, 0, 60, 20, 0, 0 }, new[] { 50970, 50972, 50974, 51090, 51092, 51094 }.Select(at => BitConverter.ToUInt16(file, at)));
			// Competitor 3 comes first; competitor 12's time of 8.02 on stage 1 is recorded.
			int first = 51456, second = first + 1536;
			// Competitor records are 1536 bytes apart from 51456, with the member id at +44; 3
			// comes before 12 even though the rows list 12 first.
			Assert.Equal(new ushort[] { 3, 12 }, new[] { first + 44, second + 44 }.Select(at => BitConverter.ToUInt16(file, at)));
			Assert.Equal(0ul, BitConverter.ToUInt64(file, first + 50));
			Assert.Equal(1ul, BitConverter.ToUInt64(file, second + 50));
			// Times are stored in hundredths at +178, so 8.02 is 802.
			Assert.Equal(802u, BitConverter.ToUInt32(file, second + 178));
			// The last four bytes hold the sum of every byte between the four-byte header and
			// them, cut to 32 bits.
			Assert.Equal((uint)file.Skip(4).Take(file.Length - 8).Sum(b => (long)b), BitConverter.ToUInt32(file, file.Length - 4));
		}

		[Fact]
		public void DownloadRefusesBadInput()
		{
			var match = new TestMatch();
			Assert.Equal("No stages selected", Assert.Throws<Exception>(() => match.Open().Download(new byte[0])).Message);

			match = new TestMatch();
			match.Enrolled.Clear();
			// With no row at all DataSet infers no table, so an inline schema declares the empty one.
			match.EnrolledSchema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:msdata='urn:schemas-microsoft-com:xml-msdata'><xs:element name='xml' msdata:IsDataSet='true'><xs:complexType><xs:choice maxOccurs='unbounded'><xs:element name='row'><xs:complexType><xs:attribute name='MemberId'/></xs:complexType></xs:element></xs:choice></xs:complexType></xs:element></xs:schema>";
			// The schema gives DataHandler an Enrolled table with no rows, which is what produces
			// this message rather than a missing-table error.
			Assert.Equal("No players found", Assert.Throws<Exception>(() => match.Open().Download(new byte[] { 1 })).Message);

			match = new TestMatch();
			// Stages 11 to 68 add 58 to the three listed, giving 61, one over the limit.
			for (int stageId = 11; stageId <= 68; stageId++)
			{
				match.Stages.Add(string.Format("MatchId='7' StageId='{0}'", stageId));
			}
			Assert.Equal("Too many stages found. 60 is the limit", Assert.Throws<Exception>(() => match.Open().Download(new byte[] { 1 })).Message);

			match = new TestMatch();
			for (int stageId = 11; stageId <= 16; stageId++)
			{
				match.Stages.Add(string.Format("MatchId='7' StageId='{0}'", stageId));
			}
			// With nine stages, 799 extra members plus the two listed make 801 players, which
			// DataHandler refuses for that many stages.
			for (int memberId = 100; memberId < 899; memberId++)
			{
				match.Enrolled.Add(string.Format("MatchId='7' MemberId='{0}'", memberId));
			}
			Assert.Equal("Too many players found for the number of stages", Assert.Throws<Exception>(() => match.Open().Download(new byte[] { 1 })).Message);
		}

		[Fact]
		public void UploadTakesTheFlaggedStagesAndSavesTheDatabase()
		{
			var match = new TestMatch();
			match.Open().Download(new byte[] { 1, 2, 10 });
			string path = Directory.GetFiles(match.Ced).Single();
			byte[] file = File.ReadAllBytes(path);
			// As the timer would: competitor 3 shot stage 2 (bit 1), and a time for stage 10 stays
			// unflagged; competitor 12 is disqualified and flags stage 1, which already has a time.
			int first = 51456, second = first + 1536;
			BitConverter.GetBytes(2ul).CopyTo(file, first + 50);
			// Each stage's time sits four bytes after the one before, in the order 1, 2, 10, so
			// 1250 is 12.5 seconds on stage 2 and 900 is stage 10.
			BitConverter.GetBytes(1250u).CopyTo(file, first + 178 + 4);
			BitConverter.GetBytes(900u).CopyTo(file, first + 178 + 8);
			// Four hit counts 120 bytes apart for stage 2: 10, 2, 1 and 1.
			foreach (var hits in new[] { new[] { 418, 10 }, new[] { 538, 2 }, new[] { 658, 1 }, new[] { 778, 1 } })
			{
				BitConverter.GetBytes((ushort)hits[1]).CopyTo(file, first + hits[0] + 2);
			}
			BitConverter.GetBytes((ushort)1).CopyTo(file, second + 48);
			BitConverter.GetBytes(1ul).CopyTo(file, second + 50);
			// Competitor 12's 999 is flagged but ignored, because stage 1 keeps the 8.02 already
			// recorded.
			BitConverter.GetBytes(999u).CopyTo(file, second + 178);
			File.WriteAllBytes(path, file);

			DataHandler dataHandler = new DataHandler(match.WinMss, match.Ced);
			dataHandler.Upload(Path.GetFileName(path));
			// A second save on the same handler changes nothing that the first one saved.
			dataHandler.Upload(Path.GetFileName(path));

			var repository = new Repository(match.WinMss);
			DataRow shot = repository.Scores.Select("MemberId = '3' AND StageId = '2'")[0];
			// The hit factor is the final score over the time: 47 / 12.5 = 3.76.
			Assert.Equal(new[] { "12.5", "10", "47", "3.76" }, new[] { "ShootTime", "ScoreA", "FinalScore", "HitFactor" }.Select(column => (string)shot[column]));
			Assert.Equal("8.02", repository.Scores.Select("MemberId = '12' AND StageId = '1'")[0]["ShootTime"]);
			DataRow unflagged = repository.Scores.Select("MemberId = '3' AND StageId = '10'")[0];
			Assert.Equal(new[] { "0", "2026-06-14T00:00:00" }, new[] { "ShootTime", "LastModify" }.Select(column => (string)unflagged[column]));
			// Sorted by member, 3 stays False and 12 becomes True from the value written at +48.
			Assert.Equal(new[] { "False", "True" }, repository.Enrolled.Select("", "PK_MemberId").Select(row => (string)row["IsDisq"]));
		}

		[Fact]
		public void UploadRefusesBadFiles()
		{
			var match = new TestMatch();
			DataHandler dataHandler = match.Open();
			// No such file was written, so the name alone triggers this.
			Assert.Equal("The export file does not exist", Assert.Throws<Exception>(() => dataHandler.Upload("in010100.inb")).Message);

			string path = Path.Combine(match.Ced, "short.inb");
			File.WriteAllBytes(path, new byte[100]);
			Assert.Equal("The export file is not formatted correctly", Assert.Throws<Exception>(() => dataHandler.Upload("short.inb")).Message);

			// The length matches a real download, so only the match id of 8 fails.
			byte[] file = new byte[2611972];
			BitConverter.GetBytes(8u).CopyTo(file, 0);
			File.WriteAllBytes(path, file);
			Assert.Equal("Match does not exist in database", Assert.Throws<Exception>(() => dataHandler.Upload("short.inb")).Message);
		}
	}
}
