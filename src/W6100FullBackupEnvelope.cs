/*
 * Serializable record for a full backup under a fixed XML root name, holding contract and version
 * strings, UTC creation time, and a Base64 payload with its SHA-256 text; the constructor empties
 * every string.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneRia
{
    [System.Xml.Serialization.XmlRoot("MILELOR-VOLLSICHERUNG")]
    [Serializable]
    public sealed class W6100FullBackupEnvelope
    {
        public W6100FullBackupEnvelope() { Contract = ""; ProductVersion = ""; PayloadSha256 = ""; PayloadBase64 = ""; }
        public string Contract { get; set; }
        public string ProductVersion { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string PayloadSha256 { get; set; }
        public string PayloadBase64 { get; set; }
    }
}
