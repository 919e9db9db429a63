/*
 * Snapshot of a process's identity, stored in cache entries; the start time is kept as a formatted
 * string, not a DateTime.
 */
using System;
using System.Diagnostics;

namespace Valvalix.HardwareAPI.Interop
{
    [Serializable]
    internal struct ProcessInfo
    {
        public int id;
        public string name;
        public string mainWindowTitle;
        public string mainModuleFile;
        public string machineName;
        public string startTime;

        /// <summary>
        /// Reads every field at call time, so each call takes a fresh snapshot.
        /// </summary>
        public static ProcessInfo ForCurrentProcess()
        {
            return new ProcessInfo(Process.GetCurrentProcess());
        }

        public ProcessInfo(Process process)
        {
            this.id = process.Id;
            this.name = process.ProcessName;
            this.mainWindowTitle = process.MainWindowTitle;
            this.mainModuleFile = process.MainModule.FileName;
            this.machineName = process.MachineName;
            // The pattern is SystemInformation.DATETIME_FORMAT, with K adding the time
            // zone offset.
            this.startTime = process.StartTime.ToString(SystemInformation.DATETIME_FORMAT);
        }
    }
}
