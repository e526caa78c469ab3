/*
 * Maps text keys to German display strings held in a static table and passes each string it finds
 * through W500Localization.ProgramText before returning it. T is the single lookup path. F uses
 * T's result as a format string. NetworkRoleText does the same lookup-then-ProgramText step
 * against a second table keyed by W6100NetworkRole instead of strings. Both tables are static
 * readonly dictionaries filled once when the type is first used and only read afterward, so no
 * call has to come before another. An unknown key never makes T throw; it comes back as a
 * bracketed marker that shows up in the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenneRia
{
    /// <summary>
    /// W6400: texts of the maintenance centre, network assistant, status proof, document update,
    /// custom discipline exchange and glossary, by key. The table holds the German text; it is
    /// shown in the current language where a translation table holds it, otherwise in German.
    /// </summary>
    internal static class W6400Text
    {
        /// <summary>
        /// Keys are compared with StringComparer.Ordinal, so "back" or "Back " does not find
        /// "Back", and T returns the marker for them. The collection initializer calls Add for each
        /// pair, so a key entered twice throws ArgumentException while the type is initialized.
        /// Every later use of the class then fails with TypeInitializationException, so check that
        /// a key is not already present before adding it. Values with {0} or {1} placeholders need
        /// F; read through T they keep the braces as typed. The \r\n sequences are real line breaks
        /// in message texts. Filter entries keep description and pattern separated by a pipe.
        /// </summary>
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // General
            { "Back", "← Zurück" },
            { "Save", "Speichern" },
            { "New", "Neu" },
            { "Hide", "Ausblenden" },
            { "ShowAgain", "Wieder anzeigen" },
            { "Yes", "Ja" },
            { "No", "Nein" },
            { "TextFileFilter", "Textdatei (*.txt)|*.txt" },
            { "HtmlFilter", "HTML-Datei (*.html)|*.html" },
            { "HistoryRecordFailed", "Der Eintrag in die Betriebshistorie ist fehlgeschlagen: {0}" },

            // Maintenance centre
            { "MaintenanceForm", "BW-System, Wartung und Nachweise" },
            { "MaintenanceHeader", "BW-System, Wartung und Nachweise" },
            { "SaveDiagnostic", "Diagnose speichern" },
            { "NetworkAssistant", "Netzwerk-Assistent" },
            { "BackupNow", "Jetzt sichern" },
            { "StatusProof", "Installationsstatus / Nachweis" },
            { "DocumentUpdate", "Dokument-Update einspielen" },
            { "ExchangeDisciplines", "Freie Disziplinen austauschen" },
            { "UpdateRepair", "Update / Reparatur" },
            { "LabelOperationalStatus", "Betriebszustand" },
            { "LabelTime", "Zeitpunkt" },
            { "LabelComputer", "Computer" },
            { "LabelLicense", "Lizenz" },
            { "LabelInternalVersion", "Interne Version" },
            { "RepairTitle", "Update und Reparatur" },
            { "RepairGuide", "Für ein Update oder eine Reparatur das aktuelle BW-Installationspaket über die vorhandene Installation ausführen. Daten, Lizenz und Einstellungen im Datenordner bleiben erhalten. Vorher eine Datensicherung erstellen." },

            // Diagnostics
            { "DiagnosticDialog", "Diagnose speichern" },
            { "DiagnosticTitle", "Diagnose" },
            { "DiagnosticSaved", "Die Diagnose wurde gespeichert. Sie enthält keine Wettkampf- oder Personendaten." },
            { "DiagnosticFailed", "Die Diagnose konnte nicht gespeichert werden." },
            { "EventDiagnostics", "Diagnose" },
            { "EventDiagnosticCreated", "Diagnose erstellt: {0}" },

            // Network assistant
            { "NetworkForm", "Netzwerk-Assistent" },
            { "NetworkHeader", "Netzwerk-Assistent – Prüfung des lokalen Netzwerks" },
            { "FirewallRules", "Firewall-Regeln" },
            { "CheckAgain", "Erneut prüfen" },
            { "ConfigureMode", "Arbeitsplatzrolle festlegen" },
            { "WindowsNetworkAvailable", "Windows-Netzwerk verfügbar" },
            { "AllowedWorkstations", "Erlaubte Arbeitsplätze" },
            { "ConfiguredRole", "Eingestellte Rolle" },
            { "ActiveRole", "Aktive Rolle" },
            { "StatusLabel", "Status" },
            { "ConnectedWorkstations", "Angemeldete Arbeitsplätze" },
            { "PairingCode", "Arbeitsplatz-Code" },
            { "PairingCodeNotice", "(nur an eigene Arbeitsplätze weitergeben)" },
            { "ServerListening", "BW1-Server empfängt" },
            { "SearchListening", "BW1-Serversuche empfängt" },
            { "AlreadyInUse", "bereits von einem anderen Programm belegt" },
            { "LocallyFree", "lokal frei" },
            { "PortCheckFailed", "Portprüfung fehlgeschlagen" },
            { "NetworkOfflineNotice", "BW arbeitet nur im lokalen Netzwerk. Es werden keine Daten ins Internet übertragen." },
            { "FirewallTitle", "Windows-Firewall" },
            { "FirewallPrompt", "Für BW werden eingehende Regeln im privaten lokalen Netzwerk angelegt (TCP 52200 und 52201, UDP 52201). Windows fragt dazu nach Administratorrechten.\r\n\r\nJetzt einrichten?" },
            { "FirewallDone", "Die Firewall-Regeln für BW wurden eingerichtet." },
            { "FirewallFailed", "Die Firewall-Regeln konnten nicht eingerichtet werden." },
            { "NetshStartFailed", "Das Windows-Programm netsh konnte nicht gestartet werden." },
            { "NetshExitCode", "netsh wurde mit Code {0} beendet." },
            { "EventNetwork", "Netzwerk" },
            { "EventFirewallRequested", "Firewall-Regeln angefordert" },

            // Installed status / proof
            { "StatusForm", "Kunden- und Installationsstatus" },
            { "StatusTitle", "Installationsstatus" },
            { "OpenPrint", "Druckansicht öffnen" },
            { "SaveA4Html", "Als A4-HTML speichern" },
            { "SaveStatusDialog", "Installationsstatus speichern" },
            { "StatusSaved", "Der Installationsstatus wurde gespeichert." },
            { "StatusFailed", "Der Installationsstatus konnte nicht erstellt werden." },
            { "StatusOpenFailed", "Die Druckansicht wurde gespeichert, konnte aber nicht geöffnet werden:\r\n{0}\r\n\r\n{1}" },
            { "StatusEmailSubject", "BW-Installationsstatus" },
            { "StatusEmailBody", "Im Anhang befindet sich der BW-Installationsstatus ({0})." },
            { "EventStatusRecord", "Installationsstatus" },
            { "EventPrintViewCreated", "Druckansicht erstellt" },
            { "EventStatusSaved", "Installationsstatus gespeichert" },

            // Document update
            { "SelectWdu", "Dokument-Update auswählen" },
            { "WduFilter", "BW-Dokument-Update (*.wdu)|*.wdu" },
            { "WduTitle", "Dokument-Update" },
            { "EventDocumentUpdate", "Dokument-Update" },
            { "EventDocumentRevisionChecked", "Dokumentstand {0} geprüft und installiert" },
            { "DocumentRevision", "Dokumentstand" },

            // Help centre
            { "HelpCenterForm", "Hilfe und Dokumentation" },
            { "HelpCenterTitle", "Hilfe und Dokumentation" },
            { "HelpDocumentLanguage", "Dokumentsprache" },
            { "HelpNoDocuments", "keine Dokumente installiert" },
            { "HelpShortManual", "Der schnelle Einstieg in die wichtigsten Abläufe." },
            { "HelpStandardManual", "Alle Bereiche für den Wettkampfalltag." },
            { "HelpCompleteManual", "Vollständige Beschreibung mit Verwaltung, Netzwerk und Lizenz." },
            { "HelpFlyer", "Kurzvorstellung von BW zum Weitergeben." },
            { "HelpDocumentMissing", "Das Dokument ist in dieser Installation nicht vorhanden." },
            { "Pages", "Seiten" },
            { "OpenGlossary", "Begriffe erklärt" },

            // Custom discipline editor and exchange
            { "CustomDisciplineEditor", "Freie Disziplinen" },
            { "OnlyMine", "Nur eigene Disziplinen" },
            { "AllCustom", "Alle freien Disziplinen" },
            { "ShowHiddenDisciplines", "Ausgeblendete Disziplinen anzeigen" },
            { "ShowHidden", "Ausgeblendete anzeigen" },
            { "NewOwnDiscipline", "Neue eigene Disziplin · Kunde {0}" },
            { "DisciplineIdLabel", "Disziplin-ID" },
            { "CreatorLabel", "Ersteller" },
            { "OriginLabel", "Ursprung" },
            { "EnterCodeAndName", "Bitte Kennzahl und Bezeichnung eingeben." },
            { "CodeAlreadyExists", "Diese Kennzahl ist bereits vergeben." },
            { "CustomDisciplineSaved", "Die freie Disziplin wurde gespeichert." },
            { "ForeignVariantSaved", "Die fremde Disziplin wurde nicht verändert. Die Änderung wurde als eigene Variante gespeichert." },
            { "AutomaticCodeAssigned", "Die Kennzahl war bereits vergeben. Es wurde automatisch die Kennzahl {0} vergeben." },
            { "DisciplineChangeFailed", "Die Änderung an der Disziplin konnte nicht gespeichert werden. Der vorherige Stand bleibt erhalten." },
            { "DisciplineRollbackFailed", "Der vorherige Stand konnte nicht wiederhergestellt werden: {0}" },
            { "HideDisciplineTitle", "Disziplin ausblenden" },
            { "HideDisciplinePrompt", "Die Disziplin wird in Auswahllisten ausgeblendet. Vorhandene Wettkämpfe und Ergebnisse bleiben unverändert. Fortfahren?" },
            { "DisciplineForm", "Freie Disziplinen austauschen" },
            { "DisciplineHeader", "Freie Disziplinen exportieren, weitergeben und importieren" },
            { "CheckHint", "Angehakte Disziplinen werden exportiert. Ausgeblendete Disziplinen werden nicht weitergegeben." },
            { "OpenEmail", "E-Mail öffnen" },
            { "PrepareWhatsApp", "WhatsApp vorbereiten" },
            { "ExportSelection", "Auswahl exportieren" },
            { "ImportFile", "Datei importieren" },
            { "SelectAtLeastOne", "Bitte mindestens eine Disziplin auswählen." },
            { "SaveExchange", "Austauschdatei speichern" },
            { "ExchangeFilter", "BW-Austauschdatei freie Disziplinen (*.wfd)|*.wfd" },
            { "ExportTitle", "Export freie Disziplinen" },
            { "ExportFailed", "Der Export ist fehlgeschlagen." },
            { "ExportFirst", "Bitte zuerst eine Austauschdatei exportieren." },
            { "ManualTransferNotice", "Die Datei wird nicht automatisch versendet. Bitte selbst per E-Mail, WhatsApp oder Datenträger weitergeben." },
            { "SelectExchange", "Austauschdatei auswählen" },
            { "ImportTitle", "Import freie Disziplinen" },
            { "ImportPrompt", "Die Disziplinen aus dieser Datei werden übernommen. Vorher wird eine Sicherung erstellt. Vorhandene Disziplinen werden nicht überschrieben." },
            { "ImportScope", "Umfang" },
            { "ImportFailed", "Der Import ist fehlgeschlagen." },
            { "EmailSubject", "BW – freie Disziplinen" },
            { "EmailBody", "Im Anhang befindet sich die Austauschdatei {0} mit freien Disziplinen für BW." },
            { "ShareOpened", "Die Weitergabe wurde geöffnet. Bitte die Datei anhängen:" },
            { "ShareFailed", "Die Weitergabe konnte nicht geöffnet werden." },
            { "ManualWhatsApp", "WhatsApp kann Dateien nicht automatisch anhängen. Der Ordner mit der Datei wird geöffnet; bitte die Datei in WhatsApp selbst anhängen:" },
            { "ExplorerFailed", "Der Ordner konnte nicht geöffnet werden." },
            { "EventCustomDisciplines", "Freie Disziplinen" },
            { "EventDisciplinesExported", "{0} Disziplin(en) exportiert" },
            { "EventExchangeImported", "Austauschdatei importiert: {0}" },

            // Glossary
            { "GlossaryForm", "Begriffe erklärt" },
            { "GlossaryHeader", "Begriffe erklärt" },
            { "GlossaryIntro", "Die wichtigsten Begriffe aus Wartung, Austausch und Netzwerk." },
            { "TermWdu", "WDU – Dokument-Update" },
            { "DefWdu", "Eine signierte Datei mit neuen Handbüchern und Flyern. Sie wird vor dem Einspielen geprüft; Programm und Daten bleiben unverändert." },
            { "TermWfd", "WFD – Austauschdatei freie Disziplinen" },
            { "DefWfd", "Eine Datei mit selbst angelegten Disziplinen, die an andere BW-Anwender weitergegeben und dort importiert werden kann." },
            { "TermBackup", "Sicherung" },
            { "DefBackup", "Eine vollständige, geprüfte Kopie des Datenstands, aus der BW wiederhergestellt werden kann." },
            { "TermUpdate", "Update" },
            { "DefUpdate", "Ein neues BW-Installationspaket, das über die vorhandene Installation installiert wird. Daten und Lizenz bleiben erhalten." },
            { "TermRepair", "Reparatur" },
            { "DefRepair", "Erneutes Ausführen des Installationspakets, wenn Programmdateien fehlen oder beschädigt sind." },
            { "TermCustomerId", "Kundenkennung" },
            { "DefCustomerId", "Die Kennung der Lizenz, mit der eigene Disziplinen ihrem Ersteller zugeordnet werden." },
            { "TermDisciplineId", "Disziplin-ID" },
            { "DefDisciplineId", "Die eindeutige, unveränderliche Kennung einer freien Disziplin, auch nach Austausch und Import." },
            { "TermPool", "Disziplin-Pool" },
            { "DefPool", "Alle freien Disziplinen dieser Installation, eigene und importierte." },
            { "TermServer", "BW1-Server" },
            { "DefServer", "Der Arbeitsplatz, der die gemeinsamen Daten hält und an dem sich die BW2-Arbeitsplätze im lokalen Netzwerk anmelden." },
            { "TermMaintenance", "Wartung" },
            { "DefMaintenance", "Prüfungen und Hilfen rund um Installation, Daten und Netzwerk, ohne Wettkampfdaten zu verändern." },
            { "TermDiagnostic", "Diagnose" },
            { "DefDiagnostic", "Eine Textdatei mit technischen Angaben zur Installation für die Fehlersuche, ohne Wettkampf- oder Personendaten." },
            { "TermNetworkAssistant", "Netzwerk-Assistent" },
            { "DefNetworkAssistant", "Prüft Netzwerk, Ports und Arbeitsplatzrolle und richtet bei Bedarf die Firewall-Regeln ein." },
            { "TermLastBackup", "Letzte Sicherung" },
            { "DefLastBackup", "Zeitpunkt der zuletzt erfolgreich erstellten Sicherung." },
            { "TermInstalledStatus", "Installationsstatus" },
            { "DefInstalledStatus", "Ein Nachweis über Version, Lizenz, Dokumentstand und Arbeitsplätze dieser Installation, als Druckansicht oder HTML-Datei." },
            { "TermOwnAll", "Eigene / alle Disziplinen" },
            { "DefOwnAll", "Eigene Disziplinen wurden mit dieser Kundenkennung angelegt; alle umfasst auch importierte Disziplinen." },
            { "TermHideShare", "Ausblenden / Weitergeben" },
            { "DefHideShare", "Ausgeblendete Disziplinen erscheinen nicht mehr in Auswahllisten und werden nicht weitergegeben; gelöscht wird nichts." },

            // Tool tips
            { "HelpCenterStatus", "Interne Version, Dokumentsprache und installierter Dokumentstand." },
            { "TipBackupNow", "Erstellt sofort eine vollständige, geprüfte Sicherung des Datenstands." },
            { "TipDiagnostic", "Speichert eine Diagnose-Textdatei für die Fehlersuche." },
            { "TipDisciplineEditorList", "Freie Disziplinen dieser Installation; ausgeblendete sind grau." },
            { "TipDisciplineExport", "Exportiert die angehakten Disziplinen in eine Austauschdatei." },
            { "TipDisciplineHideAction", "Blendet die gewählte Disziplin aus oder zeigt sie wieder an." },
            { "TipDisciplineImport", "Importiert Disziplinen aus einer Austauschdatei." },
            { "TipDisciplineList", "Angehakte Disziplinen werden exportiert." },
            { "TipDisciplineNew", "Legt eine neue eigene Disziplin an." },
            { "TipDisciplineSave", "Speichert die Disziplin; fremde Disziplinen werden als eigene Variante gespeichert." },
            { "TipDisciplineScope", "Nur eigene oder alle freien Disziplinen anzeigen." },
            { "TipDisciplines", "Freie Disziplinen exportieren, weitergeben und importieren." },
            { "TipDocumentFolder", "Öffnet den Ordner mit den Dokumenten in der gewählten Sprache." },
            { "TipDocumentUpdate", "Spielt ein geprüftes Dokument-Update (*.wdu) ein." },
            { "TipFieldHelp", "Zeigt alle Feldkennungen mit ihrer Hilfe." },
            { "TipFirewall", "Richtet die Firewall-Regeln für das private lokale Netzwerk ein." },
            { "TipGlossary", "Erklärt die Begriffe aus Wartung, Austausch und Netzwerk." },
            { "TipMaintenanceStatus", "Betriebszustand, letzte Sicherung und Historie dieser Installation." },
            { "TipManualShare", "Öffnet die Weitergabe; die Datei wird selbst angehängt." },
            { "TipNetwork", "Prüft das lokale Netzwerk und die Arbeitsplatzrolle." },
            { "TipNetworkRefresh", "Führt die Netzwerkprüfung erneut aus." },
            { "TipNetworkReport", "Ergebnis der Netzwerkprüfung." },
            { "TipNetworkRole", "Legt fest, ob dieser Arbeitsplatz Server, Arbeitsplatz oder Einzelplatz ist." },
            { "TipProgramHistory", "Zeigt die Historie der Programmstände." },
            { "TipShowHidden", "Zeigt auch ausgeblendete Disziplinen." },
            { "TipStatusPreview", "Vorschau des Installationsstatus." },
            { "TipStatusPrint", "Öffnet den Installationsstatus als Druckansicht." },
            { "TipStatusProof", "Erstellt einen Nachweis über Version, Lizenz und Installation." },
            { "TipStatusSave", "Speichert den Installationsstatus als A4-HTML-Datei." },
            { "TipUpdateRepair", "Erklärt Update und Reparatur der Installation." }
        };

        /// <summary>
        /// Kept apart from German because its keys are enum values, not strings. It names five
        /// roles. Any W6100NetworkRole value not listed here falls back to role.ToString() in
        /// NetworkRoleText, which for an undefined numeric value is the number itself. Adding a
        /// role to the enum without an entry here therefore shows its identifier rather than a
        /// German label.
        /// </summary>
        private static readonly Dictionary<W6100NetworkRole, string> RoleNames = new Dictionary<W6100NetworkRole, string>
        {
            { W6100NetworkRole.Local, "Lokal" },
            { W6100NetworkRole.Server, "BW1-Server" },
            { W6100NetworkRole.Client, "BW2-Arbeitsplatz" },
            { W6100NetworkRole.Unavailable, "Nicht verfügbar" },
            { W6100NetworkRole.Single, "Einzelplatz" }
        };

        /// <summary>
        /// Text for key in the current language. An unknown key is shown as "[W6400:key]", so a
        /// missing entry is visible instead of stopping the form.
        /// </summary>
        internal static string T(string key)
        {
            string text;
            // The null test comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key. A null key yields "[W6400:]", since
            // concatenating null adds nothing, and an unknown key such as "Bak" yields
            // "[W6400:Bak]". The marker is returned as it is, without passing through ProgramText,
            // so it reads the same in every language and the key can be searched for in the
            // calling code.
            if (key == null || !German.TryGetValue(key, out text)) return "[W6400:" + key + "]";
            // Only texts that exist in the table reach W500Localization.ProgramText. It gets the
            // German wording itself as its argument, not the key, and whatever it returns is the
            // result of T. Changing the German wording of an entry therefore changes the argument
            // ProgramText receives.
            return W500Localization.ProgramText(text);
        }

        /// <summary>Formats the text for key with the arguments, in the current culture.</summary>
        internal static string F(string key, params object[] arguments)
        {
            // The format string is whatever T returns, so an unknown key gives a marker without
            // placeholders and the arguments are dropped without notice. Placeholders are filled
            // by position: F("NetshExitCode", 5) fills {0} of the returned text with 5, and
            // StatusOpenFailed needs two arguments for {0} and {1}. Fewer arguments than the
            // highest placeholder index needs make string.Format throw FormatException.
            // CultureInfo.CurrentCulture decides how numbers and dates among the arguments are
            // rendered, for example 1.5 as "1,5" under a German culture.
            return string.Format(CultureInfo.CurrentCulture, T(key), arguments);
        }

        /// <summary>Display name of a network role in the current language.</summary>
        internal static string NetworkRoleText(W6100NetworkRole role)
        {
            // Receives the German role label when the role has an entry in RoleNames.
            string text;
            // Both the table label and the ToString fallback go through
            // W500Localization.ProgramText, so a role missing from RoleNames still reaches it,
            // with its enum identifier as the text. Unlike T, this method never returns a
            // bracketed marker. Local, for instance, gives ProgramText the label "Lokal", while a
            // role without an entry gives it the identifier.
            return W500Localization.ProgramText(RoleNames.TryGetValue(role, out text) ? text : role.ToString());
        }
    }
}
