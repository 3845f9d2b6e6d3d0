/*
 * Finds hosts on the local network and sends one file over TCP, encrypted with AES under a key
 * agreed by elliptic-curve Diffie-Hellman. The agreement uses a fresh sender key pair and a public
 * key that the receiver returns on the same socket. SendFile builds a header in memory and opens
 * the connection into the shared static sender socket; GetKeys then uses that socket for the key
 * request, so the connection must exist first. Files under 1,024,000 bytes are encrypted whole in
 * memory and sent in 1024-byte packets, while larger files are encrypted as they are streamed. Any
 * failure is written to a log by LogException, which then rethrows it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace TranSec
{
    public class SendMethods
    {
        #region Properties

        /// <summary>
        /// Each read reruns 'net view', clears and refills the same collection instance, and
        /// appends \\localhost last, so bindings see the update in place.
        /// </summary>
        public static ObservableCollection<ReceiverNetStats> AvailableHosts
        {
            get
            {
                var netView = new Process();
                netView.StartInfo.FileName = @"net.exe";
                netView.StartInfo.CreateNoWindow = true;
                netView.StartInfo.Arguments = "view";
                netView.StartInfo.RedirectStandardOutput = true;
                netView.StartInfo.UseShellExecute = false;
                netView.StartInfo.RedirectStandardError = true;
                netView.Start();
                var output = new StreamReader(netView.StandardOutput.BaseStream, netView.StandardOutput.CurrentEncoding);
                string line = "";
                if (availableHosts == null)
                {
                    availableHosts = new ObservableCollection<ReceiverNetStats>();
                }
                availableHosts.Clear();
                while ((line = output.ReadLine()) != null)
                {
                    // Only host lines start with a backslash; TrimEnd drops trailing padding, so
                    // '\\PC1   ' becomes '\\PC1'.
                    if (line.StartsWith(@"\"))
                    {
                        availableHosts.Add(new ReceiverNetStats { SystemName = line.TrimEnd() });
                    }
                }
                output.Close();
                netView.Close();
                availableHosts.Add(new ReceiverNetStats { SystemName = @"\\localhost" });
                return availableHosts;
            }
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Connection shared by SendFile and GetKeys, set by RequestConnection before any key
        /// request is made.
        /// </summary>
        private static Socket sender;
        private static ObservableCollection<ReceiverNetStats> availableHosts;

        #endregion Fields

        #region Methods

        /// <summary>
        /// destinationHost must carry the two-backslash prefix that AvailableHosts gives, because
        /// Substring(2) removes it. The header is built in memory first so that the sender key and
        /// the packet count can be added before it is sent in one piece.
        /// </summary>
        public static void SendFile(string path, string fileName, int portNumber, string destinationHost, BackgroundWorker bw, string password = null)
        {
            FileStream sFile = null;
            try
            {
                sFile = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var memStream = new MemoryStream();
                var headWriter = new BinaryWriter(memStream);
                headWriter.WriteString(RequestType.INCOMING_DATA_HEADER);
                headWriter.WriteString(fileName);
                if (password != null)
                {
                    headWriter.WriteString(KeyHandler.IncHomomorphic(password));
                }
                else
                {
                    // A null password is written as a zero Int32, which reads back as an empty
                    // length-prefixed string.
                    headWriter.Write(0);
                }
                bw.ReportProgress(5);
                sender = RequestConnection(destinationHost.Substring(2), portNumber);
                bw.ReportProgress(10);
                // Files under 1,024,000 bytes are encrypted whole in memory; larger ones are
                // encrypted while being written to the socket.
                if (sFile.Length < 1024000)
                {
                    // EncryptOnce also appends the sender public key to the header, and it returns
                    // the IV followed by the ciphertext.
                    var encryptedData = EncryptOnce(sFile, headWriter, ref bw);
                    int n = encryptedData.Length / 1024;
                    int m = encryptedData.Length % 1024;
                    // The packet count rounds up: 2576 encrypted bytes give n = 2, m = 528 and a
                    // count of 3.
                    headWriter.Write(n + ((m == 0) ? (0) : (1)));
                    bw.ReportProgress(20);
                    var head = new byte[memStream.Length];
                    memStream.Seek(0, SeekOrigin.Begin);
                    memStream.Read(head, 0, head.Length);
                    memStream.Close();
                    headWriter.Close();
                    // The header goes first, then n full 1024-byte packets, then the m-byte
                    // remainder.
                    sender.Send(head);
                    memStream.Close();
                    headWriter.Close();
                    var packet = new byte[1024];
                    for (int i = 0; i < n; i++)
                    {
                        Array.Copy(encryptedData, i * 1024, packet, 0, 1024);
                        sender.Send(packet);
                    }
                    packet = new byte[m];
                    Array.Copy(encryptedData, n * 1024, packet, 0, m);
                    sender.Send(packet);
                    // Shutting down the send side marks the end of the data for the receiver.
                    sender.Shutdown(SocketShutdown.Send);
                    sender.Close();
                }
                else
                {
                    // The NetworkStream owns the socket, so closing the stream in EncryptAndStream
                    // also closes the connection.
                    var senderStream = new NetworkStream(sender, true);
                    CngKey senderPair = null;
                    byte[] destKeyBlob = null;
                    try
                    {
                        destKeyBlob = GetKeys(ref senderPair, ref bw);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                    // The sender's public half goes into the header so that the receiver can
                    // derive the same AES key.
                    var senderKey = senderPair.Export(CngKeyBlobFormat.EccPublicBlob);
                    headWriter.Write(senderKey.Length);
                    headWriter.Write(senderKey);
                    int n = (int)(sFile.Length / 1024);
                    int m = (int)(sFile.Length % 1024);
                    // Here the count is taken from the plaintext length, rounded up to whole
                    // 1024-byte packets.
                    headWriter.Write(n + ((m == 0) ? (0) : (1)));
                    var head = new byte[memStream.Length];
                    memStream.Seek(0, SeekOrigin.Begin);
                    memStream.Read(head, 0, head.Length);
                    memStream.Close();
                    headWriter.Close();
                    sender.Send(head);
                    EncryptAndStream(sFile, senderStream, bw, senderPair, destKeyBlob);
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                // sFile may still be null if File.Open failed.
                if (sFile != null)
                {
                    sFile.Close();
                }
            }
        }

        /// <summary>
        /// Reads the whole file, gets a fresh key pair and the receiver's key, and writes the
        /// sender key into the header as a length-prefixed blob. For a 1000-byte file, PKCS7
        /// padding gives 1008 bytes of ciphertext, and the 16-byte IV brings the total to 1024.
        /// </summary>
        private static byte[] EncryptOnce(Stream data, BinaryWriter headWriter, ref BackgroundWorker bw)
        {
            var dataBytes = new byte[data.Length];
            data.Seek(0, SeekOrigin.Begin);
            data.Read(dataBytes, 0, dataBytes.Length);
            CngKey senderKeys = null;
            byte[] encryptedData = null;
            byte[] destKeyBlob = null;
            byte[] senderKey = null;
            try
            {
                destKeyBlob = GetKeys(ref senderKeys, ref bw);
                senderKey = senderKeys.Export(CngKeyBlobFormat.EccPublicBlob);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            headWriter.Write(senderKey.Length);
            headWriter.Write(senderKey);
            using (var generatedKey = new ECDiffieHellmanCng(senderKeys))
            {
                using (var pubKeys = CngKey.Import(destKeyBlob, CngKeyBlobFormat.EccPublicBlob))
                {
                    using (var encryptProvider = new AesCryptoServiceProvider())
                    {
                        // Both ends use ECDiffieHellmanCng's default key derivation, so each
                        // arrives at the same AES key from its own private key and the other
                        // side's public key.
                        encryptProvider.Key = generatedKey.DeriveKeyMaterial(pubKeys);
                        encryptProvider.GenerateIV();
                        encryptProvider.Padding = PaddingMode.PKCS7;

                        using (var transform = encryptProvider.CreateEncryptor())
                        {
                            using (var memStream = new MemoryStream())
                            {
                                var outputStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write);

                                // The IV goes straight into the memory stream, unencrypted, ahead
                                // of the ciphertext.
                                memStream.Write(encryptProvider.IV, 0, encryptProvider.IV.Length);
                                outputStream.Write(dataBytes, 0, dataBytes.Length);
                                if (!outputStream.HasFlushedFinalBlock)
                                {
                                    // FlushFinalBlock writes the padded last block; ToArray must
                                    // come after it, or the tail would be missing.
                                    outputStream.FlushFinalBlock();
                                }

                                encryptedData = memStream.ToArray();

                                outputStream.Close();
                                memStream.Close();
                            }
                        }
                        encryptProvider.Clear();
                    }
                }
            }
            return encryptedData;
        }

        /// <summary>
        /// Creates an unnamed, and so ephemeral, P-256 key pair, returned through senderPair. It
        /// then asks the receiver for its public key over the shared sender socket, which must
        /// already be connected.
        /// </summary>
        private static byte[] GetKeys(ref CngKey senderPair, ref BackgroundWorker bw)
        {
            bw.ReportProgress(12);
            senderPair = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256);
            bw.ReportProgress(14);
            byte[] destKeyBlob = KeyHandler.RequestDestinationPublicKey(sender, bw);
            bw.ReportProgress(19);
            return destKeyBlob;
        }

        /// <summary>
        /// Encrypts the file in 1024-byte chunks directly into the network stream, then closes the
        /// source, the cipher stream and the network stream, and with it the socket.
        /// </summary>
        private static void EncryptAndStream(FileStream source, NetworkStream destStream, BackgroundWorker bw, CngKey senderPair, byte[] destRawKey)
        {
            using (var generatedKey = new ECDiffieHellmanCng(senderPair))
            {
                using (var destPubKey = CngKey.Import(destRawKey, CngKeyBlobFormat.EccPublicBlob))
                {
                    using (var encryptProvider = new AesCryptoServiceProvider())
                    {
                        encryptProvider.Key = generatedKey.DeriveKeyMaterial(destPubKey);
                        encryptProvider.GenerateIV();
                        encryptProvider.Padding = PaddingMode.PKCS7;

                        using (var transform = encryptProvider.CreateEncryptor())
                        {
                            var inputStream = new CryptoStream(destStream, transform, CryptoStreamMode.Write);
                            inputStream.Write(encryptProvider.IV, 0, encryptProvider.IV.Length);
                            int n = (int)(source.Length / 1024);
                            int m = (int)(source.Length % 1024);
                            var currentBuffer = new byte[1024];
                            source.Seek(0, SeekOrigin.Begin);
                            int counter = 0;
                            for (int i = 0; i < n; i++)
                            {
                                source.Read(currentBuffer, 0, currentBuffer.Length);
                                inputStream.Write(currentBuffer, 0, currentBuffer.Length);
                                // Progress is reported every 5000 chunks, about 5 MB, scaled into
                                // the range 20 to 100, so chunk 5000 of 20000 reports 40. Each
                                // report pauses for 50 ms.
                                if (counter % 5000 == 0)
                                {
                                    int progress = (int)(20 + ((double)i / n * 80));
                                    bw.ReportProgress(progress);
                                    Thread.Sleep(50);
                                }
                                counter++;
                            }
                            // The last partial chunk of m bytes reuses the front of the buffer.
                            if (m > 0)
                            {
                                source.Read(currentBuffer, 0, m);
                                inputStream.Write(currentBuffer, 0, m);
                            }

                            if (!inputStream.HasFlushedFinalBlock)
                            {
                                // Writes the final PKCS7-padded block before the streams are
                                // closed.
                                inputStream.FlushFinalBlock();
                            }
                            destStream.Flush();
                            inputStream.Close();
                            destStream.Close();
                        }
                        encryptProvider.Clear();
                    }
                }
            }
            source.Close();
        }

        /// <summary>
        /// Appends the time, message and stack trace to error.log in
        /// Documents\TransSecListenerErrors, creating the folder and file on first use. It then
        /// rethrows the same exception, so callers that catch it still stop.
        /// </summary>
        public static void LogException(Exception ex)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TransSecListenerErrors";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                File.Create(path + "\\error.log").Close();
            }
            StreamWriter logger = new StreamWriter(path + "\\error.log", true);
            logger.BaseStream.Seek(0, SeekOrigin.End);
            logger.WriteLine();
            logger.WriteLine();
            logger.WriteLine(DateTime.Now.ToString());
            logger.WriteLine();
            logger.WriteLine();
            logger.WriteLine(@"----------------------------------------------");
            logger.WriteLine();
            logger.WriteLine();
            logger.WriteLine(ex.Message);
            logger.WriteLine();
            logger.WriteLine();
            logger.WriteLine(ex.StackTrace);
            logger.Close();
            throw ex;
        }

        /// <summary>
        /// Establishes a TCP/IP connection with the reciever and returns socket to sending progam.
        /// </summary>
        /// <param name="hostname">Name of the host which will receive the data.</param>
        /// <param name="port">Port on which the host will be listening.</param>
        public static Socket RequestConnection(string hostname, int port)
        {
            try
            {
                // A code-access permission for outbound TCP is demanded; a failure is logged, and
                // LogException rethrows it.
                var permissions = new SocketPermission(System.Security.Permissions.PermissionState.None);
                permissions.AddPermission(NetworkAccess.Connect, TransportType.Tcp, "", 25000);
                permissions.Demand();
                permissions.Assert();
            }
            catch (Exception ex)
            {
                LogException(ex);
                return null;
            }

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                var hostEntry = System.Net.Dns.GetHostEntry(hostname);
                // Uses the first IPv4 address from DNS, to match the InterNetwork socket; First
                // throws if the host has no IPv4 address.
                var destEndpoint = new System.Net.IPEndPoint(hostEntry.AddressList.Where(addy => addy.AddressFamily == AddressFamily.InterNetwork).First(), port);
                socket.Connect(destEndpoint);
            }
            catch
            {
                socket.Close();
                throw;
            }
            return socket;
        }

        #endregion Methods
    }
}
