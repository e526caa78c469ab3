using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// A text template for invitations. Placeholders in braces ({Verein}, {Wettkampf},
    /// {Datum}, ...) are filled per recipient club by MainForm.PersonalizeW2007Text. Built-in
    /// templates come with the program and cannot be deleted.
    /// </summary>
    [Serializable]
    public class W2007InvitationTemplateRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public string InvitationText { get; set; }
        public string MailBody { get; set; }
        public bool BuiltIn { get; set; }

        public W2007InvitationTemplateRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Name = "";
            Subject = "";
            InvitationText = "";
            MailBody = "";
        }

        /// <summary>
        /// The template list shows the name.
        /// </summary>
        public override string ToString()
        {
            return Name ?? "";
        }
    }

    /// <summary>
    /// Settings of area 8.0/9.7. Defaults: area enabled, output through the mail program,
    /// unlimited retention (0 days), no internal recipients and the built-in templates.
    /// </summary>
    [Serializable]
    public class W2007CommunicationSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// "E-Mail-Programm" or "PDF".
        /// </summary>
        public string DefaultOutputMode { get; set; }
        public List<W2007InvitationTemplateRecord> Templates { get; set; }
        /// <summary>
        /// Campaigns older than this many days are offered for archiving; 0 means unlimited.
        /// </summary>
        public int RetentionDays { get; set; }
        public string InternalRecipients { get; set; }

        public W2007CommunicationSettings()
        {
            Enabled = true;
            DefaultOutputMode = "E-Mail-Programm";
            Templates = new List<W2007InvitationTemplateRecord>();
            RetentionDays = 0;
            InternalRecipients = "";
        }

        /// <summary>
        /// Repairs loaded values and puts the current built-in templates first, followed by the
        /// user's own templates. Stored copies of built-in templates are replaced.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(DefaultOutputMode)) DefaultOutputMode = "E-Mail-Programm";
            if (RetentionDays < 0) RetentionDays = 0;
            if (InternalRecipients == null) InternalRecipients = "";
            List<W2007InvitationTemplateRecord> own = (Templates ?? new List<W2007InvitationTemplateRecord>()).Where(x => x != null && !x.BuiltIn).ToList();
            foreach (W2007InvitationTemplateRecord template in own) if (string.IsNullOrWhiteSpace(template.Id)) template.Id = Guid.NewGuid().ToString("N");
            Templates = BuiltInTemplates().Concat(own).ToList();
        }

        internal const string StandardTemplateId = "W2007-STANDARD";
        internal const string ShortTemplateId = "W2007-KURZ";

        internal static List<W2007InvitationTemplateRecord> BuiltInTemplates()
        {
            return new List<W2007InvitationTemplateRecord>
            {
                new W2007InvitationTemplateRecord
                {
                    Id = StandardTemplateId, BuiltIn = true, Name = "Standard-Einladung",
                    Subject = "Einladung zum Wettkampf {Wettkampf}",
                    InvitationText = "Sehr geehrte Damen und Herren des Vereins {Verein},\r\n\r\nder {Veranstalter} lädt Sie und Ihre Schützinnen und Schützen herzlich zum Wettkampf „{Wettkampf}“ am {Datum} ein.\r\n\r\nWir freuen uns über Ihre Meldung bis zum {Meldeschluss}. Ort, Beginn, Disziplinen und Startgeld finden Sie in den Angaben dieser Einladung.\r\n\r\nMit sportlichen Grüßen\r\n{Ansprechpartner}\r\n{Veranstalter}",
                    MailBody = "Guten Tag,\r\n\r\nim Anhang erhalten Sie unsere Einladung zum Wettkampf „{Wettkampf}“ am {Datum} für den Verein {Verein}.\r\nMeldeschluss ist der {Meldeschluss}. Rückmeldungen bitte an {AntwortEmail}.\r\n\r\nMit sportlichen Grüßen\r\n{Ansprechpartner}\r\n{Veranstalter}"
                },
                new W2007InvitationTemplateRecord
                {
                    Id = ShortTemplateId, BuiltIn = true, Name = "Kurze Einladung",
                    Subject = "{Wettkampf} – Einladung",
                    InvitationText = "Liebe Sportfreunde von {Verein},\r\n\r\nherzliche Einladung zu „{Wettkampf}“ am {Datum} in {Ort}. Meldeschluss: {Meldeschluss}.\r\n\r\nViele Grüße\r\n{Veranstalter}",
                    MailBody = "Hallo {Verein},\r\n\r\nanbei unsere Einladung zu „{Wettkampf}“ am {Datum}. Meldeschluss: {Meldeschluss}.\r\n\r\nViele Grüße\r\n{Veranstalter}"
                }
            };
        }
    }

    /// <summary>
    /// Keeps the W2007 settings as XML in the data folder. A missing or unreadable file gives the
    /// defaults.
    /// </summary>
    internal static class W2007CommunicationStorage
    {
        internal const string FileName = "W2007-Kommunikation.xml";

        public static W2007CommunicationSettings Load(string dataDirectory)
        {
            W2007CommunicationSettings settings = null;
            string path = Path.Combine(dataDirectory, FileName);
            try
            {
                if (File.Exists(path))
                    using (FileStream stream = File.OpenRead(path))
                        settings = (W2007CommunicationSettings)new XmlSerializer(typeof(W2007CommunicationSettings)).Deserialize(stream);
            }
            catch (InvalidOperationException) { settings = null; }
            catch (IOException) { settings = null; }
            if (settings == null) settings = new W2007CommunicationSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Writes into a temporary file and then replaces the old one. Built-in templates are
        /// stored as well but renewed by the next Load.
        /// </summary>
        public static void Save(string dataDirectory, W2007CommunicationSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(dataDirectory);
            string path = Path.Combine(dataDirectory, FileName);
            string temp = path + ".tmp";
            using (StreamWriter writer = new StreamWriter(temp, false, new UTF8Encoding(false)))
                new XmlSerializer(typeof(W2007CommunicationSettings)).Serialize(writer, settings);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
