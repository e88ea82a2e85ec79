using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Deployment.Compression.Cab;
using System.Xml;

namespace QUAREREX.MatchDB
{
	internal class Repository
	{
		#region variables

		//Path to the WinMSS Xml files from where they are imported and exported
		private string _winMssDirectoryPath;

		//An ADO.NET DataSet containing the Enrolled data
		private DataSet _enrolledDataSet;
		//An ADO.NET DataSet containing the Stages data
		private DataSet _stagesDataSet;
		//An ADO.NET DataSet containing the match data
		private DataSet _matchDataSet;
		//An ADO.NET DataSet containing the Member data
		private DataSet _membersDataSet;
		//An ADO.NET DataSet containing the Scores data
		private DataSet _scoresDataSet;

		#endregion

		public Repository(string winMssDirectoryPath)
		{
			_winMssDirectoryPath = winMssDirectoryPath;

			// The cabinet is extracted so the XML files can be read, then repacked straight away,
			// which deletes the loose XML files from the directory again.
			UnpackCabFile();

			_enrolledDataSet = ReadDataSetFromXmlFile("ENROLLED.XML");
			_stagesDataSet = ReadDataSetFromXmlFile("STAGE.XML");
			_matchDataSet = ReadDataSetFromXmlFile("THEMATCH.XML");
			_membersDataSet = ReadDataSetFromXmlFile("MEMBER.XML");
			_scoresDataSet = ReadDataSetFromXmlFile("SCORE.XML");

			PackCabFile();

			// Each PK_ column is an int expression over a string id so Select can sort
			// numerically, for example 10 after 9 rather than between 1 and 2.
			AddKeyFieldFromStringField(_enrolledDataSet.Tables["row"], "MemberId");
			AddKeyFieldFromStringField(_stagesDataSet.Tables["row"], "StageId");
			AddKeyFieldFromStringField(_scoresDataSet.Tables["row"], "StageId");

			// Upload writes LastModify on every score row, so the column must exist even when
			// SCORE.XML had none.
			if (_scoresDataSet.Tables["row"].Columns.Contains("LastModify") == false)
			{
				_scoresDataSet.Tables["row"].Columns.Add("LastModify", typeof(string));
			}
		}

		#region public properties

		internal DataTable Enrolled
		{
			get { return _enrolledDataSet.Tables["row"]; }
		}

		internal DataTable Stages
		{
			get { return _stagesDataSet.Tables["row"]; }
		}

		internal DataTable Match
		{
			get { return _matchDataSet.Tables["row"]; }
		}

		internal DataTable Members
		{
			get { return _membersDataSet.Tables["row"]; }
		}

		internal DataTable Scores
		{
			get { return _scoresDataSet.Tables["row"]; }
		}

		#endregion

		#region public methods

		/// <summary>
		/// Gets the DataTable for the stages
		/// </summary>
		/// <returns>The datatable for the stages</returns>
		public DataTable GetStages()
		{
			return _stagesDataSet.Tables["row"];
		}

		#endregion

		#region private methods

		private DataSet ReadDataSetFromXmlFile(string xmlFileName)
		{
			DataSet dataSet = new DataSet();
			dataSet.ReadXml(Path.Combine(_winMssDirectoryPath, xmlFileName));
			return dataSet;
		}

		/// <summary>
		/// Expression columns are computed, so they hold no stored data and must be removed again
		/// before a table is written out.
		/// </summary>
		private void AddKeyFieldFromStringField(DataTable table, string stringFieldName)
		{
			table.Columns.Add("PK_" + stringFieldName, typeof(int), stringFieldName);
		}

		private void RemoveKeyFieldFromStringField(DataTable table, string stringFieldName)
		{
			table.Columns.Remove("PK_" + stringFieldName);
		}

		/// <summary>
		/// Saves all data back to the WinMSS.cab file
		/// </summary>
		public void SaveAllDataToWinMssCabFile()
		{
			// Only ENROLLED.XML and SCORE.XML are replaced; the other files are taken unchanged
			// from the extracted cabinet.
			UnpackCabFile();

			File.Delete(Path.Combine(_winMssDirectoryPath, "ENROLLED.XML"));
			File.Delete(Path.Combine(_winMssDirectoryPath, "SCORE.XML"));

			// The PK_ columns are removed first so the export loop does not write them out as
			// attributes, and added again afterwards for the sorted Select calls that use them.
			RemoveKeyFieldFromStringField(_enrolledDataSet.Tables["row"], "MemberId");
			RemoveKeyFieldFromStringField(_stagesDataSet.Tables["row"], "StageId");
			RemoveKeyFieldFromStringField(_scoresDataSet.Tables["row"], "StageId");

			ExportTableToXmlFile(_enrolledDataSet, "ENROLLED.XML");
			ExportTableToXmlFile(_scoresDataSet, "SCORE.XML");

			AddKeyFieldFromStringField(_enrolledDataSet.Tables["row"], "MemberId");
			AddKeyFieldFromStringField(_stagesDataSet.Tables["row"], "StageId");
			AddKeyFieldFromStringField(_scoresDataSet.Tables["row"], "StageId");
			
			PackCabFile();
		}

		/// <summary>
		/// The output starts from a template of the same name in the Templates folder under the
		/// working directory. Each row is appended under its first rs:data element as a z:row
		/// element whose attributes are the column values.
		/// </summary>
		private void ExportTableToXmlFile(DataSet dataSet, string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// A null resolver stops Load from fetching any external resources the template refers
			// to.
			doc.XmlResolver = null;
			doc.Load(Path.Combine(@".\Templates\", fileName));

			// Get reference to data element for your document
			XmlElement data = (XmlElement)doc.GetElementsByTagName("rs:data").Item(0);

			DataTable table = dataSet.Tables["row"];

			foreach (DataRow row in table.Rows)
			{
				//create and buid the Xml element
				XmlElement element = doc.CreateElement("z", "row", "#RowsetSchema");

				foreach (DataColumn col in table.Columns)
				{
					//filter built in columns
					if (col.ColumnName != "data_Id")
					{
						// ToString on a DBNull value gives an empty string, so missing values are
						// written as empty attributes.
						element.Attributes.Append(doc.CreateAttribute(col.ColumnName)).InnerText = row[col].ToString();
					}
				}

				//add the element the rows as a child
				data.AppendChild(element);
			}

			string outputFileName = Path.Combine(_winMssDirectoryPath, fileName);
			File.Delete(outputFileName);
			//save out the result
			doc.Save(outputFileName);
		}

		private void UnpackCabFile()
		{
			string cabFilePath = Path.Combine(_winMssDirectoryPath, "WinMSS.cab");
			CabInfo cabInfo = new CabInfo(cabFilePath);
			cabInfo.Unpack(_winMssDirectoryPath);
		}

		/// <summary>
		/// Every top-level XML file in the directory goes into the cabinet and is then deleted, so
		/// any stray XML file there would be packed along with the rest.
		/// </summary>
		private void PackCabFile()
		{
			CabInfo cabInfo = new CabInfo(Path.Combine(_winMssDirectoryPath, "WinMSS.cab"));

			List<string> fileList = new List<string>();
			string[] files = Directory.GetFiles(_winMssDirectoryPath, "*.XML", SearchOption.TopDirectoryOnly);
			foreach (string file in files)
			{
				fileList.Add(file);
			}

			cabInfo.PackFiles(null, fileList, null);

			foreach (string file in fileList)
			{
				File.Delete(file);
			}
		}

		#endregion
	}
}
