// Stand-in for the WiX toolset's cabinet library (Microsoft.Deployment.Compression.Cab), which no
// package registry here serves and which calls Windows' cabinet.dll. It holds only the members that
// Repository calls and hands the real work to Debian's gcab, which must be on the PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression.Cab
{
	public class CabInfo
	{
		private readonly string _path;

		public CabInfo(string path)
		{
			_path = Path.GetFullPath(path);
		}

		/// <summary>
		/// Extracts every file of the cabinet into the directory, overwriting files of the same name.
		/// </summary>
		public void Unpack(string destDirectory)
		{
			RunGcab(string.Format("--extract --directory \"{0}\" \"{1}\"", destDirectory, _path));
		}

		/// <summary>
		/// Creates the cabinet anew, compressed, from the files, each stored under its bare file name.
		/// A source file name is taken relative to sourceDirectory unless that is null.
		/// </summary>
		public void PackFiles(string sourceDirectory, IList<string> sourceFileNames, IList<string> fileNames)
		{
			if (fileNames != null)
			{
				throw new NotSupportedException("This stand-in stores files under their own names only");
			}

			string arguments = string.Format("--create --zip --nopath \"{0}\"", _path);
			foreach (string sourceFileName in sourceFileNames)
			{
				string file = sourceDirectory == null ? sourceFileName : Path.Combine(sourceDirectory, sourceFileName);
				arguments += string.Format(" \"{0}\"", file);
			}
			RunGcab(arguments);
		}

		private static void RunGcab(string arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("gcab", arguments);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardError = true;
			using (Process process = Process.Start(startInfo))
			{
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new IOException("gcab failed: " + error.Trim());
				}
			}
		}
	}
}
