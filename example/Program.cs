using System;
using System.Data;
using System.Linq;

namespace QUAREREX.MatchDB.Example
{
	/// <summary>
	/// Lists the stages of a WinMSS database, then downloads the chosen stages to the CED 7000 Pro
	/// folder or uploads a timer file from it.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 2 && (args.Length != 4 || (args[2] != "download" && args[2] != "upload")))
			{
				Console.Error.WriteLine("Usage: Example.exe <WinMSS folder> <CED 7000 Pro folder> [download <stage ids, comma separated> | upload <timer file name>]");
				return 2;
			}
			try
			{
				DataHandler dataHandler = new DataHandler(args[0], args[1]);
				foreach (DataRow stage in dataHandler.Stages.Select("", "PK_StageId"))
				{
					// data_Id links the row to its rs:data element and PK_StageId is computed.
					var columns = stage.Table.Columns.Cast<DataColumn>().Where(column => column.ColumnName != "StageId" && column.ColumnName != "data_Id" && column.Expression == "");
					Console.WriteLine("StageId {0}: {1}", stage["StageId"], string.Join(", ", columns.Select(column => column.ColumnName + " " + stage[column])));
				}
				if (args.Length == 4 && args[2] == "download")
				{
					dataHandler.Download(args[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray());
				}
				else if (args.Length == 4)
				{
					dataHandler.Upload(args[3]);
				}
				return 0;
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(exception.Message);
				return 1;
			}
		}
	}
}
