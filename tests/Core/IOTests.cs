/*
 * Exercises the IO helpers against the real file system and a loopback TCP listener. It covers
 * cache rewrites, the file utilities' open options, folder cleaning and folder creation, the
 * property-list formatter's overloads, and ClientSocketStream's writes, reads, end of stream and
 * failure to connect. File tests work under a per-instance temporary folder that Dispose removes;
 * xUnit builds a new instance for each test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Valvalix.HardwareAPI.Internal.Caching;
using Valvalix.IO;
using Valvalix.IO.Formatting;
using Valvalix.IO.Sockets;
using Xunit;

namespace Valvalix.Tests.Core
{
    public class IOTests : IDisposable
    {
        sealed class AsciiWriter : IStreamWriter<string>
        {
            public void Write(in string data, in Stream stream) => stream.Write(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// The Guid "N" format gives 32 hex digits with no hyphens, so each instance gets a folder
        /// of its own.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "valvalix-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_Dir)) Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void Cache_RewritingAShorterFile_LeavesNoOldBytes()
        {
            // Cache.OpenWrite opens with OpenFileOptions.Write | EnsureDirectoryExists.
            var top = "valvalix-tests-" + Guid.NewGuid().ToString("N");
            var key = Cache.CombineKeys(top, "nested", "entry");
            try
            {
                Cache.WriteText(key, "a much longer first text");
                Cache.WriteText(key, "short");
                // The second, shorter text must be all that is left, with no tail of the longer
                // first one.
                Assert.Equal("short", File.ReadAllText(Cache.GetPath(key, CacheFileType.Text)));
            }
            finally { Directory.Delete(Path.Combine(Cache.GetRoot(), top), true); }
        }

        [Theory]
        [InlineData(OpenFileOptions.DeleteExisting, "XY")]
        [InlineData((OpenFileOptions)0, "XYcdef")] // without DeleteExisting the old tail stays
        public void StreamWriterExtensions_TruncatesOnlyWithDeleteExisting(OpenFileOptions options, string expected)
        {
            Directory.CreateDirectory(m_Dir);
            var path = Path.Combine(m_Dir, "f.txt");
            File.WriteAllText(path, "abcdef");

            // Writing XY over abcdef: with DeleteExisting the file is cut down to XY; without it
            // only the first two bytes are replaced, giving XYcdef.
            new AsciiWriter().Write("XY", path, options);

            Assert.Equal(expected, File.ReadAllText(path));
        }

        [Fact]
        public void CleanDirectory_DeletesTheFilesUnderThePathOnly()
        {
            var inner = Path.Combine(m_Dir, "inner");
            Directory.CreateDirectory(Path.Combine(inner, "sub"));
            File.WriteAllText(Path.Combine(m_Dir, "beside.txt"), "x");
            File.WriteAllText(Path.Combine(inner, "f.txt"), "x");
            File.WriteAllText(Path.Combine(inner, "sub", "g.txt"), "x");

            // Cleaning inner removes its own files but keeps the file in its sub folder and the
            // file beside it.
            FileUtility.CleanDirectory(inner);

            Assert.True(File.Exists(Path.Combine(m_Dir, "beside.txt")));
            Assert.False(File.Exists(Path.Combine(inner, "f.txt")));
            Assert.True(File.Exists(Path.Combine(inner, "sub", "g.txt")));
        }

        [Fact]
        public void OpenWrite_CreatesMissingFoldersOnlyWithCreateDirectories()
        {
            var path = Path.Combine(m_Dir, "a", "b", "f.bin");

            // Without CreateDirectories, the missing folders a and b make the open fail even with
            // DeleteExisting set.
            Assert.Throws<DirectoryNotFoundException>(() => FileUtility.OpenWrite(path, OpenFileOptions.DeleteExisting));
            using (var stream = FileUtility.OpenWrite(path, OpenFileOptions.CreateDirectories)) stream.WriteByte(1);
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void PropertyListFormatter_DefaultsAndSeparatorOverload_OnlyNullFallsBack()
        {
            // A null value prints as nothing after its name, and no entries give just the
            // brackets.
            Assert.Equal("(id: 7, name: )", PropertyListFormatter.Format(("id", 7), ("name", null)));
            Assert.Equal("()", PropertyListFormatter.Format());
            Assert.Equal("[a=1 | b=2]", PropertyListFormatter.Format(" | ", p => p.name + "=" + p.value, "[", "]", ("a", 1), ("b", 2)));
            Assert.Equal("a: 1, b: 2", PropertyListFormatter.Format(", ", null, "", "", ("a", 1), ("b", 2)));
            // A null separator, formatter and brackets fall back to ", ", "name: value", "(" and
            // ")", while empty brackets, as in the call above, are kept as given.
            Assert.Equal("(a: 1, b: 2)", PropertyListFormatter.Format((string)null, null, null, null, ("a", 1), ("b", 2)));
        }

        [Fact]
        public void PropertyListFormatter_IndentForms_PutEachLaterEntryOnAnIndentedLine()
        {
            // Indenting by two copies of a two-space string puts four spaces, after a \n, before
            // every entry after the first; the char form repeats its char the same way.
            Assert.Equal("a: 1\n    b: 2", PropertyListFormatter.Format("  ", 2, null, "", "", ("a", 1), ("b", 2)));
            Assert.Equal("{a: 1\n\tb: 2}", PropertyListFormatter.Format('\t', 1, null, "{", "}", ("a", 1), ("b", 2)));
            // A negative repeat count is refused in both forms.
            Assert.Throws<ArgumentOutOfRangeException>(() => PropertyListFormatter.Format("  ", -1, null, "", "", ("a", 1)));
            Assert.Throws<ArgumentOutOfRangeException>(() => PropertyListFormatter.Format(' ', -1, null, "", "", ("a", 1)));
        }

        [Fact]
        public void ClientSocketStream_ExchangesBytesWithALoopbackListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var accept = listener.AcceptTcpClientAsync();
                // The constructor connects to the port, and the pending accept then completes with
                // the peer's end.
                var client = new ClientSocketStream(port);
                using var peer = accept.Result;
                var peerStream = peer.GetStream();
                Assert.True(client.CanRead && client.CanWrite);

                // Offset 1 and count 3 send only 1, 2, 3 and leave out the 9.
                client.Write(new byte[] { 9, 1, 2, 3 }, 1, 3);
                var got = new byte[3];
                peerStream.ReadExactly(got);
                Assert.Equal(new byte[] { 1, 2, 3 }, got);

                // One Read returns at most 1024 bytes, copied at the offset given.
                var sent = new byte[1500];
                new Random(1).NextBytes(sent);
                peerStream.Write(sent);
                var buffer = new byte[2001];
                int total = 0, n;
                while (total < sent.Length)
                {
                    // The loop adds up partial reads of the 1500 bytes, and a zero-byte read would
                    // fail the range check rather than spin.
                    Assert.InRange(n = client.Read(buffer, 1 + total, 2000 - total), 1, 1024);
                    total += n;
                }
                Assert.Equal(sent, buffer[1..1501]);

                peer.Close();
                Assert.Equal(0, client.Read(buffer, 0, 10)); // end of stream when the peer closes
                client.Dispose();
                Assert.False(client.CanRead);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void ClientSocketStream_WithoutListener_WrapsTheSocketError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port number with no listener, so the connect is
            // refused.
            listener.Stop();

            var ex = Assert.Throws<Exception>(() => new ClientSocketStream(port));
            // The constructor wraps the SocketException in a plain Exception instead of letting it
            // through.
            Assert.IsType<SocketException>(ex.InnerException);
        }
    }
}
