/*
 * Reads and updates cache files, and decides whether session-only files are still fresh.
 * Construction starts fetching the system startup time in the background; when that fetch
 * completes, files directly in the cache root written before that time are deleted. Reads and
 * updates with SessionOnly block until the startup time is known and reject files written before
 * it. Try methods turn any IOException, including a missing or expired file, into false, while
 * other exceptions pass through.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	public class CacheReader : IDisposable
	{
		public static CacheReader defaultReader { get; }

		static CacheReader()
		{
			defaultReader = new CacheReader();
		}

		private readonly object m_Mutex;
		private CancellationTokenSource m_CancellationTokenSource;
		private Task<DateTime> m_StartupTimeTask;

		public DateTime sessionStartTime
		{
			get
			{
				// Blocks until the startup time is known; throws if the fetch was cancelled or
				// failed.
				Wait();
				return m_StartupTimeTask.Result;
			}
		}

		public CacheReader()
		{
			m_Mutex = new object();
			m_CancellationTokenSource = new CancellationTokenSource();
			m_StartupTimeTask = StartupUtility.GetStartupTimeAsync(m_CancellationTokenSource.Token);
			m_StartupTimeTask.ContinueWith(t =>
			{
				// Delete cache files written before the startup time
				if (t.Status == TaskStatus.RanToCompletion)
				{
					var cacheRoot = Cache.GetRoot();

					if (Directory.Exists(cacheRoot))
					{
						try
						{
							var filePaths = Directory.GetFiles(cacheRoot);
							// GetFiles lists only the root itself, not the subfolders where table
							// keys place their files.
							foreach (var filePath in filePaths)
							{
								try
								{
									// A per-file catch keeps one locked file from stopping the
									// rest of the sweep.
									var lastWriteTime = File.GetLastWriteTime(filePath);
									if (lastWriteTime < t.Result)
									{
										File.Delete(filePath);
									}
								}
								catch (IOException) { }
							}
						}
						catch (IOException) { }
					}
				}
			});
		}

		private void Wait()
		{
			// Polls in 100 ms steps; cancelling the token wakes the wait early.
			while (m_StartupTimeTask.IsCompleted == false)
			{
				// This method throws OperationCanceledException
				m_CancellationTokenSource.Token.WaitHandle.WaitOne(100);
				m_CancellationTokenSource.Token.ThrowIfCancellationRequested();
			}

			if (m_StartupTimeTask.Status != TaskStatus.RanToCompletion)
			{
				// This is not an IOException, so the Try methods let it propagate.
				throw new Exception($"System information failed to initialize. Status: {m_StartupTimeTask.Status}");
			}
		}

		private void CheckExpired(string key, string path)
		{
			if (File.Exists(path))
			{
				Wait();

				var lastWriteTime = File.GetLastWriteTime(path);

				if (lastWriteTime < sessionStartTime)
				{
					throw new IOException($"The system information file at key \"{key}\" has expired.");
				}
			}
			else
			{
				// FileNotFoundException derives from IOException, so the Try methods report a
				// missing file as false.
				throw new FileNotFoundException($"The system information file at key \"{key}\" could not be found");
			}
		}

		private void CheckFlags(string key, CacheFileType fileType, CacheFlags flags, out string path)
		{
			path = Cache.GetPath(key, fileType);

			// Without SessionOnly no existence or freshness check runs here; opening a missing
			// file still throws FileNotFoundException.
			if ((flags & CacheFlags.SessionOnly) == CacheFlags.SessionOnly)
			{
				CheckExpired(key, path);
			}
		}

		public Stream OpenRead(string key, CacheFileType fileType, CacheFlags flags = CacheFlags.None)
		{
			CheckFlags(key, fileType, flags, out var path);
			return File.OpenRead(path);
		}
		
		public Stream OpenReadWrite(string key, CacheFileType fileType, CacheFlags flags = CacheFlags.None)
		{
			CheckFlags(key, fileType, flags, out var path);
			// FileMode.Open never creates a file; plain reads also go through this read-write
			// open.
			return File.Open(path, FileMode.Open, FileAccess.ReadWrite);
		}

		public string ReadText(string key, CacheFlags flags = CacheFlags.None)
		{
			using (var reader = new StreamReader(OpenReadWrite(key, CacheFileType.Text, flags)))
			{
				return reader.ReadToEnd();
			}
		}

		public bool TryReadText(string key, out string value, CacheFlags flags = CacheFlags.None)
		{
			try
			{
				value = ReadText(key, flags);
				return true;
			}
			catch (IOException)
			{
				value = default;
				return false;
			}
		}

		public bool TryUpdateText<T>(string key, Func<string, bool> validate, Func<string, string> update, out string text, CacheFlags flags = CacheFlags.None)
		{
			try
			{
				using (var stream = OpenReadWrite(key, CacheFileType.Text, flags))
				{
					var reader = new StreamReader(stream);
					text = reader.ReadToEnd();

					if (validate(text))
					{
						text = update(text);
						// Truncating after ReadToEnd also moves the position back to zero, so the
						// new text is written from the start and no old tail remains.
						stream.SetLength(0);
						var writer = new StreamWriter(stream);
						writer.Write(text);
						// The writer is never disposed, so this Flush is what pushes the text into
						// the stream before it closes.
						writer.Flush();
					}
					else
					{
						return false;
					}
				}
			
				return true;
			}
			catch (IOException)
			{
				text = default;
				return false;
			}
		}

		public T ReadJson<T>(string key, CacheFlags flags = CacheFlags.None)
		{
			using (var reader = new StreamReader(OpenReadWrite(key, CacheFileType.Json, flags)))
			{
				var json = reader.ReadToEnd();
				// Malformed JSON throws a Json.NET exception rather than an IOException, so
				// TryReadJson does not catch it.
				return JsonConvert.DeserializeObject<T>(json);
			}
		}

		public bool TryReadJson<T>(string key, out T value, CacheFlags flags = CacheFlags.None)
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

		public bool TryUpdateJson<T>(string key, Func<T, bool> validate, Func<T, T> update, out T value, CacheFlags flags = CacheFlags.None)
		{
			try
			{
				using (var stream = OpenReadWrite(key, CacheFileType.Json, flags))
				{
					var reader = new StreamReader(stream);
					var json = reader.ReadToEnd();
					value = JsonConvert.DeserializeObject<T>(json);

					if (validate(value))
					{
						value = update(value);
						json = JsonConvert.SerializeObject(value, Formatting.Indented);
						stream.SetLength(0);
						var writer = new StreamWriter(stream);
						writer.Write(json);
						writer.Flush();
					}
					else
					{
						return false;
					}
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
			// Cancels only a fetch that is still running; a later Wait that finds it unfinished
			// then throws.
			if (m_StartupTimeTask.IsCompleted == false)
			{
				m_CancellationTokenSource.Cancel();
			}
		}
	}
}
