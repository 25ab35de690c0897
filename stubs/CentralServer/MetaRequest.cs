/*
 * Stand-in for the central server's meta commands: builds the data of a command that awaits a
 * reply, and reads the reply.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Privobex.Agents;
using Privobex.Serialization;

namespace Privobex.Stubs
{
    public static class MetaRequest
    {
        /// <summary>
        /// A request that awaits a reply: the flag byte 1, a new message id, then the payload.
        /// </summary>
        public static byte[] Create(Action<BinaryWriter> writePayload)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data, new UTF8Encoding(false));
            writer.Write((byte)1);
            writer.Write(Guid.NewGuid().ToByteArray());
            writePayload(writer);
            return data.ToArray();
        }

        public static void WriteContext(BinaryWriter writer, byte product, string instanceId, bool isolated = false, string userName = null)
        {
            writer.Write(product);
            writer.WriteNullableString(instanceId);
            writer.Write(isolated);
            writer.WriteNullableString(userName);
            writer.WriteNullableString(null);
        }

        /// <summary>
        /// The update command's payload: every file of the folder as a gzip-compressed assembly,
        /// the program named programFile installed as the product's worker executable.
        /// </summary>
        public static void WriteUpdate(BinaryWriter writer, byte product, string instanceId, string folder, string programFile)
        {
            writer.Write(product);
            writer.WriteNullableString(instanceId);
            var files = Directory.GetFiles(folder);
            writer.Write(files.Length);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file) == programFile ? ((AgentType)product) + ".Agent.exe" : Path.GetFileName(file);
                var compressed = new MemoryStream();
                using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, true))
                    gzip.Write(File.ReadAllBytes(file));

                writer.Write(name);
                writer.Write(File.GetLastWriteTimeUtc(file).ToBinary());
                writer.Write((int)compressed.Length);
                writer.Write(compressed.ToArray());
            }

            writer.Write(0);
        }

        /// <summary>
        /// Describes a reply: its message id, then OK and the result bytes, or the error.
        /// </summary>
        public static string Describe(byte[] reply, bool text = false)
        {
            var reader = new BinaryReader(new MemoryStream(reply), new UTF8Encoding(false));
            var id = new Guid(reader.ReadBytes(16));
            if (reader.ReadByte() == 0)
                return $"{id} OK {(text ? reader.ReadString() : Convert.ToHexString(reply.Skip(17).ToArray()))}";

            return $"{id} error {reader.ReadString()}: {reader.ReadString()}";
        }
    }
}
