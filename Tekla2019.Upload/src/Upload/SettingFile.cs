/*
 * Finds a DWG settings file in a DWG folder beside the running assembly, copies it into a target
 * directory, and deletes that copy on Dispose. LoadSettings must run before Copy so FilePath is
 * set, and tempFile is recorded only when Copy itself created the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PluginCore.Logging;

namespace Tekla2019.Upload
{
	public class SettingFile : IDisposable
	{
		private static readonly string basepointPrefix = "Basepoint ";
		private string tempFile;
		public string FilePath;


		public SettingFile()
		{
		
		}

		private void Delete()
		{
			try
			{
				// File.Exists returns false for a null path, so disposing before any successful
				// copy deletes nothing; delete failures are only logged.
				if (File.Exists(tempFile))
					File.Delete(tempFile);
			}
			catch (Exception ex )
			{
				Logger.Instance.Log("Delete Error", ex);
			}
		}

		public void LoadSettings()
		{
		
			// name and location of the settings file
			string templateApplicationFile = "Daluxsettings.dwgsetting";
			var locationOfExecutable = Assembly.GetExecutingAssembly().Location;
			string applocation = Path.Combine(Path.GetDirectoryName(locationOfExecutable), Path.Combine("DWG", templateApplicationFile));
			
			// the settings file must exist next to the executable
			if (!File.Exists(applocation)) 
				throw new FileNotFoundException("Could not located calbedex dwg settings at: " + applocation);

			FilePath = applocation;
		}

		public void Copy(string toPath)
		{
			try
			{
				if (Directory.Exists(toPath))
				{
					string target = Path.Combine(toPath, Path.GetFileName(FilePath));
					// An existing file is left in place and not tracked, so Dispose never deletes
					// a file this instance did not copy.
					if (File.Exists(target)) return;
					File.Copy(FilePath, target);
					tempFile = target;
				}
				else
				{
					// Thrown so the IOException handler below logs it and prints the message
					// instead of letting it propagate.
					throw new IOException("Unable to locate: " + toPath);
				}
			}
			catch (IOException ex)
			{
				Logger.Instance.Log("Copy Error", ex);
				TeklaShared.Common.ModelHelper.DebugPrint(new[] { ex.Message });
			}
		}

		public void Dispose()
		{
			Delete();
			tempFile = null;
		}

	}

	
}
