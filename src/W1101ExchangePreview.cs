/*
 * Holds one preview entry that pairs an incoming JSON node with an existing session record, along
 * with status text, a reason, and apply and conflict flags.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ZenneRia
{
    internal sealed class W1101ExchangePreview
    {
        internal SmxJsonNode Incoming;
        internal MobileSessionRecord Existing;
        internal string Status;
        internal string Reason;
        internal bool Apply;
        internal bool Conflict;
        internal string LocalDisciplineKey;
        internal string RuleChecksum;
        /// <summary>
        /// Starts as an empty string rather than null, unlike the other string fields.
        /// </summary>
        internal string ExternalCompetitionId = "";
    }
}
