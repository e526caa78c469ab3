/*
 * Supplies the texts of the licence centre and the licence move in eight languages. Every property
 * hands exactly eight texts to L in the fixed order de, ru, en, nl, fr, es, pt, el, and L picks
 * one by W500Localization.CurrentIndex. The properties build nothing in advance and store nothing,
 * so each read asks for the current index again. A language switch therefore shows up on the next
 * read with no reload or cache reset. Adding a language means appending one text to every call in
 * the same position.
 */
using System;

namespace ZenneRia
{
    /// <summary>
    /// W1101: words of the licence centre and the licence move, in the eight program languages.
    /// </summary>
    internal static class W1101LicenseWords
    {
        /// <summary>
        /// Picks the text of the current language from the eight texts in the order de, ru, en,
        /// nl, fr, es, pt, el. A missing or empty text falls back to the German one.
        /// </summary>
        internal static string L(params string[] text)
        {
            // A null or empty argument list has no German text to fall back on, so the result is
            // the empty string rather than an exception.
            if (text == null || text.Length == 0) return "";
            // The index is read on every call and never cached here, so each property always
            // follows the language that is current at the moment it is read.
            int index = W500Localization.CurrentIndex;
            // An index past the end or an empty entry both return text[0]. For example, index 2
            // with eight texts gives the English text. Index 9 with eight texts gives the German
            // one. L("a", "", "c") at index 1 also gives "a".
            return index < text.Length && !string.IsNullOrEmpty(text[index]) ? text[index] : text[0];
        }

        /// <summary>
        /// The position of each argument is its language. Swapping two of them shows the wrong
        /// language without any error, because L checks only the count and emptiness.
        /// </summary>
        internal static string Title { get { return L("Lizenz und Freischaltung", "Лицензия и активация", "License and activation", "Licentie en activering", "Licence et activation", "Licencia y activación", "Licença e ativação", "Άδεια και ενεργοποίηση"); } }
        internal static string Identity { get { return L("Installationskennung", "Идентификатор установки", "Installation ID", "Installatie-ID", "Identifiant d’installation", "Identificador de instalación", "Identificador de instalação", "Αναγνωριστικό εγκατάστασης"); } }
        internal static string Copy { get { return L("Kopieren", "Копировать", "Copy", "Kopiëren", "Copier", "Copiar", "Copiar", "Αντιγραφή"); } }
        /// <summary>
        /// Each long hint is split one language per line, in the same de, ru, en, nl, fr, es, pt,
        /// el order as the one-line properties. This keeps the positions easy to check against the
        /// L order.
        /// </summary>
        internal static string UpdateHint { get { return L(
            "Updates behalten die Freischaltung. Die Installationskennung wird nur für eine neue persönliche Freischaltdatei benötigt.",
            "Обновления сохраняют активацию. Идентификатор установки нужен только для нового личного файла активации.",
            "Updates keep the activation. The installation ID is only needed for a new personal activation file.",
            "Updates behouden de activering. De installatie-ID is alleen nodig voor een nieuw persoonlijk activeringsbestand.",
            "Les mises à jour conservent l’activation. L’identifiant d’installation n’est nécessaire que pour un nouveau fichier d’activation personnel.",
            "Las actualizaciones conservan la activación. El identificador de instalación solo se necesita para un nuevo archivo de activación personal.",
            "As atualizações mantêm a ativação. O identificador de instalação só é necessário para um novo ficheiro de ativação pessoal.",
            "Οι ενημερώσεις διατηρούν την ενεργοποίηση. Το αναγνωριστικό εγκατάστασης χρειάζεται μόνο για νέο προσωπικό αρχείο ενεργοποίησης."); } }
        /// <summary>
        /// The import label is kept in the same order, so its German first text is also the
        /// fallback for any language whose entry is left empty.
        /// </summary>
        internal static string Import { get { return L("Freischaltdatei einlesen", "Загрузить файл активации", "Import activation file", "Activeringsbestand inlezen", "Importer le fichier d’activation", "Importar archivo de activación", "Importar ficheiro de ativação", "Εισαγωγή αρχείου ενεργοποίησης"); } }
        internal static string Move { get { return L("Lizenz auf einen anderen Computer umziehen", "Перенести лицензию на другой компьютер", "Move license to another computer", "Licentie naar een andere computer verhuizen", "Transférer la licence vers un autre ordinateur", "Trasladar la licencia a otro equipo", "Transferir a licença para outro computador", "Μεταφορά άδειας σε άλλον υπολογιστή"); } }
        /// <summary>
        /// Written as a yes/no question that ends with the deactivation request. The sentences name
        /// the steps in order: full backup first, then deactivation, after which BW stays read-only
        /// on this computer. BW is left untranslated in every language.
        /// </summary>
        internal static string MoveHint { get { return L(
            "Vor dem Umzug zuerst eine vollständige Datensicherung erstellen. Danach wird die Lizenz auf diesem Computer deaktiviert; BW bleibt hier nur lesbar. Der Deaktivierungsnachweis wird für die Freischaltung des neuen Computers benötigt. Lizenz jetzt deaktivieren?",
            "Перед переносом сначала создайте полную резервную копию данных. Затем лицензия на этом компьютере будет деактивирована; BW здесь останется только для чтения. Подтверждение деактивации нужно для активации нового компьютера. Деактивировать лицензию сейчас?",
            "Before moving, first create a complete data backup. The license on this computer is then deactivated; BW stays read-only here. The deactivation proof is needed to activate the new computer. Deactivate the license now?",
            "Maak vóór de verhuizing eerst een volledige back-up. Daarna wordt de licentie op deze computer gedeactiveerd; BW blijft hier alleen-lezen. Het deactiveringsbewijs is nodig voor de activering van de nieuwe computer. Licentie nu deactiveren?",
            "Avant le transfert, créez d’abord une sauvegarde complète. La licence est ensuite désactivée sur cet ordinateur ; BW reste ici en lecture seule. La preuve de désactivation est nécessaire pour activer le nouvel ordinateur. Désactiver la licence maintenant ?",
            "Antes del traslado, cree primero una copia de seguridad completa. Después se desactiva la licencia en este equipo; BW queda aquí en solo lectura. El justificante de desactivación es necesario para activar el nuevo equipo. ¿Desactivar la licencia ahora?",
            "Antes da transferência, crie primeiro uma cópia de segurança completa. Depois a licença é desativada neste computador; o BW fica aqui apenas para leitura. O comprovativo de desativação é necessário para ativar o novo computador. Desativar a licença agora?",
            "Πριν από τη μεταφορά δημιουργήστε πρώτα πλήρες αντίγραφο ασφαλείας. Στη συνέχεια η άδεια απενεργοποιείται σε αυτόν τον υπολογιστή· το BW παραμένει εδώ μόνο για ανάγνωση. Η απόδειξη απενεργοποίησης χρειάζεται για την ενεργοποίηση του νέου υπολογιστή. Απενεργοποίηση της άδειας τώρα;"); } }
        /// <summary>
        /// The backup label sits next to the move texts because MoveHint asks for a complete backup
        /// before deactivating.
        /// </summary>
        internal static string Backup { get { return L("Vollständige Datensicherung erstellen", "Создать полную резервную копию", "Create complete backup", "Volledige back-up maken", "Créer une sauvegarde complète", "Crear copia de seguridad completa", "Criar cópia de segurança completa", "Δημιουργία πλήρους αντιγράφου ασφαλείας"); } }
        /// <summary>
        /// The deactivation label names this computer explicitly in each language, so it cannot be
        /// read as deactivating the new computer.
        /// </summary>
        internal static string Deactivate { get { return L("Lizenz auf diesem Computer deaktivieren", "Деактивировать лицензию на этом компьютере", "Deactivate license on this computer", "Licentie op deze computer deactiveren", "Désactiver la licence sur cet ordinateur", "Desactivar la licencia en este equipo", "Desativar a licença neste computador", "Απενεργοποίηση άδειας σε αυτόν τον υπολογιστή"); } }
        /// <summary>
        /// Proof names the deactivation proof that MoveHint says the new computer needs for
        /// activation.
        /// </summary>
        internal static string Proof { get { return L("Deaktivierungsnachweis", "Подтверждение деактивации", "Deactivation proof", "Deactiveringsbewijs", "Preuve de désactivation", "Justificante de desactivación", "Comprovativo de desativação", "Απόδειξη απενεργοποίησης"); } }
        /// <summary>
        /// The first sentence is written in capitals in every language, followed by an en dash and
        /// the read-only note. The second sentence says the licence was released for a move.
        /// </summary>
        internal static string Inactive { get { return L(
            "LIZENZ DEAKTIVIERT – Nur-Lesen. Die Lizenz wurde für den Umzug auf einen anderen Computer freigegeben.",
            "ЛИЦЕНЗИЯ ДЕАКТИВИРОВАНА – только чтение. Лицензия освобождена для переноса на другой компьютер.",
            "LICENSE DEACTIVATED – read-only. The license was released for the move to another computer.",
            "LICENTIE GEDEACTIVEERD – alleen-lezen. De licentie is vrijgegeven voor de verhuizing naar een andere computer.",
            "LICENCE DÉSACTIVÉE – lecture seule. La licence a été libérée pour le transfert vers un autre ordinateur.",
            "LICENCIA DESACTIVADA – solo lectura. La licencia se liberó para el traslado a otro equipo.",
            "LICENÇA DESATIVADA – apenas leitura. A licença foi libertada para a transferência para outro computador.",
            "Η ΑΔΕΙΑ ΑΠΕΝΕΡΓΟΠΟΙΗΘΗΚΕ – μόνο ανάγνωση. Η άδεια αποδεσμεύτηκε για μεταφορά σε άλλον υπολογιστή."); } }
    }
}
