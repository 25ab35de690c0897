using System;
using System.IO;

namespace Privobex.Agents.Commands
{
    /// <summary>
    /// A new agent version: gzip-compressed assemblies for a new version folder, and extensions to
    /// write, or to remove when they come with no data.
    /// </summary>
    internal sealed class UpdateAgentCommand
    {
        public UpdateAgentFile[] Assemblies { get; set; }
        public UpdateAgentFile[] Extensions { get; set; }

        /// <summary>
        /// Reads the assemblies, then the extensions: each a count (Int32), then per file its name,
        /// last write time (UTC, DateTime.ToBinary), data length (Int32) and data.
        /// </summary>
        public static UpdateAgentCommand Read(BinaryReader reader)
        {
            return new UpdateAgentCommand { Assemblies = ReadFiles(reader), Extensions = ReadFiles(reader) };
        }

        private static UpdateAgentFile[] ReadFiles(BinaryReader reader)
        {
            var files = new UpdateAgentFile[reader.ReadInt32()];
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = new UpdateAgentFile
                {
                    Name = reader.ReadString(),
                    LastWriteTime = DateTime.FromBinary(reader.ReadInt64()),
                    Data = new MemoryStream(reader.ReadBytes(reader.ReadInt32()))
                };
            }

            return files;
        }
    }

    internal sealed class UpdateAgentFile
    {
        public string Name { get; set; }
        public Stream Data { get; set; }
        public DateTime LastWriteTime { get; set; }
    }
}
