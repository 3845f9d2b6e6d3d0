/*
 * Tests a full round trip over TCP. The Listener stub runs on a background thread, and the static
 * constructor waits until port 25000 accepts connections. Send writes a read-only file, sends it
 * to \\localhost, waits for the listener's .trans file and hands it to DecryptMethods.FileDec. The
 * tests then read the name and password and decrypt, in that order. A further test sends to a port
 * nobody listens on and checks that the error is logged.
 */
extern alias Listener;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TranSec.Tests
{
    public class SendAndDecryptTests
    {
        /// <summary>
        /// One temp folder per run, shared by the listener's saved .trans files and the outgoing
        /// copies Send writes.
        /// </summary>
        private static readonly string Folder = Directory.CreateTempSubdirectory("transec").FullName;

        static SendAndDecryptTests()
        {
            var folder = Folder;
            // Background thread, so the endless loop in Main doesn't keep the test process alive.
            new Thread(() => Listener::TranSec.Listener.Main(new[] { folder })) { IsBackground = true }.Start();
            // Polls every 50 ms with no timeout, so the first send doesn't race the listener's
            // Start.
            while (!IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(end => end.Port == 25000))
            {
                Thread.Sleep(50);
            }
        }

        private static void Send(string fileName, byte[] content, string password, int port = 25000)
        {
            var path = Path.Combine(Folder, "out-" + fileName);
            File.WriteAllBytes(path, content);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            try
            {
                SendMethods.SendFile(path, fileName, port, @"\\localhost", new BackgroundWorker { WorkerReportsProgress = true }, password);
            }
            finally
            {
                // sent or not, the file is released again
                File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None).Close();
            }
            var received = Path.Combine(Folder, fileName + ".trans");
            // Waits up to 200 × 50 ms = 10 s; the listener renames from .part only after the
            // stream ends, so an existing file is complete.
            for (int i = 0; i < 200 && !File.Exists(received); i++)
            {
                Thread.Sleep(50);
            }
            DecryptMethods.FileDec = File.OpenRead(received);
        }

        private static byte[] Decrypted(string fileName)
        {
            DecryptMethods.DecryptFile();
            return File.ReadAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TranSecReceived" + $"\\{fileName}");
        }

        [Fact]
        public void SmallReadOnlyFileWithPasswordComesBackWithNamePasswordAndBytes()
        {
            var content = new byte[3000];
            new Random(1).NextBytes(content);
            Send("smäll.bin", content, "s3cret!");

            Assert.Equal("smäll.bin", DecryptMethods.ExtractFileName());
            Assert.Equal("s3cret!", DecryptMethods.CheckForPassword());
            Assert.Equal(content, Decrypted("smäll.bin"));
        }

        [Fact]
        public void LargeFileIsStreamedWithoutPassword()
        {
            var content = new byte[1024000 + 300];
            new Random(2).NextBytes(content);
            Send("large.bin", content, null);

            Assert.Equal("large.bin", DecryptMethods.ExtractFileName());
            // A null password comes back as an empty string.
            Assert.Equal("", DecryptMethods.CheckForPassword());
            Assert.Equal(content, Decrypted("large.bin"));
        }

        [Fact]
        public void SendingWhereNothingListensThrowsAndLogs()
        {
            // Port 0 lets the OS pick a free port; stopping releases it before Send connects.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var log = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TransSecListenerErrors" + "\\error.log";
            // Remembers the log's length (0 if absent) so only text appended by this send is
            // searched.
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;

            var ex = Assert.Throws<SocketException>(() => Send("nowhere.bin", new byte[10], null, port));

            Assert.Contains(ex.Message, File.ReadAllText(log).Substring(logged));
        }
    }
}
