/*
 * Serializable snapshot of a process's id, name, window title, main module path, machine name and
 * start time; ForCurrentProcess takes it from the running process.
 */
using System;
using System.Diagnostics;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	[Serializable]
	internal struct ProcessInfoCacheEntry
	{
		public int id;
		public string name;
		public string mainWindowTitle;
		public string mainModuleFile;
		public string machineName;
		public string startTime;

		public static ProcessInfoCacheEntry ForCurrentProcess() => new ProcessInfoCacheEntry(Process.GetCurrentProcess());

		public ProcessInfoCacheEntry(Process process)
		{
			id = process.Id;
			name = process.ProcessName;
			mainWindowTitle = process.MainWindowTitle;
			mainModuleFile = process.MainModule.FileName;
			machineName = process.MachineName;
			// The start time is stored as text in Cache.DATETIME_FORMAT, where K appends the local
			// offset.
			startTime = process.StartTime.ToString(Cache.DATETIME_FORMAT);
		}
	}
}
