using System.IO;

namespace Privobex.Serialization
{
    internal static class BinaryExtensions
    {
        /// <summary>
        /// Writes a presence byte, then the string when there is one.
        /// </summary>
        public static void WriteNullableString(this BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }
        public static string ReadNullableString(this BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;
    }
}
