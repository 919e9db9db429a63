/*
 * Raises the current thread to Highest priority, and the whole process to the RealTime priority
 * class with priority boosting on.
 */
using System.Diagnostics;
using System.Threading;

namespace Valvalix.HardwareAPI
{
	internal static class PerformanceUtility
	{
		public static void ElevateThreadPriority()
		{
			Thread.CurrentThread.Priority = ThreadPriority.Highest;
		}

		public static void ElevateProcessPriority()
		{
			Process thisProcess = Process.GetCurrentProcess();
			thisProcess.PriorityClass    = ProcessPriorityClass.RealTime;
			thisProcess.PriorityBoostEnabled = true;
		}
	}
}
