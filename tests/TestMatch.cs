/*
 * Builds a throwaway WinMSS database from editable row strings so each test can change rows before
 * packing them. Open writes one rowset XML file per table, packs them into WinMSS.cab, deletes the
 * loose files and returns a DataHandler on the folder, so edits must be made before Open is
 * called.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Deployment.Compression.Cab;
using QUAREREX.MatchDB;

namespace QUAREREX.MatchDB.Tests
{
	/// <summary>
	/// A small match in a new temporary WinMSS folder, with an empty CED 7000 Pro folder beside it.
	/// The rows are ADO rowset z:row attributes, listed out of numeric order on purpose.
	/// </summary>
	internal class TestMatch
	{
		/// <summary>
		/// Each string is the attribute list of one z:row, so tests can add or clear rows freely.
		/// </summary>
		public List<string> Matches = new List<string> { "MatchId='7' MatchName='Spring Cup' MatchDt='2026-06-14'" };
		public List<string> Stages = new List<string>
		{
			"MatchId='7' StageId='10' StageName='Long Run' MaxPoints='60' TrgtVanish='0'",
			"MatchId='7' StageId='1' StageName='Doors' MaxPoints='120' TrgtVanish='2'",
			"MatchId='7' StageId='2' StageName='Plates' MaxPoints='40' TrgtVanish='1'",
		};
		public List<string> Members = new List<string>
		{
			"MemberId='12' FirstName='Ann' LastName='Lee'",
			"MemberId='3' FirstName='Bob' LastName='Smith'",
		};
		public List<string> Enrolled = new List<string>
		{
			"MatchId='7' MemberId='12' DivId='1' CatId='0' MajorPF='True' SquadId='1' IsDisq='False'",
			"MatchId='7' MemberId='3' DivId='3' CatId='2' MajorPF='False' SquadId='2' IsDisq='False'",
		};
		public List<string> Scores = new List<string>
		{
			Score(12, 10, "0"), Score(12, 1, "8.02"), Score(12, 2, "0"),
			Score(3, 2, "0"), Score(3, 10, "0"), Score(3, 1, "0"),
		};

		/// <summary>
		/// Inserted before rs:data in ENROLLED.XML only; empty adds nothing.
		/// </summary>
		public string EnrolledSchema = "";

		public readonly string WinMss;
		public readonly string Ced;

		public TestMatch()
		{
			// A random folder per instance keeps tests from seeing each other's files.
			string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			WinMss = Directory.CreateDirectory(Path.Combine(root, "winmss")).FullName;
			Ced = Directory.CreateDirectory(Path.Combine(root, "ced")).FullName;
		}

		public static string Score(int memberId, int stageId, string shootTime)
		{
			// A row with a non-zero time gets 5 for ScoreA and ScoreC; a zero time gets 0.
			string hits = shootTime == "0" ? "0" : "5";
			return string.Format("MatchId='7' MemberId='{0}' StageId='{1}' ShootTime='{2}' ScoreA='{3}' ScoreC='{3}' ScoreD='0' Misses='0' Penalties='0' FinalScore='0' HitFactor='0'", memberId, stageId, shootTime, hits);
		}

		/// <summary>Packs the rows into WinMSS.cab and opens the folder.</summary>
		public DataHandler Open()
		{
			var files = new List<string>();
			Write(files, "THEMATCH.XML", Matches);
			Write(files, "STAGE.XML", Stages);
			Write(files, "MEMBER.XML", Members);
			Write(files, "ENROLLED.XML", Enrolled, EnrolledSchema);
			Write(files, "SCORE.XML", Scores);
			// The paths in files are already full, so no source directory is passed.
			new CabInfo(Path.Combine(WinMss, "WinMSS.cab")).PackFiles(null, files, null);
			// Removing the XML files leaves the cabinet as the only copy DataHandler can read.
			files.ForEach(File.Delete);
			return new DataHandler(WinMss, Ced);
		}

		private void Write(List<string> files, string name, List<string> rows, string schema = "")
		{
			string path = Path.Combine(WinMss, name);
			// The schema text goes between the root element and rs:data, after the prefix
			// declarations the rows rely on.
			File.WriteAllText(path, "<xml xmlns:s='uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882' xmlns:dt='uuid:C2F41010-65B3-11d1-A29F-00AA00C14882' xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'>" + schema + "<rs:data>"
				+ string.Concat(rows.ConvertAll(row => "<z:row " + row + "/>")) + "</rs:data></xml>");
			files.Add(path);
		}
	}
}
