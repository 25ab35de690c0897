using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.Agents
{
    /// <summary>
    /// The agent's settings, read from PrivobexAgent.json beside the program.
    /// </summary>
    internal sealed class AgentServerConfig
    {
        private static AgentServerConfig instance;

        public static AgentServerConfig Instance
        {
            get => instance ??= Load(Path.Combine(AppContext.BaseDirectory, "PrivobexAgent.json"));
            set => instance = value;
        }

        public AgentListenerConfig Listener { get; set; } = new AgentListenerConfig();
        public List<AgentConnectionConfig> Connections { get; set; } = new List<AgentConnectionConfig>();
        public string OtterRootPath { get; set; }
        public string BuildMasterRootPath { get; set; }

        public static AgentServerConfig Load(string fileName)
        {
            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(), new IPAddressConverter() } };
            return JsonSerializer.Deserialize<AgentServerConfig>(File.ReadAllText(fileName), options);
        }

        private sealed class IPAddressConverter : JsonConverter<IPAddress>
        {
            public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => IPAddress.Parse(reader.GetString());
            public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
        }
    }

    internal sealed class AgentListenerConfig
    {
        public bool Enabled { get; set; }
        public IPAddress Address { get; set; } = IPAddress.Loopback;
        public int Port { get; set; }
        /// <summary>
        /// Seconds a client has to complete its handshake.
        /// </summary>
        public int HandshakeTimeout { get; set; } = 10;
        public int MaxConcurrentHandshakes { get; set; } = 4;
        public List<IPAddress> AllowedAddresses { get; set; } = new List<IPAddress>();
        public AgentEncryptionMode EncryptionMode { get; set; }
        public byte[] EncryptionKey { get; set; }
        public string CertificateName { get; set; }
    }

    internal sealed class AgentConnectionConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Sent in the handshake to a server that is not on loopback.
        /// </summary>
        public string Id { get; set; }
        public string DefaultInstance { get; set; }
    }
}
