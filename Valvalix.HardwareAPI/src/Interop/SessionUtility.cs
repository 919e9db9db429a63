/*
 * Finds when the machine last started by running PowerShell to read recent kernel boot events with
 * id 27 and print each TimeCreated value. Output lines arrive on callbacks, and the first line
 * that parses wins. The calling thread polls until PowerShell exits, then throws if no line
 * parsed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Interop
{
    internal static class SessionUtility
    {
        public static DateTime GetStartupTime(CancellationToken cancellationToken)
        {
            using var process = new Process();
            process.StartInfo.FileName = "PowerShell.exe";
            process.StartInfo.Arguments = "Get-WinEvent -ProviderName Microsoft-Windows-Kernel-boot -MaxEvents 10 | Where-Object {$_.id -eq \"27\"} | select -ExpandProperty TimeCreated";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            var lockObj = new object();
            bool parseSucceeded = false;
            var result = default(DateTime);
            // Runs on other threads as lines arrive, so the flag and result are shared under
            // lockObj. A failed exact parse resets result to default before the general TryParse,
            // and once a line succeeds, later lines are ignored.
            process.OutputDataReceived += (sender, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data))
                {
                    lock (lockObj)
                    {
                        if (!parseSucceeded)
                        {
                            // With a null provider, the exact pattern uses the current culture's
                            // month names and AM/PM markers, and the value is read as local time.
                            if (DateTime.TryParseExact(
                                args.Data,
                                "MMMM d, yyyy h:mm:ss tt",
                                null,
                                DateTimeStyles.AllowLeadingWhite |
                                DateTimeStyles.AllowTrailingWhite |
                                DateTimeStyles.AssumeLocal,
                                out result
                            )) parseSucceeded = true;
                            else if (DateTime.TryParse(args.Data, out result)) parseSucceeded = true;
                        }
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            while (true)
            {
                // Cancellation stops the PowerShell process and throws.
                if (cancellationToken.IsCancellationRequested)
                    process.Kill();
                cancellationToken.ThrowIfCancellationRequested();
                if (process.HasExited) break;
                // Polls every 10 ms, and a cancellation wakes the wait at once.
                cancellationToken.WaitHandle.WaitOne(10);
            }
            // Waits until the asynchronous output callbacks have processed every line.
            process.WaitForExit();
            lock (lockObj)
            {
                if (!parseSucceeded)
                {
                    throw new Exception("Failed to retrieve DateTime value from PowerShell output.");
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the blocking version on the thread pool; the token goes only to that method, not to
        /// Task.Run.
        /// </summary>
        public static Task<DateTime> GetStartupTimeAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => { return GetStartupTime(cancellationToken); });
        }
    }
}
