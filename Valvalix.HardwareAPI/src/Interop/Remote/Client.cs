/*
 * Serializes an event to JSON in one reused in-memory buffer, posts it to a remote host and prints
 * the reply to the console. Hello supplies the body through the WriteHello extension. PostAsync
 * holds a lock while writing because the buffer, stream and writers are shared across calls. It
 * sends without waiting, and HandleResponse logs the outcome later.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Valvalix.HardwareAPI.Interop.Remote
{
	class Client
	{
		Uri m_Hostname;
		object m_Mutex;
		HttpClient m_HttpClient;
		Encoding m_Encoding;
		/// <summary>
		/// Backing store for each request body. The MemoryStream over it cannot grow, so a body
		/// past 4096 bytes makes the write throw.
		/// </summary>
		byte[] m_Buffer;
		MemoryStream m_Stream;
		StreamWriter m_StreamWriter;
		JsonTextWriter m_JsonTextWriter;

		public Client(string hostname)
		{
			m_Hostname = new Uri(hostname);
			m_Mutex = new object();
			m_HttpClient = new HttpClient();
			// UTF-8 without a preamble, so no byte order mark is written ahead of the JSON body.
			m_Encoding = new UTF8Encoding(false);
			m_Buffer = new byte[4096];
			m_Stream = new MemoryStream(m_Buffer);
			m_StreamWriter = new StreamWriter(m_Stream, m_Encoding);
			m_JsonTextWriter = new JsonTextWriter(m_StreamWriter);
		}

		void HandleResponse(System.Threading.Tasks.Task<HttpResponseMessage> t)
		{
			// Result is read only after a run to completion, because reading it after a fault or
			// cancel would throw.
			if (t.IsCompleted && t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
			{
				if (t.Result.IsSuccessStatusCode)
				{
					t.Result.Content.ReadAsStringAsync().ContinueWith(t2 =>
					{
						// Round-trips the body through Json.NET only to re-indent it for the
						// console.
						var content = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(t2.Result), Formatting.Indented);
						Console.WriteLine(string.Format("{0}: {1}\n{2}", t.Result.StatusCode, t.Result.Content.Headers.ContentType, content));
					});
				}
				else
				{
					Console.WriteLine(string.Format("{0}: {1}", t.Result.StatusCode, t.Result.ReasonPhrase));
				}
			}
			else
			{
				Console.WriteLine("Post task did not complete successfully.");
			}
		}

		void PostAsync(string relativePath, Action write)
		{
			// A relative path is resolved against m_Hostname by Uri rules, so the base should end
			// with a slash or its last segment is replaced instead of extended.
			var url = new Uri(m_Hostname, relativePath);
			lock (m_Mutex)
			{
				// The buffer is rewound rather than cleared. The length is later taken from
				// Position, so bytes left over from a longer earlier body are ignored.
				m_Stream.Position = 0;
				try
				{
					write();
					// Flush pushes text still buffered in the StreamWriter into m_Buffer before
					// its length is read below.
					m_JsonTextWriter.Flush();
				}
				catch
				{
					// A throw leaves the writers mid-object with unsent text buffered, so new ones
					// take their place and the next post starts clean.
					m_StreamWriter = new StreamWriter(m_Stream, m_Encoding);
					m_JsonTextWriter = new JsonTextWriter(m_StreamWriter);
					throw;
				}
				// The body is copied out of m_Buffer while still inside the lock, so the next call
				// can overwrite the buffer while this request is in flight.
				var content = new StringContent(Encoding.UTF8.GetString(m_Buffer, 0, (int)m_Stream.Position), m_Encoding, ContentType.APPLICATION_JSON);
				m_HttpClient.PostAsync(url, content).ContinueWith(HandleResponse);
			}
		}

		public void Hello(object sender, byte responseHeaderCode, DeviceInfo deviceInfo, string deviceAddress, Internal.DeviceInfoSource source, ExtendedDeviceInfo? deviceInfoExt, bool isAvailable)
		{
			PostAsync("hello", () =>
			{
				m_JsonTextWriter.WriteHello(sender, responseHeaderCode, deviceInfo, deviceAddress, source, deviceInfoExt, isAvailable);
			});
		}
	}
}
