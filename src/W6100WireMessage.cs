using System;

namespace ZenneRia
{
    /// <summary>
    /// One BW network message, sent length-prefixed as XML between BW1 and BW2 and built in
    /// process for browser sessions. The field order follows the signature body in
    /// W6100MultiUser.SignatureBody; both ends sign and check the same fields.
    /// </summary>
    [Serializable]
    public sealed class W6100WireMessage
    {
        public string Kind { get; set; }
        public string Protocol { get; set; }
        public string ProductVersion { get; set; }
        public string InstallationId { get; set; }
        public string LicenseId { get; set; }
        public string ComputerName { get; set; }
        public string SessionId { get; set; }
        public string LockKey { get; set; }
        /// <summary>
        /// Plain text, or Base64 of IV and ciphertext while PayloadProtected is set.
        /// </summary>
        public string Payload { get; set; }
        public bool PayloadProtected { get; set; }
        public string Message { get; set; }
        public long Generation { get; set; }
        public bool Success { get; set; }
        public string Nonce { get; set; }
        /// <summary>
        /// In a response, the nonce of the request it answers.
        /// </summary>
        public string CorrelationId { get; set; }
        public string ServerId { get; set; }
        public long TimestampUtcTicks { get; set; }
        public long Sequence { get; set; }
        /// <summary>
        /// The participant revision a granted LOCK hands to the workstation.
        /// </summary>
        public int RecordRevision { get; set; }
        public string Signature { get; set; }
    }
}
