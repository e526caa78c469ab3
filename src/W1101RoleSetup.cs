/*
 * Turns this installation into a client workstation by writing a role marker file, but only after
 * checking the installation state and verifying a full backup file. W1101RoleSetupWords supplies
 * localized texts chosen by the current language; they serve as dialog titles and prompts and as
 * the messages of the exceptions StoreClientRole throws. StoreClientRole runs every check and the
 * write under one lock. It then sets a static pending flag, which RoleChangePending exposes and
 * which rejects any further call for the rest of the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    internal static class W1101RoleSetupWords
    {
        /// <summary>
        /// Returns the argument whose position matches the current language in the fixed order de,
        /// ru, en, nl, fr, es, pt, el. An unknown language gives index -1, which falls back to the
        /// first, German, text. Every property below passes exactly eight texts in that order, so a
        /// shorter list would throw for the later languages. Example: CurrentLanguage "nl" gives
        /// index 3, the fourth text.
        /// </summary>
        private static string L(params string[] text)
        {
            int index = Array.IndexOf(new[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" }, W500Localization.CurrentLanguage);
            return text[index < 0 ? 0 : index];
        }

        internal static string Title
        {
            get { return L("Mit vorhandener BW1 verbinden", "Подключиться к существующему BW1", "Connect to an existing BW1", "Verbinden met bestaande BW1", "Se connecter à un BW1 existant", "Conectar con un BW1 existente", "Ligar a um BW1 existente", "Σύνδεση σε υπάρχον BW1"); }
        }

        internal static string ConfirmTitle
        {
            get { return L("BW2 einrichten", "Настроить BW2", "Set up BW2", "BW2 instellen", "Configurer BW2", "Configurar BW2", "Configurar BW2", "Ρύθμιση BW2"); }
        }

        /// <summary>
        /// Prompt text for the first question. StoreClientRole does not make the backup this text
        /// announces; it only checks a backup file it is given.
        /// </summary>
        internal static string Hint
        {
            get
            {
                return L(
                    "Dieser Rechner wird zum zusätzlichen Arbeitsplatz BW2. BW2 benötigt bei jedem Start eine erreichbare BW1 und einmalig deren Arbeitsplatz-Code. Während der 45-Tage-Demo gibt BW1 zwei BW2-Clients frei. Nach dem Kauf gelten Vollversion und Clientzahl aus der LZM-BWLIZ auf BW1.\r\n\r\nZuerst sichern wir Ihre vorhandenen Daten. Offene Eingaben werden als Entwurf gespeichert. Nichts wird gelöscht. Erst eine separate Bestätigung richtet BW2 für den nächsten Start ein. Fortfahren?",
                    "Этот компьютер станет дополнительным рабочим местом BW2. При каждом запуске BW2 требуется доступный BW1; его код рабочего места вводится один раз. В течение 45-дневного пробного периода BW1 разрешает два клиента BW2. После покупки полная версия и число клиентов определяются LZM-BWLIZ на BW1.\r\n\r\nСначала сохраним резервную копию данных. Открытые записи будут сохранены как черновик. Ничего не удаляется. Только отдельное подтверждение настроит BW2 для следующего запуска. Продолжить?",
                    "This computer will become an additional BW2 workstation. BW2 requires a reachable BW1 on every start and its workstation code once. During the 45-day trial, BW1 allows two BW2 clients. After purchase, full access and the client count follow the LZM BWLIZ on BW1.\r\n\r\nFirst we back up your existing data. Open entries are saved as drafts. Nothing is deleted. A separate confirmation sets up BW2 for the next start. Continue?",
                    "Deze computer wordt een extra BW2-werkplek. BW2 vereist bij elke start een bereikbare BW1 en eenmalig diens werkplekcode. Tijdens de proefperiode van 45 dagen staat BW1 twee BW2-clients toe. Na aankoop gelden de volledige toegang en het aantal clients uit de LZM-BWLIZ op BW1.\r\n\r\nEerst maken we een back-up. Open invoer wordt als concept opgeslagen. Er wordt niets verwijderd. Een afzonderlijke bevestiging stelt BW2 in voor de volgende start. Doorgaan?",
                    "Cet ordinateur deviendra un poste BW2 supplémentaire. À chaque démarrage, BW2 nécessite un BW1 accessible et, une seule fois, son code de poste. Pendant les 45 jours d’essai, BW1 autorise deux clients BW2. Après l’achat, l’accès complet et le nombre de clients sont définis par la BWLIZ du LZM sur BW1.\r\n\r\nNous sauvegardons d’abord vos données. Les saisies ouvertes sont enregistrées comme brouillons. Rien n’est supprimé. Une confirmation séparée configure BW2 pour le prochain démarrage. Continuer ?",
                    "Este equipo será un puesto BW2 adicional. BW2 requiere un BW1 accesible en cada inicio y su código de puesto una sola vez. Durante los 45 días de prueba, BW1 permite dos clientes BW2. Tras la compra, el acceso completo y el número de clientes se definen mediante la BWLIZ del LZM en BW1.\r\n\r\nPrimero guardamos una copia de sus datos. Las entradas abiertas se guardan como borradores. No se borra nada. Una confirmación independiente configura BW2 para el siguiente inicio. ¿Continuar?",
                    "Este computador será um posto BW2 adicional. BW2 requer um BW1 acessível em cada arranque e o respetivo código de posto uma vez. Durante os 45 dias de demonstração, BW1 permite dois clientes BW2. Após a compra, o acesso completo e o número de clientes são definidos pela BWLIZ do LZM no BW1.\r\n\r\nPrimeiro guardamos uma cópia dos dados. As entradas abertas são guardadas como rascunhos. Nada é eliminado. Uma confirmação separada configura BW2 para o próximo arranque. Continuar?",
                    "Αυτός ο υπολογιστής θα γίνει πρόσθετος σταθμός BW2. Το BW2 απαιτεί προσβάσιμο BW1 σε κάθε εκκίνηση και τον κωδικό σταθμού του μία φορά. Κατά τη δοκιμή 45 ημερών, το BW1 επιτρέπει δύο πελάτες BW2. Μετά την αγορά, η πλήρης πρόσβαση και ο αριθμός πελατών καθορίζονται από τη BWLIZ του LZM στο BW1.\r\n\r\nΠρώτα αποθηκεύουμε αντίγραφο των δεδομένων σας. Οι ανοικτές καταχωρίσεις αποθηκεύονται ως πρόχειρα. Δεν διαγράφεται τίποτε. Ξεχωριστή επιβεβαίωση ρυθμίζει το BW2 για την επόμενη εκκίνηση. Συνέχεια;");
            }
        }

        /// <summary>
        /// Second prompt, worded for the point after the backup is verified. StoreClientRole
        /// repeats that verification itself rather than relying on the dialogs running in this
        /// order.
        /// </summary>
        internal static string Confirm
        {
            get
            {
                return L(
                    "Die vollständige Sicherung wurde gespeichert und geprüft.\r\n\r\nDiesen Rechner jetzt für den nächsten Start als BW2 einrichten? Danach arbeitet er mit den Daten und der Freigabe der vorhandenen BW1. Seine bisherigen lokalen Daten bleiben erhalten und sind in der Sicherung verfügbar. BW2 kann nicht allein starten.",
                    "Полная резервная копия сохранена и проверена.\r\n\r\nНастроить этот компьютер как BW2 для следующего запуска? Он будет использовать данные и разрешение существующего BW1. Прежние локальные данные сохраняются и доступны в резервной копии. BW2 не запускается отдельно.",
                    "The full backup has been saved and verified.\r\n\r\nSet up this computer as BW2 for its next start? It will then use the data and authorization of the existing BW1. Its previous local data is retained and available in the backup. BW2 cannot start on its own.",
                    "De volledige back-up is opgeslagen en gecontroleerd.\r\n\r\nDeze computer instellen als BW2 voor de volgende start? Hij gebruikt dan de gegevens en toestemming van de bestaande BW1. De eerdere lokale gegevens blijven behouden en staan in de back-up. BW2 kan niet zelfstandig starten.",
                    "La sauvegarde complète a été enregistrée et vérifiée.\r\n\r\nConfigurer cet ordinateur en BW2 pour son prochain démarrage ? Il utilisera les données et l’autorisation du BW1 existant. Ses anciennes données locales sont conservées et disponibles dans la sauvegarde. BW2 ne peut pas démarrer seul.",
                    "La copia completa se ha guardado y verificado.\r\n\r\n¿Configurar este equipo como BW2 para su próximo inicio? Utilizará los datos y la autorización del BW1 existente. Sus datos locales anteriores se conservan y están disponibles en la copia. BW2 no puede iniciarse solo.",
                    "A cópia completa foi guardada e verificada.\r\n\r\nConfigurar este computador como BW2 para o próximo arranque? Usará os dados e a autorização do BW1 existente. Os dados locais anteriores são mantidos e estão disponíveis na cópia. BW2 não pode iniciar sozinho.",
                    "Το πλήρες αντίγραφο αποθηκεύτηκε και επαληθεύτηκε.\r\n\r\nΝα ρυθμιστεί αυτός ο υπολογιστής ως BW2 για την επόμενη εκκίνηση; Θα χρησιμοποιεί τα δεδομένα και την εξουσιοδότηση του υπάρχοντος BW1. Τα προηγούμενα τοπικά δεδομένα διατηρούνται και είναι διαθέσιμα στο αντίγραφο. Το BW2 δεν ξεκινά αυτόνομα.");
            }
        }

        /// <summary>
        /// Used in two places: when a call arrives while the pending flag is set, and when the
        /// marker just put in place does not read back as written.
        /// </summary>
        internal static string PendingMessage
        {
            get
            {
                return L(
                    "BW2 ist für den nächsten Start eingerichtet. Bitte BW jetzt normal schließen und neu starten. Halten Sie den Arbeitsplatz-Code der gestarteten BW1 bereit. Bis zum Neustart werden keine weiteren Freischaltungen übernommen.",
                    "BW2 настроен для следующего запуска. Закройте BW обычным способом и запустите снова. Подготовьте код рабочего места запущенного BW1. До перезапуска новые активации не принимаются.",
                    "BW2 is set up for the next start. Close BW normally and start it again. Have the workstation code from the running BW1 ready. Further activations are blocked until restart.",
                    "BW2 is ingesteld voor de volgende start. Sluit BW normaal af en start opnieuw. Houd de werkplekcode van de actieve BW1 bij de hand. Verdere activeringen zijn tot de herstart geblokkeerd.",
                    "BW2 est configuré pour le prochain démarrage. Fermez BW normalement puis redémarrez-le. Préparez le code de poste du BW1 démarré. Les autres activations sont bloquées jusqu’au redémarrage.",
                    "BW2 está configurado para el próximo inicio. Cierre BW normalmente y vuelva a iniciarlo. Tenga preparado el código de puesto del BW1 en ejecución. Las nuevas activaciones quedan bloqueadas hasta reiniciar.",
                    "BW2 está configurado para o próximo arranque. Feche BW normalmente e volte a iniciá-lo. Tenha disponível o código de posto do BW1 em execução. Outras ativações ficam bloqueadas até reiniciar.",
                    "Το BW2 ρυθμίστηκε για την επόμενη εκκίνηση. Κλείστε κανονικά το BW και εκκινήστε το ξανά. Έχετε έτοιμο τον κωδικό σταθμού του ενεργού BW1. Άλλες ενεργοποιήσεις αποκλείονται μέχρι την επανεκκίνηση.");
            }
        }

        /// <summary>
        /// Message for the state check that rejects installations whose flags do not match the one
        /// allowed combination.
        /// </summary>
        internal static string Blocked
        {
            get { return L("Nur eine noch nicht vollaktivierte BW1-Demo kann hier als BW2 eingerichtet werden. Eine bestehende Vollversion oder deaktivierte Installation wird nicht umgestellt.", "Здесь можно настроить как BW2 только демоверсию BW1 без полной активации. Полная версия или деактивированная установка не изменяется.", "Only a BW1 demo without full activation can be set up as BW2 here. An existing full version or deactivated installation is not changed.", "Alleen een BW1-demo zonder volledige activering kan hier als BW2 worden ingesteld. Een bestaande volledige versie of gedeactiveerde installatie wordt niet gewijzigd.", "Seule une démo BW1 sans activation complète peut être configurée en BW2 ici. Une version complète ou une installation désactivée n’est pas modifiée.", "Aquí solo se puede configurar como BW2 una demo BW1 sin activación completa. Una versión completa o instalación desactivada no se modifica.", "Só uma demonstração BW1 sem ativação completa pode ser configurada como BW2 aqui. Uma versão completa ou instalação desativada não é alterada.", "Μόνο δοκιμαστικό BW1 χωρίς πλήρη ενεργοποίηση μπορεί να ρυθμιστεί ως BW2 εδώ. Πλήρης έκδοση ή απενεργοποιημένη εγκατάσταση δεν αλλάζει."); }
        }

        /// <summary>
        /// Message shared by every backup check: missing path or hash, a path equal to the marker,
        /// a failed load and a hash mismatch.
        /// </summary>
        internal static string BackupFailed
        {
            get { return L("Die Vollsicherung fehlt, wurde verändert oder konnte nicht geprüft werden. BW2 wurde nicht eingerichtet.", "Резервная копия отсутствует, изменена или не прошла проверку. BW2 не настроен.", "The full backup is missing, changed or could not be verified. BW2 was not set up.", "De volledige back-up ontbreekt, is gewijzigd of kon niet worden gecontroleerd. BW2 is niet ingesteld.", "La sauvegarde complète est absente, modifiée ou invérifiable. BW2 n’a pas été configuré.", "La copia completa falta, se ha modificado o no se ha podido verificar. BW2 no se ha configurado.", "A cópia completa falta, foi alterada ou não pôde ser verificada. BW2 não foi configurado.", "Το πλήρες αντίγραφο λείπει, άλλαξε ή δεν επαληθεύτηκε. Το BW2 δεν ρυθμίστηκε."); }
        }

        /// <summary>
        /// Message shared by a marker found at another location, a reparse point on the role
        /// directory or marker, and a temporary file that reads back differently.
        /// </summary>
        internal static string ExistingAssignment
        {
            get { return L("Eine vorhandene Rollenmarkierung im Programmordner muss zuerst geklärt werden. Sie wurde nicht überschrieben.", "Сначала необходимо проверить существующую отметку роли в папке программы. Она не перезаписана.", "An existing role marker in the program folder needs review first. It was not overwritten.", "Een bestaande rolmarkering in de programmamap moet eerst worden gecontroleerd. Deze is niet overschreven.", "Une attribution de rôle existante dans le dossier du programme doit être vérifiée. Elle n’a pas été remplacée.", "Primero debe revisarse la asignación de rol existente en la carpeta del programa. No se ha sobrescrito.", "É necessário verificar primeiro a atribuição de função na pasta do programa. Não foi substituída.", "Πρέπει πρώτα να ελεγχθεί υπάρχουσα σήμανση ρόλου στον φάκελο προγράμματος. Δεν αντικαταστάθηκε."); }
        }
    }

    internal static class W1101RoleSetup
    {
        /// <summary>
        /// Serializes StoreClientRole as a whole and guards every read and write of
        /// roleChangePending.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set once the marker is in place and never cleared in this class, so it stays true for
        /// the lifetime of the process.
        /// </summary>
        private static bool roleChangePending;
        /// <summary>
        /// The exact bytes written to the marker, with LF line endings. Both read-back checks
        /// compare byte for byte against the encoding of this string.
        /// </summary>
        private const string ClientMarker = "FORMAT=FENRIDOR-BW-ROLLE-1\nROLLE=BW2\n";

        /// <summary>
        /// Reads under the lock, so a caller never sees the flag halfway through a running
        /// StoreClientRole.
        /// </summary>
        internal static bool RoleChangePending
        {
            get { lock (Gate) { return roleChangePending; } }
        }

        /// <summary>
        /// Writes the role marker under productRoot after checks that must all pass. It throws
        /// InvalidOperationException for state problems, and InvalidDataException or IOException
        /// for marker and backup problems. expectedBackupHash must be the SHA-256 of the backup
        /// file as hex text, in either case.
        /// </summary>
        internal static void StoreClientRole(string productRoot, string backupPath, string expectedBackupHash)
        {
            lock (Gate)
            {
                // A second call after a successful or partly successful write is refused.
                if (roleChangePending)
                    throw new InvalidOperationException(W1101RoleSetupWords.PendingMessage);
                // Setup is allowed only when IsW1 is true and both IsFullVersion and IsDeactivated
                // are false.
                if (!W1703InstalledRole.IsW1 || W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated)
                    throw new InvalidOperationException(W1101RoleSetupWords.Blocked);

                // The target is built from productRoot, not from the application base directory,
                // so these two may differ.
                string rollenDirectory = Path.Combine(Path.GetFullPath(productRoot), "ROLLE");
                string marker = Path.Combine(rollenDirectory, "BW-ROLLE.ini");
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Looks for a marker in the two places under the base directory where one could
                // already exist. A file at either place that is not the target itself stops the
                // setup. A marker already at the target path is allowed and gets replaced further
                // down.
                foreach (string existing in new[] { Path.Combine(baseDirectory, "BW-ROLLE.ini"), Path.Combine(baseDirectory, "ROLLE", "BW-ROLLE.ini") })
                {
                    if (File.Exists(existing) && !string.Equals(Path.GetFullPath(existing), marker, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(W1101RoleSetupWords.ExistingAssignment);
                }
                AppData backupData;
                string formatLabel;
                // The conditions short-circuit in order, so TryLoadVerifiedFullBackup runs only
                // when both strings are present and the backup is not the marker path. Passing the
                // marker as the backup is rejected because that file is rewritten below.
                if (string.IsNullOrWhiteSpace(backupPath) ||
                    string.IsNullOrWhiteSpace(expectedBackupHash) ||
                    string.Equals(Path.GetFullPath(backupPath), marker, StringComparison.OrdinalIgnoreCase) ||
                    !W6100DataSafety.TryLoadVerifiedFullBackup(backupPath, out backupData, out formatLabel))
                    throw new InvalidDataException(W1101RoleSetupWords.BackupFailed);
                // The file is hashed separately from the load above, so the stored hash must match
                // the bytes on disk now. FileShare.Read keeps writers out while it is read.
                using (var backupStream = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create())
                {
                    // BitConverter gives text such as "AB-01-FF"; removing the dashes gives
                    // "AB01FF". A full SHA-256 hash therefore becomes 64 upper-case hex
                    // characters, and the case-insensitive compare also accepts lower-case input.
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(backupStream)).Replace("-", ""), expectedBackupHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(W1101RoleSetupWords.BackupFailed);
                }

                // Does nothing if the directory already exists. The attribute checks that follow
                // need it to be present.
                Directory.CreateDirectory(rollenDirectory);
                // Refuses to write when the directory or an existing marker is a reparse point,
                // such as a symbolic link or junction, so the write cannot land at another
                // location.
                if ((File.GetAttributes(rollenDirectory) & FileAttributes.ReparsePoint) != 0 || (File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidDataException(W1101RoleSetupWords.ExistingAssignment);
                // UTF-8 without a byte order mark, so the file holds exactly the marker text. The
                // throwing encoder fails on invalid characters instead of replacing them.
                var data = new UTF8Encoding(false, true).GetBytes(ClientMarker);
                // The temporary file sits beside the marker, so the later Move or Replace stays
                // within one directory. The GUID in "N" format (32 hex digits) keeps concurrent or
                // leftover temporary names from colliding.
                string temporary = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew fails if the name already exists. Flush(true) pushes the bytes to
                    // disk before the read-back.
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(data, 0, data.Length); stream.Flush(true); }
                    // Confirms the temporary file holds exactly the intended bytes before it
                    // becomes the marker.
                    if (!System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(temporary), data))
                        throw new IOException(W1101RoleSetupWords.ExistingAssignment);
                    // Replace swaps the file in without keeping a backup copy and ignores metadata
                    // merge errors. Move handles the case where no marker exists yet.
                    if (File.Exists(marker)) File.Replace(temporary, marker, null, true); else File.Move(temporary, marker);
                    // Set as soon as the marker is in place and before the read-back. If the
                    // read-back below throws, the flag stays true, and any later call is rejected
                    // with PendingMessage.
                    roleChangePending = true;
                    if (!System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(marker), data))
                        throw new IOException(W1101RoleSetupWords.PendingMessage);
                }
                finally
                {
                    // Removes a temporary file left behind by a failure before the Move or
                    // Replace; after a successful swap it no longer exists. Errors here are
                    // swallowed so they do not hide an exception thrown in the try block.
                    try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                }
            }
        }
    }
}
