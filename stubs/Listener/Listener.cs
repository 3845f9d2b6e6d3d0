// Stand-in for the TranSec listener of a receiving machine, a program not in this repository.
// It listens on TCP port 25000, answers KEY_REQUEST with the public blob of the persisted key
// "TranSecSignature", and saves what SendFile sends next as "<file name>.trans", laid out as
// DecryptMethods reads it. Start: dotnet run --project stubs/Listener -- <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace TranSec
{
    public static class Listener
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            var server = new TcpListener(IPAddress.Any, 25000);
            server.Start();
            Console.WriteLine("Listening on port 25000, saving into " + Path.GetFullPath(folder));
            while (true)
            {
                using (var client = server.AcceptTcpClient())
                {
                    try
                    {
                        Console.WriteLine("Saved " + Receive(client.GetStream(), folder));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            }
        }

        private static string Receive(NetworkStream stream, string folder)
        {
            var reader = new BinaryReader(stream);
            reader.ReadBytes(Encoding.ASCII.GetByteCount(RequestType.KEY_REQUEST));
            using (var pair = CngKey.Exists(@"TranSecSignature", CngProvider.MicrosoftSoftwareKeyStorageProvider)
                ? CngKey.Open(@"TranSecSignature")
                : CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, @"TranSecSignature", new CngKeyCreationParameters { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider }))
            {
                stream.Write(pair.Export(CngKeyBlobFormat.EccPublicBlob));
            }
            reader.ReadByteString(reader.ReadInt32());
            var fileName = reader.ReadByteString(reader.ReadInt32());
            var password = reader.ReadByteString(reader.ReadInt32());
            var senderKey = reader.ReadBytes(reader.ReadInt32());
            reader.ReadInt32();
            var path = Path.Combine(folder, Path.GetFileName(fileName) + ".trans");
            using (var writer = new BinaryWriter(File.Create(path + ".part")))
            {
                writer.WriteString(fileName);
                writer.WriteString(password);
                writer.Write(senderKey.Length);
                writer.Write(senderKey);
                stream.CopyTo(writer.BaseStream);
            }
            File.Move(path + ".part", path, true);
            return path;
        }
    }
}
