using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// A workstation or browser signed in at the BW1 server. The server keeps one per session
    /// id; it lives in memory only.
    /// </summary>
    internal sealed class W6100SessionInfo
    {
        internal W6100SessionInfo() { Notifications = new List<string>(); }
        internal string SessionId { get; set; }
        internal string InstallationId { get; set; }
        internal string LicenseId { get; set; }
        internal string ComputerName { get; set; }
        internal DateTime ConnectedUtc { get; set; }
        internal DateTime LastSeenUtc { get; set; }
        /// <summary>
        /// The 32-byte key that signs and encrypts this session's messages after HELLO.
        /// </summary>
        internal byte[] MessageKey { get; set; }
        internal long LastSequence { get; set; }
        internal DateTime RequestWindowUtc { get; set; }
        internal int RequestsInWindow { get; set; }
        internal DateTime LastSaveUtc { get; set; }
        /// <summary>
        /// Waiting notices, handed out with the next heartbeat. Never null.
        /// </summary>
        internal List<string> Notifications { get; private set; }
    }

    /// <summary>
    /// A record lock held by one session until LeaseUntilUtc.
    /// </summary>
    internal sealed class W6100LockInfo
    {
        internal string LockKey { get; set; }
        internal string SessionId { get; set; }
        internal string ComputerName { get; set; }
        internal DateTime LeaseUntilUtc { get; set; }
    }

    /// <summary>
    /// An entry of the server's persisted workstation ledger, keyed by installation id.
    /// </summary>
    internal sealed class W6100KnownWorkstation
    {
        internal string LicenseId { get; set; }
        internal string ComputerName { get; set; }
    }

    /// <summary>
    /// Connection and HELLO counters of one remote address.
    /// </summary>
    internal sealed class W6100IpAdmissionInfo
    {
        internal int ActiveConnections { get; set; }
        internal int HelloAttempts { get; set; }
        internal DateTime HelloWindowUtc { get; set; }
        internal DateTime LastSeenUtc { get; set; }
    }
}
