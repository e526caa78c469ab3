/*
 * Holds shared constants and small helper types of the main form: accepted patterns for imported
 * dates, document language codes, holders for the shooter and period choices, and an exception
 * type for generation conflicts.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Covers dotted, ISO and slash day-first forms, with and without a time part.
        /// </summary>
        private static readonly string[] StableImportedDateFormats = new[] {
            "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };

        private static readonly string[] DocumentLanguageCodes = new[] { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };

        private sealed class W1101ShooterChoice
        {
            internal MemberRecord Member;
            public override string ToString()
            {
                // A null member stands for the all-shooters entry, and the club is appended only
                // when it is present.
                return Member == null ? W1101Text.T("AllShooters") : Member.FullName + (string.IsNullOrWhiteSpace(Member.Club) ? "" : " · " + Member.Club);
            }
        }

        private sealed class W1101PeriodControls
        {
            internal ComboBox Period;
            internal DateTimePicker From;
            internal DateTimePicker To;
            internal FlowLayoutPanel Panel;
        }

        private sealed class W6100GenerationConflictException : InvalidOperationException
        {
            internal W6100GenerationConflictException(string message, Exception innerException) : base(message, innerException) { }
        }
    }
}
