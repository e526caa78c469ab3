/*
 * Tests the demo licence record kept by W1703LicenseManager: the 45-day period from the first
 * start, detection of a clock set back, and deleted or edited copies of the record. Records are
 * aged through the manager's private Write method, so no test has to wait. Other facts check that
 * refused codes and unsigned .bwliz files leave the demo state as it was, and that the storage
 * policy accepts a temp folder but not a OneDrive path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace ZenneRia.Tests
{
    public class W1703LicenseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts from an empty folder of
        /// its own; Dispose deletes it and ignores any error.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bw-lic-" + Guid.NewGuid().ToString("N"));
        private string LicenseFile { get { return Path.Combine(folder, "lizenz-w1703.dat"); } }

        public W1703LicenseTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

        /// <summary>
        /// Rewrites the protected record (both copies) through W1703LicenseManager's own writer.
        /// </summary>
        private void WriteRecord(DateTime firstStartUtc, DateTime lastRunUtc)
        {
            // Invokes the private static Write with the path and a status that holds only the two
            // times, which lets a test backdate or forward-date the record.
            typeof(W1703LicenseManager).GetMethod("Write", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { LicenseFile, new W1703LicenseStatus { FirstStartUtc = firstStartUtc, LastRunUtc = lastRunUtc } });
        }

        [Fact]
        public void FreshDataFolderGivesUnexpiredDemoWith45Days()
        {
            W1703LicenseStatus status = W1703LicenseManager.Evaluate(LicenseFile);
            Assert.False(status.IsExpired);
            Assert.False(status.ClockRollbackDetected);
            Assert.Equal(45, status.DaysRemaining);
            Assert.Equal(status.FirstStartUtc.AddDays(45), status.ExpiresUtc);
            Assert.True(File.Exists(LicenseFile));
            // The first start is kept: a second evaluation does not start the period again.
            Assert.Equal(status.FirstStartUtc, W1703LicenseManager.Evaluate(LicenseFile).FirstStartUtc);
        }

        [Fact]
        public void FirstStartOlderThan45DaysPutsMainFormReadOnly()
        {
            // The first Evaluate creates the record; the first start is then moved 46 days back,
            // one day past the limit, with a normal last run an hour ago.
            W1703LicenseManager.Evaluate(LicenseFile);
            WriteRecord(DateTime.UtcNow.AddDays(-46), DateTime.UtcNow.AddHours(-1));

            // The form is created without running its constructor, so no controls exist.
            // SuppressFinalize keeps the finalizer off this half-built object. Only licenseFile is
            // set before EvaluateLicense runs.
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            typeof(MainForm).GetField("licenseFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, LicenseFile);
            typeof(MainForm).GetMethod("EvaluateLicense", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);

            DemoLicenseState state = (DemoLicenseState)typeof(MainForm).GetField("licenseState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.True(state.IsExpired);
            Assert.Equal(0, state.DaysRemaining);
            Assert.True((bool)typeof(MainForm).GetField("licenseReadOnlyMode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
        }

        [Fact]
        public void ClockSetBackIsDetectedAndGivesNoDaysBack()
        {
            W1703LicenseManager.Evaluate(LicenseFile);
            // A last run two days ahead of now means the clock reads earlier than a time already
            // recorded, so the status is expired and no days come back.
            WriteRecord(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(2));
            W1703LicenseStatus status = W1703LicenseManager.Evaluate(LicenseFile);
            Assert.True(status.ClockRollbackDetected);
            Assert.True(status.IsExpired);
            // The latest run is not moved back to the earlier clock.
            Assert.True(status.LastRunUtc > DateTime.UtcNow.AddDays(1));
        }

        [Fact]
        public void EditedOrDeletedRecordCopyDoesNotExtendTheDemo()
        {
            W1703LicenseManager.Evaluate(LicenseFile);
            WriteRecord(DateTime.UtcNow.AddDays(-50), DateTime.UtcNow.AddHours(-1));
            // One copy deleted: the other still holds the aged first start.
            File.Delete(LicenseFile);
            Assert.True(W1703LicenseManager.Evaluate(LicenseFile).IsExpired);
            // Both copies edited: nothing readable is left, which counts as expired, not as new.
            foreach (string path in new[] { LicenseFile, LicenseFile + ".mirror" })
            {
                byte[] bytes = File.ReadAllBytes(path);
                // XOR with 0x5A flips bits in the middle byte of each copy, so neither protected
                // record reads back.
                bytes[bytes.Length / 2] ^= 0x5A;
                File.WriteAllBytes(path, bytes);
            }
            W1703LicenseStatus status = W1703LicenseManager.Evaluate(LicenseFile);
            Assert.True(status.IsExpired);
            Assert.Equal(0, status.DaysRemaining);
        }

        [Fact]
        public void ArbitraryAndEmptyCodesAreRefused()
        {
            W1703LicenseStatus before = W1703LicenseManager.Evaluate(LicenseFile);
            // A made-up code in four-group form and an empty string both give INVALID. The later
            // Evaluate shows no full version, no extension used and the same expiry.
            Assert.Equal("INVALID", W1703LicenseManager.ApplyCode(LicenseFile, "ABCD-1234-EFGH-5678"));
            Assert.Equal("INVALID", W1703LicenseManager.ApplyCode(LicenseFile, ""));
            W1703LicenseStatus after = W1703LicenseManager.Evaluate(LicenseFile);
            Assert.False(after.FullVersion);
            Assert.Equal(0, after.ExtensionsUsed);
            Assert.Equal(before.ExpiresUtc, after.ExpiresUtc);
        }

        private static string B64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }

        /// <summary>
        /// Writes a .bwliz with every expected key and a 384-byte SIGNATURE drawn from Random with
        /// a fixed seed. The content is well formed, but the signature cannot verify. The file is
        /// UTF-8 without a byte order mark and ends in a newline.
        /// </summary>
        private string WriteBwliz(string licenseId)
        {
            byte[] signature = new byte[384];
            new Random(7).NextBytes(signature);
            string text = string.Join("\n", new[]
            {
                "FORMAT=BS-LIZENZ-5", "PRODUCT=BW", "VISIBLE_VERSION=2.0.0.0", "BUILD=A02000", "ROLE=MAIN",
                "INSTALLATION_ID=" + Guid.NewGuid().ToString("N"), "SHOOTER_ID=-", "LICENSE_ID=" + licenseId, "CUSTOMER_ID=KUNDE-1",
                "FIRST_NAME_B64=" + B64("Max"), "LAST_NAME_B64=" + B64("Muster"), "FULL_NAME_B64=" + B64("Max Muster"),
                "STREET_B64=", "POSTAL_CODE_B64=", "CITY_B64=", "EMAIL_B64=", "PHONE_B64=",
                "ORGANIZATION_NAME_B64=" + B64("SV Musterdorf"), "ORGANIZATION_POSTAL_CODE_B64=", "ORGANIZATION_CITY_B64=", "ORGANIZATION_EMAIL_B64=",
                "LICENSE_TYPE=VOLLVERSION", "ADDITIONAL_WORKSTATIONS=2", "SERVER_PERMISSION=1",
                "VALID_FROM_UTC=2024-01-01T00:00:00Z", "VALID_UNTIL_UTC=-", "ISSUED_UTC=2024-01-01T00:00:00Z",
                "SIGNATURE_ALGORITHM=RSA-SHA256", "SIGNATURE=" + Convert.ToBase64String(signature)
            }) + "\n";
            string path = Path.Combine(folder, licenseId + ".bwliz");
            File.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
            return path;
        }

        [Fact]
        public void ForgedOrAlteredBwlizIsRefusedBySignatureCheck()
        {
            foreach (string licenseId in new[] { "LIZ-FAELSCHUNG-1", "LIZ-FAELSCHUNG-2-GEAENDERT" })
            {
                // Each file is recognized as a BW licence but refused with the signature message,
                // whatever its LICENSE_ID.
                W6320ActivationImportResult result = W2000ActivationUi.ImportLicense(null, WriteBwliz(licenseId));
                Assert.False(result.Success);
                Assert.True(result.Recognized);
                Assert.Equal("Die digitale Signatur der BW-Lizenz ist ungueltig.", result.Message);
            }
            // After the refused imports, the static full-version flag stays off and the edition
            // stays time-limited.
            Assert.False(W6320Activation.IsFullVersion);
            Assert.True(W1703EditionConfig.TimeLimited);
        }

        [Fact]
        public void LocalLinuxRootCountsAsDriveCButOneDriveStaysRefused()
        {
            // The temp folder comes back unchanged as a permitted local store. The same folder
            // with a OneDrive directory in its path throws InvalidDataException.
            Assert.Equal(folder, W1703DataSeparation.ValidateLocalCStoragePolicy(folder, "Test"));
            Assert.Throws<InvalidDataException>(() => W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(folder, "OneDrive", "BW"), "Test"));
        }
    }
}
