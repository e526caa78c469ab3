/*
 * Parses and checks a signed license text, and builds an activation state from it.
 * TryParseAndVerify checks the size, encoding and line layout first. It then reads 29 fixed
 * `KEY=value` lines in order, checks each value against its own rules, and decodes twelve Base64
 * personal fields. Only then does it verify the RSA signature over the first 28 lines. Any failure
 * returns false with a German message, and state stays inactive. The other classes are plain
 * holders for the profile, the stored request and a pending activation request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenneRia
{
    /// <summary>
    /// Read-only view of one verified license, filled only after all checks have passed.
    /// </summary>
    internal sealed class W2000LicensedIdentity
    {
        internal readonly string FirstName;
        internal readonly string LastName;
        internal readonly string FullName;
        internal readonly string Street;
        internal readonly string PostalCode;
        internal readonly string City;
        internal readonly string Email;
        internal readonly string Phone;
        internal readonly string OrganizationName;
        internal readonly string OrganizationPostalCode;
        internal readonly string OrganizationCity;
        internal readonly string OrganizationEmail;
        internal readonly string CustomerId;
        internal readonly string LicenseId;
        internal readonly string VisibleVersion;
        internal readonly string Build;
        internal readonly string InstallationId;
        internal readonly DateTime IssuedUtc;

        /// <summary>
        /// values is the 29-field array in Keys order (2 version, 3 build, 5 installation, 7
        /// license, 8 customer), and personal holds the twelve decoded fields in Keys order from
        /// index 9.
        /// </summary>
        internal W2000LicensedIdentity(string[] values, string[] personal, DateTime issuedUtc)
        {
            FirstName = personal[0];
            LastName = personal[1];
            FullName = personal[2];
            Street = personal[3];
            PostalCode = personal[4];
            City = personal[5];
            Email = personal[6];
            Phone = personal[7];
            OrganizationName = personal[8];
            OrganizationPostalCode = personal[9];
            OrganizationCity = personal[10];
            OrganizationEmail = personal[11];
            CustomerId = values[8];
            LicenseId = values[7];
            VisibleVersion = values[2];
            Build = values[3];
            InstallationId = values[5];
            IssuedUtc = issuedUtc;
        }
    }

    internal static class W2000LicenseV5
    {
        internal const string Format = "BS-LIZENZ-5";
        /// <summary>
        /// One limit serves both the UTF-16 length check and the UTF-8 byte count.
        /// </summary>
        internal const int MaximumBytes = 131072;

        /// <summary>
        /// The second argument makes encoding and decoding throw on invalid data instead of
        /// substituting, which the catch blocks below depend on.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Position matters: each line must start with the key at the same index, and later checks
        /// read fields by these indexes.
        /// </summary>
        private static readonly string[] Keys = new string[]
        {
            "FORMAT", "PRODUCT", "VISIBLE_VERSION", "BUILD", "ROLE", "INSTALLATION_ID", "SHOOTER_ID",
            "LICENSE_ID", "CUSTOMER_ID", "FIRST_NAME_B64", "LAST_NAME_B64", "FULL_NAME_B64", "STREET_B64",
            "POSTAL_CODE_B64", "CITY_B64", "EMAIL_B64", "PHONE_B64", "ORGANIZATION_NAME_B64",
            "ORGANIZATION_POSTAL_CODE_B64", "ORGANIZATION_CITY_B64", "ORGANIZATION_EMAIL_B64", "LICENSE_TYPE",
            "ADDITIONAL_WORKSTATIONS", "SERVER_PERMISSION", "VALID_FROM_UTC", "VALID_UNTIL_UTC", "ISSUED_UTC",
            "SIGNATURE_ALGORITHM", "SIGNATURE"
        };

        /// <summary>
        /// Maximum decoded lengths in UTF-16 characters, one per personal field, matching Keys 9 to
        /// 20 in the same order.
        /// </summary>
        private static readonly int[] PersonalMaximums = new int[] { 120, 120, 250, 180, 24, 160, 254, 80, 200, 24, 160, 254 };

        internal static bool TryParseAndVerify(string text, out W6320ActivationState state, out string error)
        {
            state = W6320ActivationState.Inactive();
            error = "";
            // Every UTF-16 character needs at least one UTF-8 byte, so a length above the limit
            // already means too many bytes, and the encoding pass is skipped.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumBytes)
            {
                return Reject(out error, "Die BW-Lizenzdatei ist leer oder zu gross.");
            }

            try
            {
                // Throws EncoderFallbackException for unpaired surrogates, because Utf8 was built
                // to throw.
                if (Utf8.GetByteCount(text) > MaximumBytes)
                {
                    return Reject(out error, "Die BW-Lizenzdatei ist zu gross.");
                }
            }
            catch (EncoderFallbackException)
            {
                return Reject(out error, "Die BW-Lizenzdatei enthaelt ungueltigen Unicode.");
            }

            // text[0] is safe because empty text was rejected above. The file must end in exactly
            // one LF, with no CR and no byte order mark.
            if (text[0] == '\uFEFF' || text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
            {
                return Reject(out error, "Die BW-Lizenzdatei benoetigt UTF-8 ohne BOM und genau die originalen LF-Zeilenenden.");
            }

            foreach (char character in text)
            {
                // LF is the only control character allowed here; tabs and CR in the raw text are
                // rejected.
                if (char.IsControl(character) && character != '\n')
                {
                    return Reject(out error, "Die BW-Lizenzdatei enthaelt unzulaessige Steuerzeichen.");
                }
            }

            // Drops the single trailing LF before splitting, so a valid file gives exactly 29
            // lines and never an empty last entry.
            string[] lines = text.Substring(0, text.Length - 1).Split(new char[] { '\n' });
            if (lines.Length != Keys.Length)
            {
                return Reject(out error, "Die BW-Lizenzdatei besitzt nicht die erwarteten 29 Felder.");
            }

            string[] fields = new string[Keys.Length];
            for (int index = 0; index < Keys.Length; index++)
            {
                string prefix = Keys[index] + "=";
                if (!lines[index].StartsWith(prefix, StringComparison.Ordinal))
                {
                    return Reject(out error, "Feldname oder Feldreihenfolge der BW-Lizenzdatei ist ungueltig.");
                }
                fields[index] = lines[index].Substring(prefix.Length);
                // Rejects values with leading or trailing whitespace, so `KEY= x` fails even
                // though the prefix matched.
                if (!string.Equals(fields[index], fields[index].Trim(), StringComparison.Ordinal))
                {
                    return Reject(out error, "Ein Lizenzfeld enthaelt unzulaessige Rand-Leerzeichen.");
                }
            }

            if (fields[0] != Format || fields[1] != "BW")
            {
                return Reject(out error, "Diese signierte Lizenz gehoert nicht zum Produkt BW.");
            }
            if (!W1703EditionConfig.AllowsWliz3Activation)
            {
                return Reject(out error, "Diese BW-Ausgabe nimmt keine personalisierte BW-Lizenz an.");
            }
            // Version needs four dot-separated number groups, such as 1.2.3.4. Build needs "A"
            // plus 5 to 10 digits, such as A12345.
            if (!Regex.IsMatch(fields[2], "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+\\z", RegexOptions.CultureInvariant)
                || !Regex.IsMatch(fields[3], "\\AA[0-9]{5,10}\\z", RegexOptions.CultureInvariant))
            {
                return Reject(out error, "Die signierte Version oder Baukennung ist ungueltig.");
            }
            if (fields[4] != "MAIN" || fields[6] != "-" || fields[21] != "VOLLVERSION" || fields[23] != "1" || fields[27] != "RSA-SHA256")
            {
                return Reject(out error, "Die BW-Lizenz enthaelt ungueltige Produkt-, Rollen- oder Vollversionsrechte.");
            }
            if (!W6320Activation.IsCanonicalInstallationId(fields[5]) || !IsIdentifier(fields[7]) || !IsIdentifier(fields[8]))
            {
                return Reject(out error, "Die signierte Installations-, Lizenz- oder Kundenkennung ist ungueltig.");
            }

            int workstations;
            // NumberStyles.None rejects signs and spaces, and the round trip rejects leading
            // zeros: "05" parses to 5 but "5" != "05".
            if (!int.TryParse(fields[22], NumberStyles.None, CultureInfo.InvariantCulture, out workstations)
                || workstations < 0 || workstations > 10
                || fields[22] != workstations.ToString(CultureInfo.InvariantCulture))
            {
                return Reject(out error, "Die signierte Arbeitsplatzanzahl muss zwischen 0 und 10 liegen.");
            }

            DateTime issuedUtc;
            // Valid-from must equal the issue time, and valid-until must be "-".
            if (!W6320Activation.TryParseCanonicalUtc(fields[26], out issuedUtc) || fields[24] != fields[26] || fields[25] != "-")
            {
                return Reject(out error, "Die unbefristete BW-Vollversion besitzt ungueltige Zeitangaben.");
            }
            // Allows ten minutes of clock difference; an issue time later than now plus ten
            // minutes fails.
            if (issuedUtc > DateTime.UtcNow.AddMinutes(10d))
            {
                return Reject(out error, "Der Ausstellungszeitpunkt der BW-Lizenz liegt unzulaessig in der Zukunft.");
            }

            string[] personal = new string[PersonalMaximums.Length];
            for (int index = 0; index < personal.Length; index++)
            {
                if (!TryDecodeText(fields[9 + index], PersonalMaximums[index], out personal[index]))
                {
                    return Reject(out error, "Die signierten Personen- oder Vereinsangaben sind nicht kanonisch UTF-8/Base64-codiert.");
                }
            }
            // The full name must equal the trimmed join: "Anna" and "Berg" require "Anna Berg".
            // The organization name must not be empty.
            if (personal[0].Length == 0 || personal[1].Length == 0 || personal[8].Length == 0 || personal[2] != (personal[0] + " " + personal[1]).Trim())
            {
                return Reject(out error, "Vorname, Nachname, vollstaendiger Name oder Verein der Lizenz sind ungueltig.");
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(fields[28]);
            }
            catch (FormatException)
            {
                return Reject(out error, "Die BW-Lizenzsignatur ist kein gueltiges Base64.");
            }
            // 384 bytes is 3072 bits. The round trip rejects Base64 that decodes but is written in
            // a non-canonical form.
            if (signature.Length != 384 || Convert.ToBase64String(signature) != fields[28])
            {
                return Reject(out error, "Die BW-Lizenzsignatur ist nicht kanonisch RSA-3072.");
            }

            string signedText = string.Join("\n", lines, 0, Keys.Length - 1);
            if (!W6320Activation.VerifySignature(Utf8.GetBytes(signedText), signature, false))
            {
                return Reject(out error, "Die digitale Signatur der BW-Lizenz ist ungueltig.");
            }

            W2000LicensedIdentity identity = new W2000LicensedIdentity(fields, personal, issuedUtc);
            // Address joins street and "postal city" with LF and trims both parts. For example,
            // empty street, "12345" and "Ort" give "12345 Ort".
            state = new W6320ActivationState
            {
                IsValid = true,
                LicenseFormat = Format,
                PersonalIdentity = identity,
                PackageChannel = "BW-DEMO-NEUGENERATION",
                SourceCustomerId = "BW-DEMO-NEUGENERATION",
                CustomerId = identity.CustomerId,
                LicenseId = identity.LicenseId,
                TargetW1InstallationId = identity.InstallationId,
                Edition = "Vollversion",
                IssuedUtc = issuedUtc,
                FullVersion = true,
                AdditionalWorkstations = workstations,
                ClubName = identity.OrganizationName,
                Address = (identity.Street + "\n" + (identity.PostalCode + " " + identity.City).Trim()).Trim(),
                ContactPerson = identity.FullName,
                DataSubfolder = "DATEN",
                SignedDataSubfolder = "",
                SourceText = text
            };
            return true;
        }

        /// <summary>
        /// Must start and end with a letter or digit, with '.', '_' or '-' allowed only in between,
        /// and no "..". "A-1.b" passes; ".a" and "a..b" fail.
        /// </summary>
        private static bool IsIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.Length <= 128
                && value.IndexOf("..", StringComparison.Ordinal) < 0
                && Regex.IsMatch(value, "\\A[A-Za-z0-9](?:[A-Za-z0-9._-]*[A-Za-z0-9])?\\z", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns false instead of throwing, leaving value empty, so one loop in the caller can
        /// handle every personal field.
        /// </summary>
        private static bool TryDecodeText(string encoded, int maximum, out string value)
        {
            value = "";
            // A cheap size bound applied before decoding. With a maximum of 120, anything over 488
            // Base64 characters fails at once.
            if (encoded.Length > maximum * 4 + 8)
            {
                return false;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                // Re-encoding must reproduce the input, which rejects whitespace, missing padding
                // and other non-canonical forms.
                if (Convert.ToBase64String(bytes) != encoded)
                {
                    return false;
                }
                string decoded = Utf8.GetString(bytes);
                // The limit counts UTF-16 characters after decoding, not bytes.
                if (decoded.Length > maximum)
                {
                    return false;
                }
                foreach (char character in decoded)
                {
                    // Rejects C0 control characters and DEL, but allows tab (9), LF (10) and CR
                    // (13) in decoded text.
                    if (character <= 8 || character == 11 || character == 12 || (character >= 14 && character <= 31) || character == 127)
                    {
                        return false;
                    }
                }
                value = decoded;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the message and returns false, so callers can write `return Reject(...)` in one
        /// statement.
        /// </summary>
        private static bool Reject(out string error, string message)
        {
            error = message;
            return false;
        }
    }

    /// <summary>
    /// Editable activation data. Every field starts as an empty string, never null.
    /// </summary>
    public sealed class W2000ActivationProfile
    {
        public string FirstName = "";
        public string LastName = "";
        public string Street = "";
        public string PostalCode = "";
        public string City = "";
        public string Email = "";
        public string Phone = "";
        public string OrganizationName = "";
        public string OrganizationPostalCode = "";
        public string OrganizationCity = "";
        public string OrganizationEmail = "";
        public string CustomerReference = "";
        public string OrderReference = "";

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Since every field is an immutable string, changing
        /// the copy's fields leaves the original unchanged.
        /// </summary>
        internal W2000ActivationProfile Copy()
        {
            return (W2000ActivationProfile)MemberwiseClone();
        }
    }

    /// <summary>
    /// Stored record of an activation request and its progress. Format starts at 1, and Profile is
    /// never null on a new instance.
    /// </summary>
    public sealed class W2000ActivationStorage
    {
        public long Revision;
        public byte[] RequestBytes;
        public DateTime CreatedUtc;
        public bool Sent;
        public DateTime SentUtc;
        public DateTime ActivatedUtc;
        public int Format = 1;
        public W2000ActivationProfile Profile = new W2000ActivationProfile();
        public string ActivatedLicenseId = "";
    }

    /// <summary>
    /// Snapshot of one activation request. Its properties can only be set inside the class.
    /// </summary>
    internal sealed class W2000PendingActivationRequest
    {
        internal string RequestId { get; private set; }
        internal string RequestText { get; private set; }
        internal string Sha256 { get; private set; }
        internal string Kind { get; private set; }
        internal int AdditionalClients { get; private set; }
        internal DateTime CreatedUtc { get; private set; }
        internal bool Sent { get; private set; }
        internal DateTime SentUtc { get; private set; }
        internal string ActivatedLicenseId { get; private set; }
        internal DateTime ActivatedUtc { get; private set; }

        /// <summary>
        /// values must contain REQUEST_ID, SHA256, KIND and ADDITIONAL_CLIENTS. A missing key
        /// throws KeyNotFoundException, and a non-numeric client count throws from int.Parse.
        /// </summary>
        internal W2000PendingActivationRequest(string text, Dictionary<string, string> values, DateTime createdUtc, bool sent, DateTime sentUtc, string activatedLicenseId, DateTime activatedUtc)
        {
            RequestId = values["REQUEST_ID"];
            RequestText = text;
            Sha256 = values["SHA256"];
            Kind = values["KIND"];
            AdditionalClients = int.Parse(values["ADDITIONAL_CLIENTS"], CultureInfo.InvariantCulture);
            CreatedUtc = createdUtc;
            Sent = sent;
            SentUtc = sentUtc;
            ActivatedLicenseId = activatedLicenseId;
            ActivatedUtc = activatedUtc;
        }
    }
}
