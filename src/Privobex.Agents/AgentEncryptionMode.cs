namespace Privobex.Agents
{
    /// <summary>
    /// The encryption a listener offers; its value is the byte sent in the handshake response.
    /// </summary>
    internal enum AgentEncryptionMode : byte
    {
        None = 0,
        AES = 1,
        SSL = 2,
        Full = AES,
        FullWithCertificate = SSL
    }
}
