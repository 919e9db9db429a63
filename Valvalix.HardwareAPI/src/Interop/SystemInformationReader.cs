/*
 * Reads and updates JSON files under the system-information root, with every access gated on the
 * time the current session started. The constructor starts fetching that time asynchronously; once
 * the time arrives, it deletes root files last written before it. Public members block in Wait
 * until the time is known. With SessionOnly, files written before that time count as expired.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Interop
{
	class SystemInformationReader : IDisposable
	{
		/// <summary>
		/// Blocks until the startup time is known. Throws if the fetch failed or the reader was
		/// disposed first.
		/// </summary>
		public DateTime sessionStartTime
		{
			get
			{
				Wait();
				return m_StartupTimeTask.Result;
			}
		}

		CancellationTokenSource m_CancellationTokenSource;
		readonly object m_Mutex;
		Task<DateTime> m_StartupTimeTask;

		/// <summary>
		/// Created when the type initializes, so the startup-time fetch and cleanup begin on first
		/// use of the type.
		/// </summary>
		public static SystemInformationReader defaultReader { get; } = new SystemInformationReader();

		public SystemInformationReader()
		{
			m_Mutex = new object();
			m_CancellationTokenSource = new CancellationTokenSource();
			var cancellationToken = m_CancellationTokenSource.Token;
			m_StartupTimeTask = SessionUtility.GetStartupTimeAsync(cancellationToken);
			m_StartupTimeTask.ContinueWith(t =>
			{
				// Cleanup runs only once the start time is known; a failed or canceled fetch
				// deletes nothing.
				if (t.Status == TaskStatus.RanToCompletion)
				{
					var root = SystemInformation.GetRoot();
					if (Directory.Exists(root))
					{
						try
						{
							foreach (var file in Directory.GetFiles(root))
							{
								// The per-file try lets one locked or vanished file be skipped
								// without stopping the rest.
								try
								{
									// A file written before the session began belongs to an
									// earlier session. With a start at 09:00, a file written at
									// 08:59 is deleted and one written at 09:01 is kept.
									if (File.GetLastWriteTime(file) < t.Result)
									{
										File.Delete(file);
									}
								}
								catch (IOException)
								{
								}
							}
						}
						catch (IOException)
						{
						}
					}
				}
			});
		}

		void Wait()
		{
			while (!m_StartupTimeTask.IsCompleted)
			{
				// Waits up to 100 ms on the token's handle, which Cancel in Dispose signals. A
				// cancel therefore wakes the loop at once and raises OperationCanceledException.
				m_CancellationTokenSource.Token.WaitHandle.WaitOne(100);
				m_CancellationTokenSource.Token.ThrowIfCancellationRequested();
			}
			if (m_StartupTimeTask.Status != TaskStatus.RanToCompletion)
			{
				throw new Exception(string.Format("System information failed to initialize. Status: {0}", m_StartupTimeTask.Status));
			}
		}

		void CheckExpired(string key, string path)
		{
			if (File.Exists(path))
			{
				// FileNotFoundException and the expired case are both IOExceptions, so the Try
				// methods report them as false.
				if (File.GetLastWriteTime(path) < sessionStartTime)
					throw new IOException(string.Format("The system information file at key \"{0}\" has expired.", key));
			}
			else throw new FileNotFoundException(string.Format("The system information file at key \"{0}\" could not be found", key));
		}

		void CheckFlags(string key, SystemInformationFlags flags, out string path)
		{
			path = SystemInformation.GetPath(key);
			if ((flags & SystemInformationFlags.SessionOnly) == SystemInformationFlags.SessionOnly)
			{
				CheckExpired(key, path);
			}
		}

		public Stream OpenRead(string key, SystemInformationFlags flags = SystemInformationFlags.None)
		{
			Wait();
			CheckFlags(key, flags, out var path);
			return File.OpenRead(path);
		}

		public Stream OpenReadWrite(string key, SystemInformationFlags flags = SystemInformationFlags.None)
		{
			Wait();
			CheckFlags(key, flags, out var path);
			return File.Open(SystemInformation.GetPath(key), FileMode.Open, FileAccess.ReadWrite);
		}

		public T ReadJson<T>(string key, SystemInformationFlags flags = SystemInformationFlags.None)
		{
			// Reading goes through OpenReadWrite, so even a plain read needs write access to the
			// file.
			using (var reader = new StreamReader(OpenReadWrite(key, flags)))
			{
				var json = reader.ReadToEnd();
				return JsonConvert.DeserializeObject<T>(json);
			}
		}

		/// <summary>
		/// Only IOException yields false. A JSON parse error or a failed startup-time fetch still
		/// throws.
		/// </summary>
		public bool TryReadJson<T>(string key, out T value, SystemInformationFlags flags = SystemInformationFlags.None)
		{
			try
			{
				value = ReadJson<T>(key, flags);
				return true;
			}
			catch (IOException)
			{
				value = default;
				return false;
			}
		}

		public bool TryUpdateJson<T>(string key, Func<T, bool> validate, Func<T, T> update, out T value, SystemInformationFlags flags = SystemInformationFlags.None)
		{
			try
			{
				using (var stream = OpenReadWrite(key, flags))
				{
					var json = new StreamReader(stream).ReadToEnd();
					value = JsonConvert.DeserializeObject<T>(json);
					// When validate rejects the value, the method returns false and leaves the
					// file untouched, yet value still holds what was read.
					if (validate(value))
					{
						value = update(value);
						json = JsonConvert.SerializeObject(value, Formatting.Indented);
						stream.Position = 0;
						var writer = new StreamWriter(stream);
						writer.Write(json);
						writer.Flush();
						// Cuts the file after the new text. An old 120-byte body rewritten with 90
						// bytes ends at 90, so no tail of the old JSON remains.
						stream.SetLength(stream.Position);
					}
					else return false;
				}
				return true;
			}
			catch (IOException)
			{
				value = default;
				return false;
			}
		}

		public void Dispose()
		{
			// Cancel only matters while the fetch is pending; it wakes any caller blocked in Wait.
			if (!m_StartupTimeTask.IsCompleted)
			{
				m_CancellationTokenSource.Cancel();
			}
		}
	}
}
