/*
 * Converts match data between the XML tables held by Repository and a fixed-size binary file in
 * the CED 7000 Pro directory. Download checks player and stage counts, then writes a header,
 * per-stage maximum and vanishing-target points, one 1536-byte block per enrolled competitor, zero
 * padding up to 1500 slots and a trailing checksum. Upload checks the file's length and match id,
 * then walks the competitor blocks in the same member order Download used. It copies times and hit
 * counts into score rows that had no time yet, recomputes final score and hit factor, and saves
 * through Repository. Both directions select rows with the same sort keys, so that block and stage
 * positions line up.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace QUAREREX.MatchDB
{
	/// <summary>
	/// This class handles the import and export of data from the database files
	/// </summary>
	public class DataHandler
	{
		#region local variables

		/// <summary>
		/// Total size Download produces and Upload requires: a 51456-byte header, plus 1500 blocks
		/// of 1536 bytes, plus 512 and 256000 padding bytes, plus the 4-byte checksum, gives 51456
		/// + 2304000 + 512 + 256000 + 4 = 2611972.
		/// </summary>
		private const long ExportFileLength = 2611972;
		/// <summary>
		/// Upload seeks here to the prematch id of the first competitor. A competitor block
		/// starts at 51456, and this is 44 bytes in, after two 18-byte names, division, category,
		/// power factor and squad.
		/// </summary>
		private const int ExportDataOffset = 51500;

		//Path to the CED 7000 Pro database files from where they are imported and exported
		private string _ced7000ProDirectoryPath;

		//Class to help handle all repository interactions
		private Repository _repository;

		//Encoding used when converting strings
		readonly Encoding _unicode = Encoding.Unicode;

		/// <summary>
		/// Used to format and parse shoot times with '.' as the decimal separator and no digit
		/// grouping, whatever the current culture.
		/// </summary>
		private NumberFormatInfo _shootTimeFormatInfo;
		/// <summary>
		/// Same as the shoot time format but with 7 decimal digits; used when parsing times and
		/// formatting hit factors.
		/// </summary>
		private NumberFormatInfo _hitFactorFormatInfo;

		#endregion

		#region constructors

		/// <summary>
		/// The Repository built here unpacks and reads the XML tables at once, so a missing cab or
		/// XML file makes construction fail.
		/// </summary>
		public DataHandler(string winMssDirectoryPath, string ced7000ProDirectoryPath)
		{
			//Store the CED 7000 Pro data path internally
			_ced7000ProDirectoryPath = ced7000ProDirectoryPath;

			//Initialize a repository datahandler to handle internal interactions
			_repository = new Repository(winMssDirectoryPath);

			#region Initialize Number Format Info

			_shootTimeFormatInfo = new NumberFormatInfo();
			_shootTimeFormatInfo.CurrencyDecimalSeparator = _shootTimeFormatInfo.NumberDecimalSeparator = ".";
			_shootTimeFormatInfo.CurrencyDecimalDigits = _shootTimeFormatInfo.NumberDecimalDigits = 2;
			_shootTimeFormatInfo.CurrencyGroupSeparator = _shootTimeFormatInfo.NumberGroupSeparator = string.Empty;
			_shootTimeFormatInfo.CurrencySymbol = string.Empty;

			_hitFactorFormatInfo = new NumberFormatInfo();
			_hitFactorFormatInfo.CurrencyDecimalSeparator = _hitFactorFormatInfo.NumberDecimalSeparator = ".";
			_hitFactorFormatInfo.CurrencyDecimalDigits = _hitFactorFormatInfo.NumberDecimalDigits = 7;
			_hitFactorFormatInfo.CurrencyGroupSeparator = _hitFactorFormatInfo.NumberGroupSeparator = string.Empty;
			_hitFactorFormatInfo.CurrencySymbol = string.Empty;

			#endregion
		}

		#endregion

		#region public properties

		/// <summary>
		/// Same table as Repository.Stages; the caller can use it to choose which stage ids to pass
		/// to Download.
		/// </summary>
		public DataTable Stages { get { return _repository.GetStages(); } }

		#endregion

		#region public methods

		/// <summary>
		/// Writes today's input file for the device; stageIdArray lists the stage ids whose data is
		/// exported, and other stages get zeros in their slots.
		/// </summary>
		public void Download(byte[] stageIdArray)
		{
			//Check the number of shooters can be accomodated
			ushort playerCount = Convert.ToUInt16(_repository.Enrolled.Rows.Count);
			if (playerCount == 0)
			{
				throw new Exception("No players found");
			}
			// Checked before the stage count because 1500 is the ceiling for every tier below.
			if (playerCount > 1500)
			{
				throw new Exception("Too many players found. 1500 is the limit");
			}

			if (stageIdArray.Length == 0)
			{
				throw new Exception("No stages selected");
			}

			ushort stageCount = Convert.ToUInt16(_repository.Stages.Rows.Count);
			if (stageCount == 0)
			{
				throw new Exception("No stages found");
			}
			if (stageCount > 60)
			{
				throw new Exception("Too many stages found. 60 is the limit");
			}

			// The allowed players fall as stages rise: up to 8 stages allow 1500, 9-15 allow 800,
			// 16-30 allow 400 and 31-60 allow 200; these tiers match the maxStages/maxCompetitors
			// chosen further down.
			if ((stageCount > 8 && stageCount < 16) && (playerCount > 800))
			{
				throw new Exception("Too many players found for the number of stages");
			}

			if ((stageCount > 15 && stageCount < 31) && (playerCount > 400))
			{
				throw new Exception("Too many players found for the number of stages");
			}

			if ((stageCount > 30) && (playerCount > 200))
			{
				throw new Exception("Too many players found for the number of stages");
			}

			// The name uses today's date, e.g. "in050324.inb", and FileMode.Create overwrites an
			// earlier file written the same day.
			using (FileStream fs = new FileStream(Path.Combine(_ced7000ProDirectoryPath, string.Format("in{0}.inb", DateTime.Now.ToString("ddMMyy"))), FileMode.Create))
			{
				using (var binaryWriter = new BinaryWriter(fs))
				{
					// MatchId is stored as a string in the XML table and comes from the first
					// Match row only.
					int matchId = int.Parse((string)_repository.Match.Rows[0]["MatchId"]);
					binaryWriter.Write(Convert.ToUInt32(matchId)); //0-3
					binaryWriter.Write(Convert.ToUInt32(0)); //4-7
					// Header words: match id at 0, a zero word at 4 that the checksum also covers,
					// and the total file size at 8.
					binaryWriter.Write(Convert.ToUInt32(ExportFileLength)); //8-11

					//12-255 Padding
					binaryWriter.Write(new byte[244]);

					//256-50943 Padding
					binaryWriter.Write(new byte[50688]);

					//Match name - 50944
					binaryWriter.Write(StringToUnicode((string)_repository.Match.Rows[0]["MatchName"], 16));

					//Match name terminator - 50960
					binaryWriter.Write((ushort)0);

					// Defaults to the tier for 8 or fewer stages; the branches below repeat the
					// tiers checked at the top of the method.
					ushort maxCompetitors = 1500;
					ushort maxStages = 8;
					if (stageCount > 8 && stageCount < 16)
					{
						maxStages = 15;
						maxCompetitors = 800;
					}
					else if (stageCount > 15 && stageCount < 31)
					{
						maxStages = 30;
						maxCompetitors = 400;
					}
					else if (stageCount > 30)
					{
						maxStages = 60;
						maxCompetitors = 200;
					}

					// Max number of competitors - 50962
					binaryWriter.Write(maxCompetitors);
					// Max number of stages for this match - 50964
					binaryWriter.Write(maxStages);
					// Number of enrolled competitors - 50966
					binaryWriter.Write(playerCount);
					// Number of stages in this match - 50968
					binaryWriter.Write(stageCount);

					// Sorting on the integer PK_StageId column (an expression column Repository
					// adds) gives numeric order, so stage "10" comes after "9"; Upload relies on
					// this same order.
					DataRow[] stageRowArray = _repository.Stages.Select(string.Format("MatchId='{0}'", matchId.ToString()), "PK_StageId");
					int recordedStageCount = stageRowArray.Length;
					
					//Maximum stage score - 50970
					foreach (DataRow stageRow in stageRowArray)
					{
						byte stageId = byte.Parse((string)stageRow["StageId"]);
						short maxPoints = short.Parse((string)stageRow["MaxPoints"]);
						byte targetsVanish = byte.Parse((string)stageRow["TrgtVanish"]);

						if (Array.IndexOf<byte>(stageIdArray, stageId) == -1)
						{
							binaryWriter.Write((ushort)0);
							continue;
						} 

						// Writes the stage's maximum minus 10 points per vanishing target, e.g.
						// MaxPoints 100 with 2 vanishing targets gives 80.
						binaryWriter.Write(Convert.ToUInt16(maxPoints - (targetsVanish * 10)));
					}
					// Each per-stage array has 60 two-byte slots, so unused slots are zero-filled,
					// e.g. 12 stages leave 48 * 2 = 96 bytes.
					if (recordedStageCount < 60)
					{
						binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
					}

					foreach (DataRow stageRow in stageRowArray)
					{
						byte stageId = byte.Parse((string)stageRow["StageId"]);
						byte targetsVanish = byte.Parse((string)stageRow["TrgtVanish"]);
						// Second array: the points held by vanishing targets, e.g. 2 targets give
						// 20, or 0 for unselected stages or stages without them.
						if (Array.IndexOf<byte>(stageIdArray, stageId) == -1 || targetsVanish == 0)
						{
							binaryWriter.Write((ushort)0);
							continue;
						}

						binaryWriter.Write(Convert.ToUInt16(targetsVanish * 10));
					}
					if (recordedStageCount < 60)
					{
						binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
					}

					//Padding - bytes 51210 - 51455
					binaryWriter.Write(new byte[246]);

					// Competitor blocks are written in PK_MemberId order; Upload walks the
					// Enrolled rows in the same order and throws if a block's member id differs.
					DataRow[] enrolledRowArray = _repository.Enrolled.Select(string.Format("MatchId = '{0}'", matchId.ToString()), "PK_MemberId");

					foreach (DataRow enrolledRow in enrolledRowArray)
					{
						int memberId = int.Parse((string)enrolledRow["MemberId"]);
						// Takes the first Members row whose MemberId matches.
						DataRow memberRow = _repository.Members.Select(string.Format("MemberId = '{0}'", memberId.ToString()))[0];

						// Names become at most 8 upper-case UTF-16 characters (16 bytes), followed
						// by a zero terminator word.
						binaryWriter.Write(StringToUnicode((string)memberRow["FirstName"], 16));
						// first name terminator
						binaryWriter.Write((ushort)0);
						binaryWriter.Write(StringToUnicode((string)memberRow["LastName"], 16));
						// last name terminator
						binaryWriter.Write((ushort)0);
						// match division
						binaryWriter.Write(MapDivision(byte.Parse((string)enrolledRow["DivId"])));
						// match category
						binaryWriter.Write(MapCategory(byte.Parse((string)enrolledRow["CatId"])));
						// whether competitor is major
						binaryWriter.Write((ushort)(bool.Parse((string)enrolledRow["MajorPF"]) ? 0 : 1));
						// the shooters squad number
						binaryWriter.Write(ushort.Parse((string)enrolledRow["SquadId"]));
						// prematch Id
						binaryWriter.Write(Convert.ToUInt16(memberId));
						// unused
						binaryWriter.Write((ushort)0);
						// IsDisqualified
						binaryWriter.Write((ushort)(bool.Parse((string)enrolledRow["IsDisq"]) ? 1 : 0));

						// Score rows are sorted by stage so that the bit index, and each array
						// slot below, match the stage order Upload uses.
						DataRow[] scoreRowArray = _repository.Scores.Select(string.Format("MemberId = '{0}'", memberId.ToString()), "PK_StageId");

						//bool array containing the recorded stages
						ulong recordedStages = 0;
						// Counts every score row, selected or not, so bit positions follow the row
						// order and not the stage id.
						int stageIndex = 0;
						foreach (DataRow scoreRow in scoreRowArray)
						{
							bool recorded = Array.IndexOf<byte>(stageIdArray, byte.Parse((string)scoreRow["StageId"])) > -1;
							if (recorded)
							{
								recorded = (string)scoreRow["ShootTime"] != "0";
							}
							if (recorded)
							{
								// Sets bit stageIndex, e.g. rows 0 and 2 recorded give 1 + 4 = 5;
								// this covers at most 64 rows.
								recordedStages = recordedStages | Convert.ToUInt64(Math.Pow(2, stageIndex));
							}
							stageIndex++;
						}

						// Written as 8 little-endian bytes, so Upload's BitArray reads the bits
						// back in the same order.
						binaryWriter.Write(recordedStages);
						
						//Padding - 8 -128
						binaryWriter.Write(new byte[128 - 8]);

						//int[60] - Shoot times for each stage
						recordedStageCount = scoreRowArray.Length;
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write(Convert.ToUInt32(0));
								continue;
							}

							// Seconds become hundredths, so "12.34" turns into 1234; decimal keeps
							// them exact.
							binaryWriter.Write(Convert.ToUInt32(decimal.Parse((string)stageRow["ShootTime"], _shootTimeFormatInfo) * 100));
						}
						// Shoot times use 4-byte slots, so padding is 4 bytes per unused slot, up
						// to 60.
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 4]);
						}

						//Write A Scores
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write((ushort)0);
								continue;
							}

							binaryWriter.Write(ushort.Parse((string)stageRow["ScoreA"]));
						}
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
						}

						//Write C Scores
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write((ushort)0);
								continue;
							}

							binaryWriter.Write(ushort.Parse((string)stageRow["ScoreC"]));
						}
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
						}

						//Write D Scores
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write((ushort)0);
								continue;
							}

							binaryWriter.Write(ushort.Parse((string)stageRow["ScoreD"]));
						}
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
						}

						//Write Misses
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write((ushort)0);
								continue;
							}

							binaryWriter.Write(ushort.Parse((string)stageRow["Misses"]));
						}
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
						}

						//Write Penalties
						foreach (DataRow stageRow in scoreRowArray)
						{
							bool stageNotSelected = (Array.IndexOf<byte>(stageIdArray, byte.Parse((string)stageRow["StageId"])) == -1);
							if (stageNotSelected)
							{
								stageNotSelected = (string)stageRow["ShootTime"] != "0";
							}
							if (stageNotSelected)
							{
								binaryWriter.Write((ushort)0);
								continue;
							}

							binaryWriter.Write(ushort.Parse((string)stageRow["Penalties"]));
						}
						if (recordedStageCount < 60)
						{
							binaryWriter.Write(new byte[(60 - recordedStageCount) * 2]);
						}

						//Padding
						binaryWriter.Write(new byte[120]);

						//Padding
						binaryWriter.Write(new byte[260]);

						//Padding
						binaryWriter.Write(new byte[138]);

					}

					// Every unused competitor slot up to 1500 is zero-filled whatever the tier,
					// e.g. 200 players add 1300 * 1536 = 1996800 bytes, which keeps the file at
					// ExportFileLength.
					binaryWriter.Write(new byte[1536 * (1500 - playerCount)]);

					binaryWriter.Write(new byte[512]);
					binaryWriter.Write(new byte[256000]);

					// CalculateChecksum reads to the end of the stream, so the position is at the
					// end again and the 4 checksum bytes are appended as the last word.
					binaryWriter.Write(CalculateChecksum(fs));
				}
			}
		}

		/// <summary>
		/// Translates the division id stored in the enrolled row into the code written to the file;
		/// ids outside 1-5 are written as 1.
		/// </summary>
		private ushort MapDivision(byte divId)
		{
			switch (divId)
			{
				case 1:
					return 1;
				case 2:
					return 2;
				case 3:
					return 6;
				case 4:
					return 4;
				case 5:
					return 7;
				default:
					return 1;
			}
		}

		/// <summary>
		/// Translates the category id into the file's code; ids outside 0-4 are written as 0.
		/// </summary>
		private ushort MapCategory(byte catId)
		{
			switch (catId)
			{
				case 0:
					return 0;
				case 1:
					return 1;
				case 2:
					return 4;
				case 3:
					return 2;
				case 4:
					return 3;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Sums every byte from offset 4 to the end as an unsigned value; even a full file of 0xFF
		/// bytes gives about 2.6 million * 255, which stays below the uint limit.
		/// </summary>
		private uint CalculateChecksum(FileStream stream)
		{
			uint checkSum = 0;
			stream.Seek(4, SeekOrigin.Begin);
			while (stream.Position < stream.Length)
			{
				checkSum += Convert.ToUInt32(stream.ReadByte());
			}
			return checkSum;
		}

		/// <summary>
		/// Array.Resize pads with zeros or cuts off, e.g. "Smith-Jones" becomes "SMITHJONES" (20
		/// bytes) and is cut to 16 bytes, "SMITHJON".
		/// </summary>
		private byte[] StringToUnicode(string stringToConvert, int size)
		{
			byte[] output = StringToUnicode(stringToConvert);
			Array.Resize(ref output, size);
			return output;
		}

		private byte[] StringToUnicode(string stringToConvert)
		{
			// Upper-casing comes before the filter so lower-case letters survive it;
			// Encoding.Unicode gives two bytes per character for these letters.
			return _unicode.GetBytes(RegexReplace(stringToConvert.ToUpper()));
		}

		private string RegexReplace(string stringToReplace)
		{
			// Keeps only A-Z, digits and spaces; accented letters and punctuation are removed.
			return Regex.Replace(stringToReplace, "[^A-Z0-9 ]", string.Empty);
		}

		public void Upload(string fileName)
		{
			//Build the file path
			string filePath = Path.Combine(_ced7000ProDirectoryPath, fileName);

			if (File.Exists(filePath) == false)
			{
				throw new Exception("The export file does not exist");
			}
			// Only a file of exactly the size Download writes is accepted, so the fixed offsets
			// below stay inside it.
			if (new FileInfo(filePath).Length != ExportFileLength)
			{
				throw new Exception("The export file is not formatted correctly");
			}

			using (FileStream fs = new FileStream(filePath, FileMode.Open))
			{
				using (var binaryReader = new BinaryReader(fs))
				{
					int matchId = Convert.ToInt32(binaryReader.ReadUInt32());

					// Compared as strings with the first Match row, the same row Download took its
					// id from.
					if ((string)_repository.Match.Rows[0]["MatchId"] != matchId.ToString())
					{
						throw new Exception("Match does not exist in database");
					}

					//Offset to first player.
					fs.Seek(ExportDataOffset, SeekOrigin.Begin);

					#region local variables

					short memberId;
					// Counts all Stages rows and not only the selected ones, so every stage slot
					// is read and the rest of the 60 slots are skipped.
					int stageCount = _repository.Stages.Rows.Count;
					int paddingStageCount = 60 - stageCount;

					#endregion

					foreach (DataRow enrolledRow in _repository.Enrolled.Select(string.Format("MatchId='{0}'", matchId.ToString()), "PK_MemberId"))
					{
						memberId = Convert.ToInt16(binaryReader.ReadUInt16());

						// The blocks must be in the same PK_MemberId order Download used; any
						// other file order stops the import here.
						if (short.Parse((string)enrolledRow["MemberId"]) != memberId)
						{
							throw new Exception("Unexpected member encountered");
						}

						// Skips the unused word between the prematch id and the disqualified flag.
						fs.Seek(2, SeekOrigin.Current);
						short isDisq = Convert.ToInt16(binaryReader.ReadUInt16());
						BitArray recordedStages = new BitArray(binaryReader.ReadBytes(8));

						DataRow[] scoreRowArray = _repository.Scores.Select(string.Format("MemberId = '{0}'", memberId.ToString()), "PK_StageId");

						// Skips the 120 padding bytes after the stage bit mask, which brings the
						// stream to the shoot time array.
						fs.Seek(120, SeekOrigin.Current);
						
						for (int i = 0; i < stageCount; i++)
						{

							uint shootTime = binaryReader.ReadUInt32();
							// A time is taken only when the device marked the stage and the
							// database still holds "0"; in every other case the bit is cleared, so
							// the score arrays below leave that stage untouched too.
							if (recordedStages.Get(i) && (string)scoreRowArray[i]["ShootTime"] == "0")
							{
								// Hundredths become seconds, e.g. 1234 is stored as "12.34".
								scoreRowArray[i]["ShootTime"] = (shootTime / 100d).ToString(_shootTimeFormatInfo);
								scoreRowArray[i]["LastModify"] = DateTime.Now.ToString("s");
							}
							else
							{
								recordedStages.Set(i, false);
							}
						}
						
						// Skips the unused 4-byte time slots after the last stage.
						fs.Seek(paddingStageCount * 4, SeekOrigin.Current);

						for (int i = 0; i < stageCount; i++)
						{
							ushort scoreA = binaryReader.ReadUInt16();
							if (recordedStages.Get(i))
							{
								scoreRowArray[i]["ScoreA"] = scoreA.ToString();
							}
						}

						fs.Seek(paddingStageCount * 2, SeekOrigin.Current);

						for (int i = 0; i < stageCount; i++)
						{
							ushort scoreC = binaryReader.ReadUInt16();
							if (recordedStages.Get(i))
							{
								scoreRowArray[i]["ScoreC"] = scoreC.ToString();
							}
						}

						fs.Seek(paddingStageCount * 2, SeekOrigin.Current);

						for (int i = 0; i < stageCount; i++)
						{
							ushort scoreD = binaryReader.ReadUInt16();
							if (recordedStages.Get(i))
							{
								scoreRowArray[i]["ScoreD"] = scoreD.ToString();
							}
						}

						fs.Seek(paddingStageCount * 2, SeekOrigin.Current);

						for (int i = 0; i < stageCount; i++)
						{
							ushort miss = binaryReader.ReadUInt16();
							if (recordedStages.Get(i))
							{
								scoreRowArray[i]["Misses"] = miss.ToString();
							}
						}

						fs.Seek(paddingStageCount * 2, SeekOrigin.Current);

						for (int i = 0; i < stageCount; i++)
						{
							ushort penalty = binaryReader.ReadUInt16();
							if (recordedStages.Get(i))
							{
								scoreRowArray[i]["Penalties"] = penalty.ToString();
							}
						}

						// After this seek only the block's 518 trailing padding bytes remain; the
						// later 562-byte seek is those 518 plus the 44 bytes to the next block's
						// prematch id.
						fs.Seek(paddingStageCount * 2, SeekOrigin.Current);

						// Recomputes every timed stage of this member, including ones already
						// timed before this upload.
						foreach (DataRow stageRow in scoreRowArray)
						{
							if ((string)stageRow["ShootTime"] != "0")
							{
								int score = CalculateScore(int.Parse((string)stageRow["ScoreA"]), int.Parse((string)stageRow["ScoreC"]), int.Parse((string)stageRow["ScoreD"]), int.Parse((string)stageRow["Misses"]), int.Parse((string)stageRow["Penalties"]), bool.Parse((string)enrolledRow["MajorPF"]));
								// Hit factor is points per second, e.g. 50 points in 12.50 s gives
								// 4.
								decimal factor = score / decimal.Parse((string)stageRow["ShootTime"], _hitFactorFormatInfo);

								stageRow["FinalScore"] = score.ToString();
								// The custom format drops trailing zeros and keeps at most 7
								// decimals, so 4 is stored as "4".
								stageRow["HitFactor"] = factor.ToString("###.#######", _hitFactorFormatInfo);
							}
						}

						// The device's disqualified flag replaces the stored one; only 1 counts as
						// true.
						_repository.Enrolled.Select(string.Format("MemberId = '{0}'", memberId.ToString()))[0]["IsDisq"] = isDisq == 1 ? bool.TrueString : bool.FalseString;

						//Increment to next player.
						fs.Seek(562, SeekOrigin.Current);
					}
				}
			}

			// Score rows still without a time get the match date, in sortable "s" format, as their
			// LastModify.
			string lastModify = DateTime.Parse((string)_repository.Match.Rows[0]["MatchDt"]).ToString("s");

			//Save the score back
			foreach (DataRow scoreRow in _repository.Scores.Rows)
			{
				if ((string)scoreRow["ShootTime"] == "0")
				{
					scoreRow["LastModify"] = lastModify;
				}
			}
			// Writes the Enrolled and Score tables back to XML and repacks the cab.
			_repository.SaveAllDataToWinMssCabFile();
		}

		/// <summary>
		/// Scoring: A hits are worth 5; C hits 4 for major or 3 for minor; D hits 2 or 1; minus 10
		/// per miss or penalty. For example, major with A=10, C=2, D=1, one miss gives 50 + 8 + 2 -
		/// 10 = 50; the result can be negative.
		/// </summary>
		private int CalculateScore(int scoreA, int scoreC, int scoreD, int scoreM, int scoreP, bool majorPowerFactor)
		{
			int score = (scoreA * 5);
			score += (scoreC * ((majorPowerFactor) ? 4 : 3));
			score += (scoreD * ((majorPowerFactor) ? 2 : 1));
			score -= ((scoreM + scoreP) * 10);

			return score;
		}

		#endregion
	}
}
