/*
 * Provides a reversible one-step shift for strings and byte arrays, which the sender applies to
 * the password field and the receiver undoes. It also holds the socket exchange that fetches the
 * receiver's public key.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Text;

namespace TranSec
{
    public class KeyHandler
    {
        #region Methods

        /// <summary>
        /// Adds 1 to each UTF-16 code unit, so 'abc' becomes 'bcd'; DecHomomorphic below reverses
        /// it.
        /// </summary>
        public static string IncHomomorphic(string data)
        {
            var builder = new StringBuilder();
            foreach (var element in data)
            {
                builder.Append((char)(element + 1));
            }
            return builder.ToString();
        }

        public static string DecHomomorphic(string data)
        {
            var builder = new StringBuilder();
            foreach (var element in data)
            {
                builder.Append((char)(element - 1));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Byte version of the shift, where 255 wraps to 0, so {0x41, 0xFF} becomes {0x42, 0x00}.
        /// </summary>
        public static byte[] IncHomomorphic(byte[] data)
        {
            var result = new byte[data.Length];
            var i = -1;
            foreach (var element in data)
            {
                if (element == 255)
                {
                    result[++i] = 0;
                    continue;
                }
                result[++i] = (byte)(element + 1);
            }
            return result;
        }

        /// <summary>
        /// Inverse of the byte shift: 0 wraps back to 255, so the two calls round-trip every array.
        /// </summary>
        public static byte[] DecHomomorphic(byte[] data)
        {
            var result = new byte[data.Length];
            var i = -1;
            foreach (var element in data)
            {
                if (element == 0)
                {
                    result[++i] = 255;
                    continue;
                }
                result[++i] = (byte)(element - 1);
            }
            return result;
        }

        /// <summary>
        /// Communicates with the receiver and asks him to send his public key. Returns it as a byte array.
        /// </summary>
        /// <param name="socket">The socket with reference to the reciever</param>
        /// <param name="bw">Progress reporting object</param>
        public static byte[] RequestDestinationPublicKey(Socket socket, BackgroundWorker bw)
        {
            try
            {
                var buffer = new byte[1024];
                // The request goes out as ASCII bytes, and the reply is taken from a single
                // Receive of at most 1024 bytes.
                socket.Send(Encoding.ASCII.GetBytes(RequestType.KEY_REQUEST));
                bw.ReportProgress(17);
                var keyBuffer = new byte[socket.Receive(buffer)];
                bw.ReportProgress(18);
                // Only the bytes actually received are copied, so the result is sized to the key
                // blob, for example 72 bytes for a P-256 public blob.
                Array.Copy(buffer, keyBuffer, keyBuffer.Length);
                return keyBuffer;

            }
            catch (Exception ex)
            {
                // LogException rethrows after logging, so the error reaches the caller.
                SendMethods.LogException(ex);
            }
            return null;
        }

        #endregion Methods
    }
}
