/*
 * Finds when the machine last started by running PowerShell to read up to ten kernel-boot provider
 * events, keeping those with id 27 and printing their creation times, then parsing the first line
 * that reads as a DateTime. The calling thread polls the process every 10 ms so that cancellation
 * can kill it. Output lines arrive on other threads, which is why the parse result is guarded by a
 * lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Valvalix.HardwareAPI.Internal
{
    internal static class StartupUtility
    {
        public static DateTime GetStartupTime(CancellationToken cancellationToken)
        {
            using Process process = new Process();
            process.StartInfo.FileName = "PowerShell.exe";
            process.StartInfo.Arguments = "Get-WinEvent -ProviderName Microsoft-Windows-Kernel-boot -MaxEvents 10 | Where-Object {$_.id -eq \"27\"} | select -ExpandProperty TimeCreated";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            object syncObject = new object();
            bool parseSucceeded = false;
            DateTime startupTime = default;
            process.OutputDataReceived += (sender, args) =>
            {
                string data = args.Data;
                if (!string.IsNullOrWhiteSpace(data))
                {
                    lock (syncObject)
                    {
                        if (!parseSucceeded)
                        {
                            // The exact pattern, read with the current culture, is tried first,
                            // then a general parse. Once one line succeeds, the flag makes every
                            // later line ignored; a failed attempt leaves the flag false.
                            if (DateTime.TryParseExact(data, "MMMM d, yyyy h:mm:ss tt", null, System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AssumeLocal, out startupTime))
                                parseSucceeded = true;
                            else if (DateTime.TryParse(data, out startupTime))
                                parseSucceeded = true;
                        }
                            
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            // Error output is read but discarded, which keeps a full error pipe from stalling the
            // process.
            process.BeginErrorReadLine();
            while (true)
            {
                // Cancellation stops the PowerShell process and throws.
                if (cancellationToken.IsCancellationRequested)
                    process.Kill();
                cancellationToken.ThrowIfCancellationRequested();

                if (process.HasExited)
                {
                    break;
                }

                // Wait for 10 ms or for cancellation token (whichever occurs first).
                cancellationToken.WaitHandle.WaitOne(10);
            }

            // Waits until the output data receive event has processed every line.
            process.WaitForExit();

            lock (syncObject)
            {
                // Also reached when PowerShell printed nothing, for example when no matching event
                // exists.
                if (!parseSucceeded)
                {
                    throw new Exception("Failed to retrieve DateTime value from PowerShell output.");
                }

                return startupTime;
            }
        }

        public static Task<DateTime> GetStartupTimeAsync(CancellationToken cancellationToken)
        {
            // The token is not handed to Task.Run, so the work is always scheduled and
            // cancellation is only seen by the loop inside GetStartupTime.
            return Task.Run(() => GetStartupTime(cancellationToken));
        }
    }
}
