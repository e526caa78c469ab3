/*
 * Translates a fixed set of German licensing, activation, workstation and network-status messages
 * into the other languages named in Codes, by exact lookup of the German sentence. A single table,
 * keyed by the German text, holds one string per language code in the same order as Codes, with
 * the German text itself in the first column. T passes the application's current language to
 * ForLanguage, which picks the matching column and returns the German input unchanged whenever the
 * text, the row or the language cannot be matched. AddCanonicalTranslations walks the same table
 * in the other direction and fills a caller's dictionary that maps every translation back to its
 * German key. The table is built once, when the type is first used, and the methods shown only
 * read it afterwards.
 */
using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// Static holder for the translation table and its lookups; it has no instances. Exact is
    /// filled by a collection initializer inside the static initializer. If two rows ever share a
    /// German key, Dictionary.Add throws during type initialization, and the first access to any
    /// member of this class fails with a TypeInitializationException instead of an error at the
    /// duplicated row. Every key must therefore stay unique under ordinal comparison, including
    /// keys that differ from another only in leading line breaks or trailing punctuation.
    /// </summary>
    internal static class W6320LicenseText
    {
        /// <summary>
        /// Column order for every row of Exact. A code's position here is the index of its text in
        /// each value array: "de" is 0, "ru" 1, "en" 2, "nl" 3, "fr" 4, "es" 5, "pt" 6, "el" 7.
        /// Column 0 is the German source and is also the fallback for unknown codes. Both lookup
        /// methods require each row to hold exactly Codes.Length entries. To add a language, append
        /// its code here and add one string at the same position to every row. A row left with a
        /// different count is treated as untranslatable: ForLanguage returns the German text for
        /// it, and AddCanonicalTranslations skips it. Codes must stay lowercase because ForLanguage
        /// lowercases its input before searching.
        /// </summary>
        private static readonly string[] Codes = new string[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        /// <summary>
        /// Keys are compared ordinally, so a lookup is exact, case-sensitive and independent of
        /// culture. Callers must pass exactly the same string, including the leading "\r\n\r\n" on
        /// the suffix fragments and the trailing ": " on the label and prefix fragments. For
        /// example, "Lizenzstatus:" without the trailing space is not found and comes back
        /// unchanged. Each value array lists the translations in Codes order, and its first element
        /// repeats the key. Placeholders such as {0} appear in every column, so the string returned
        /// for any language can be formatted with the same arguments. Some rows, such as "Pro", are
        /// identical in every language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Exact = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"Datenordner für die MILELOR-Lizenz fehlt.", new string[]{
                "Datenordner für die MILELOR-Lizenz fehlt.",
                "Не указана папка данных для лицензии MILELOR.",
"The data folder for the MILELOR license is missing.",
"De gegevensmap voor de MILELOR-licentie ontbreekt.",
"Le dossier de données de la licence MILELOR est manquant.",
"Falta la carpeta de datos de la licencia MILELOR.",
"Falta a pasta de dados da licença MILELOR.",
"Λείπει ο φάκελος δεδομένων για την άδεια MILELOR."}},
            {"Die MILELOR-Lizenz wurde bereits für einen anderen Datenordner initialisiert.", new string[]{
                "Die MILELOR-Lizenz wurde bereits für einen anderen Datenordner initialisiert.",
                "Лицензия MILELOR уже инициализирована для другой папки данных.",
"The MILELOR license has already been initialized for a different data folder.",
"De MILELOR-licentie is al voor een andere gegevensmap geïnitialiseerd.",
"La licence MILELOR a déjà été initialisée pour un autre dossier de données.",
"La licencia MILELOR ya se ha inicializado para otra carpeta de datos.",
"A licença MILELOR já foi inicializada para outra pasta de dados.",
"Η άδεια MILELOR έχει ήδη αρχικοποιηθεί για διαφορετικό φάκελο δεδομένων."}},
            {"Die ausgewählte Datei ist keine MILELOR-Freischaltdatei (.bwliz).", new string[]{
                "Die ausgewählte Datei ist keine MILELOR-Freischaltdatei (.bwliz).",
                "Выбранный файл не является файлом активации MILELOR (.bwliz).",
"The selected file is not a MILELOR activation file (.bwliz).",
"Het geselecteerde bestand is geen MILELOR-activeringsbestand (.bwliz).",
"Le fichier sélectionné n’est pas un fichier d’activation MILELOR (.bwliz).",
"El archivo seleccionado no es un archivo de activación de MILELOR (.bwliz).",
"O ficheiro selecionado não é um ficheiro de ativação do MILELOR (.bwliz).",
"Το επιλεγμένο αρχείο δεν είναι αρχείο ενεργοποίησης MILELOR (.bwliz)."}},
            {"Die MILELOR-Freischaltdatei wurde nicht gefunden.", new string[]{
                "Die MILELOR-Freischaltdatei wurde nicht gefunden.",
                "Файл активации MILELOR не найден.",
"The MILELOR activation file was not found.",
"Het MILELOR-activeringsbestand is niet gevonden.",
"Le fichier d’activation MILELOR est introuvable.",
"No se ha encontrado el archivo de activación de MILELOR.",
"O ficheiro de ativação do MILELOR não foi encontrado.",
"Το αρχείο ενεργοποίησης MILELOR δεν βρέθηκε."}},
            {"Die MILELOR-Freischaltdatei besitzt eine unzulässige Größe.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt eine unzulässige Größe.",
                "Размер файла активации MILELOR недопустим.",
"The MILELOR activation file has an invalid size.",
"Het MILELOR-activeringsbestand heeft een ongeldige grootte.",
"La taille du fichier d’activation MILELOR n’est pas autorisée.",
"El archivo de activación de MILELOR tiene un tamaño no válido.",
"O ficheiro de ativação do MILELOR tem um tamanho inválido.",
"Το αρχείο ενεργοποίησης MILELOR έχει μη επιτρεπτό μέγεθος."}},
            {"Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.", new string[]{
                "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.",
                "Загруженный уровень лицензии ниже уже активного уровня Pro. Текущая активация не изменена.",
"The imported license tier is lower than the active Pro tier. The existing activation remains unchanged.",
"Het ingelezen licentieniveau is lager dan het actieve Pro-niveau. De bestaande activering blijft ongewijzigd.",
"Le niveau de licence importé est inférieur au niveau Pro déjà actif. L’activation existante reste inchangée.",
"El nivel de licencia importado es inferior al nivel Pro ya activo. La activación existente no cambia.",
"O nível de licença importado é inferior ao nível Pro já ativo. A ativação existente permanece inalterada.",
"Το επίπεδο της άδειας που εισήχθη είναι χαμηλότερο από το ήδη ενεργό επίπεδο Pro. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."}},
            {"Diese MILELOR-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.", new string[]{
                "Diese MILELOR-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.",
                "Этот файл активации MILELOR уже активен. Ничего не изменено.",
"This MILELOR activation file is already active. Nothing was changed.",
"Dit MILELOR-activeringsbestand is al actief. Er is niets gewijzigd.",
"Ce fichier d’activation MILELOR est déjà actif. Aucune modification n’a été effectuée.",
"Este archivo de activación de MILELOR ya está activo. No se ha modificado nada.",
"Este ficheiro de ativação do MILELOR já está ativo. Nada foi alterado.",
"Αυτό το αρχείο ενεργοποίησης MILELOR είναι ήδη ενεργό. Δεν έγινε καμία αλλαγή."}},
            {"Die geschützte Rückleseprüfung der MILELOR-Lizenz ist fehlgeschlagen.", new string[]{
                "Die geschützte Rückleseprüfung der MILELOR-Lizenz ist fehlgeschlagen.",
                "Защищённая контрольная проверка лицензии MILELOR после записи завершилась ошибкой.",
"The protected read-back check of the MILELOR license failed.",
"De beveiligde terugleescontrole van de MILELOR-licentie is mislukt.",
"Le contrôle protégé de relecture de la licence MILELOR a échoué.",
"Ha fallado la comprobación protegida de relectura de la licencia MILELOR.",
"A verificação protegida de releitura da licença MILELOR falhou.",
"Ο προστατευμένος επανέλεγχος της άδειας MILELOR μετά την εγγραφή απέτυχε."}},
            {"MILELOR wurde erfolgreich als {0} freigeschaltet.", new string[]{
                "MILELOR wurde erfolgreich als {0} freigeschaltet.",
                "MILELOR успешно активирована как {0}.",
"MILELOR was successfully activated as {0}.",
"MILELOR is succesvol geactiveerd als {0}.",
"MILELOR a été activé avec succès en tant que {0}.",
"MILELOR se ha activado correctamente como {0}.",
"O MILELOR foi ativado com êxito como {0}.",
"Το MILELOR ενεργοποιήθηκε επιτυχώς ως {0}."}},
            {"Die MILELOR-Freischaltdatei ist nicht gültig UTF-8-codiert.", new string[]{
                "Die MILELOR-Freischaltdatei ist nicht gültig UTF-8-codiert.",
                "Файл активации MILELOR не имеет допустимой кодировки UTF-8.",
"The MILELOR activation file is not valid UTF-8.",
"Het MILELOR-activeringsbestand is niet geldig als UTF-8 gecodeerd.",
"Le fichier d’activation MILELOR n’est pas encodé correctement en UTF-8.",
"El archivo de activación de MILELOR no está codificado correctamente en UTF-8.",
"O ficheiro de ativação do MILELOR não está codificado corretamente em UTF-8.",
"Το αρχείο ενεργοποίησης MILELOR δεν είναι έγκυρα κωδικοποιημένο σε UTF-8."}},
            {"Die MILELOR-Freischaltdatei konnte nicht übernommen werden: ", new string[]{
                "Die MILELOR-Freischaltdatei konnte nicht übernommen werden: ",
                "Не удалось применить файл активации MILELOR: ",
"The MILELOR activation file could not be applied: ",
"Het MILELOR-activeringsbestand kon niet worden toegepast: ",
"Le fichier d’activation MILELOR n’a pas pu être appliqué : ",
"No se ha podido aplicar el archivo de activación de MILELOR: ",
"Não foi possível aplicar o ficheiro de ativação do MILELOR: ",
"Δεν ήταν δυνατή η εφαρμογή του αρχείου ενεργοποίησης MILELOR: "}},
            {"Die MILELOR-Freischaltdatei ist leer.", new string[]{
                "Die MILELOR-Freischaltdatei ist leer.",
                "Файл активации MILELOR пуст.",
"The MILELOR activation file is empty.",
"Het MILELOR-activeringsbestand is leeg.",
"Le fichier d’activation MILELOR est vide.",
"El archivo de activación de MILELOR está vacío.",
"O ficheiro de ativação do MILELOR está vazio.",
"Το αρχείο ενεργοποίησης MILELOR είναι κενό."}},
            {"Die MILELOR-Freischaltdatei enthält unzulässige Zeichen.", new string[]{
                "Die MILELOR-Freischaltdatei enthält unzulässige Zeichen.",
                "Файл активации MILELOR содержит недопустимые символы.",
"The MILELOR activation file contains invalid characters.",
"Het MILELOR-activeringsbestand bevat ongeldige tekens.",
"Le fichier d’activation MILELOR contient des caractères non autorisés.",
"El archivo de activación de MILELOR contiene caracteres no válidos.",
"O ficheiro de ativação do MILELOR contém caracteres inválidos.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη επιτρεπτούς χαρακτήρες."}},
            {"Die MILELOR-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau.",
                "Структура файла активации MILELOR не соответствует требованиям.",
"The MILELOR activation file does not have the required structure.",
"Het MILELOR-activeringsbestand heeft niet de voorgeschreven structuur.",
"Le fichier d’activation MILELOR ne respecte pas la structure requise.",
"El archivo de activación de MILELOR no tiene la estructura requerida.",
"O ficheiro de ativação do MILELOR não possui a estrutura exigida.",
"Το αρχείο ενεργοποίησης MILELOR δεν έχει την απαιτούμενη δομή."}},
            {"Die MILELOR-Freischaltdatei enthält eine ungültige Zeile.", new string[]{
                "Die MILELOR-Freischaltdatei enthält eine ungültige Zeile.",
                "Файл активации MILELOR содержит недопустимую строку.",
"The MILELOR activation file contains an invalid line.",
"Het MILELOR-activeringsbestand bevat een ongeldige regel.",
"Le fichier d’activation MILELOR contient une ligne non valide.",
"El archivo de activación de MILELOR contiene una línea no válida.",
"O ficheiro de ativação do MILELOR contém uma linha inválida.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη έγκυρη γραμμή."}},
            {"Die MILELOR-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung.",
                "Файл активации MILELOR содержит неверное или повторяющееся поле.",
"The MILELOR activation file contains an incorrect or duplicate field assignment.",
"Het MILELOR-activeringsbestand bevat een onjuiste of dubbele veldtoewijzing.",
"Le fichier d’activation MILELOR contient une affectation de champ incorrecte ou en double.",
"El archivo de activación de MILELOR contiene una asignación de campo incorrecta o duplicada.",
"O ficheiro de ativação do MILELOR contém uma atribuição de campo incorreta ou duplicada.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει λανθασμένη ή διπλή αντιστοίχιση πεδίου."}},
            {"Das Format der MILELOR-Freischaltdatei wird nicht unterstützt.", new string[]{
                "Das Format der MILELOR-Freischaltdatei wird nicht unterstützt.",
                "Формат файла активации MILELOR не поддерживается.",
"The MILELOR activation file format is not supported.",
"Het formaat van het MILELOR-activeringsbestand wordt niet ondersteund.",
"Le format du fichier d’activation MILELOR n’est pas pris en charge.",
"El formato del archivo de activación de MILELOR no es compatible.",
"O formato do ficheiro de ativação do MILELOR não é suportado.",
"Η μορφή του αρχείου ενεργοποίησης MILELOR δεν υποστηρίζεται."}},
            {"Die Freischaltdatei gehört nicht zum Produkt MILELOR.", new string[]{
                "Die Freischaltdatei gehört nicht zum Produkt MILELOR.",
                "Файл активации не относится к продукту MILELOR.",
"The activation file does not belong to product MILELOR.",
"Het activeringsbestand hoort niet bij product MILELOR.",
"Le fichier d’activation n’appartient pas au produit MILELOR.",
"El archivo de activación no pertenece al producto MILELOR.",
"O ficheiro de ativação não pertence ao produto MILELOR.",
"Το αρχείο ενεργοποίησης δεν ανήκει στο προϊόν MILELOR."}},
            {"Die Freischaltdatei gehört nicht zu dieser personalisierten MILELOR.", new string[]{
                "Die Freischaltdatei gehört nicht zu dieser personalisierten MILELOR.",
                "Файл активации не предназначен для этой персонализированной версии MILELOR.",
"The activation file does not belong to this personalized MILELOR.",
"Het activeringsbestand hoort niet bij deze gepersonaliseerde MILELOR.",
"Le fichier d’activation ne correspond pas à cette version personnalisée de MILELOR.",
"El archivo de activación no corresponde a esta MILELOR personalizada.",
"O ficheiro de ativação não corresponde a este MILELOR personalizado.",
"Το αρχείο ενεργοποίησης δεν αντιστοιχεί σε αυτό το εξατομικευμένο MILELOR."}},
            {"Die Lizenzkennung der MILELOR-Freischaltdatei ist ungültig.", new string[]{
                "Die Lizenzkennung der MILELOR-Freischaltdatei ist ungültig.",
                "Идентификатор лицензии в файле активации MILELOR недействителен.",
"The license ID in the MILELOR activation file is invalid.",
"De licentie-ID in het MILELOR-activeringsbestand is ongeldig.",
"L’identifiant de licence du fichier d’activation MILELOR n’est pas valide.",
"El identificador de licencia del archivo de activación de MILELOR no es válido.",
"O identificador de licença do ficheiro de ativação do MILELOR é inválido.",
"Το αναγνωριστικό άδειας στο αρχείο ενεργοποίησης MILELOR δεν είναι έγκυρο."}},
            {"Das Signaturverfahren der MILELOR-Freischaltdatei wird nicht unterstützt.", new string[]{
                "Das Signaturverfahren der MILELOR-Freischaltdatei wird nicht unterstützt.",
                "Алгоритм подписи файла активации MILELOR не поддерживается.",
"The signature algorithm of the MILELOR activation file is not supported.",
"Het handtekeningalgoritme van het MILELOR-activeringsbestand wordt niet ondersteund.",
"L’algorithme de signature du fichier d’activation MILELOR n’est pas pris en charge.",
"El algoritmo de firma del archivo de activación de MILELOR no es compatible.",
"O algoritmo de assinatura do ficheiro de ativação do MILELOR não é suportado.",
"Ο αλγόριθμος υπογραφής του αρχείου ενεργοποίησης MILELOR δεν υποστηρίζεται."}},
            {"Der Ausstellungszeitpunkt der MILELOR-Freischaltdatei ist ungültig.", new string[]{
                "Der Ausstellungszeitpunkt der MILELOR-Freischaltdatei ist ungültig.",
                "Время выпуска файла активации MILELOR недействительно.",
"The issue time of the MILELOR activation file is invalid.",
"Het uitgiftetijdstip van het MILELOR-activeringsbestand is ongeldig.",
"La date d’émission du fichier d’activation MILELOR n’est pas valide.",
"La fecha de emisión del archivo de activación de MILELOR no es válida.",
"A data de emissão do ficheiro de ativação do MILELOR é inválida.",
"Ο χρόνος έκδοσης του αρχείου ενεργοποίησης MILELOR δεν είναι έγκυρος."}},
            {"Der Ausstellungszeitpunkt der MILELOR-Freischaltdatei liegt unzulässig in der Zukunft.", new string[]{
                "Der Ausstellungszeitpunkt der MILELOR-Freischaltdatei liegt unzulässig in der Zukunft.",
                "Время выпуска файла активации MILELOR недопустимо находится в будущем.",
"The issue time of the MILELOR activation file is impermissibly in the future.",
"Het uitgiftetijdstip van het MILELOR-activeringsbestand ligt ongeldig in de toekomst.",
"La date d’émission du fichier d’activation MILELOR se situe de manière non autorisée dans le futur.",
"La fecha de emisión del archivo de activación de MILELOR se encuentra indebidamente en el futuro.",
"A data de emissão do ficheiro de ativação do MILELOR encontra-se indevidamente no futuro.",
"Ο χρόνος έκδοσης του αρχείου ενεργοποίησης MILELOR βρίσκεται ανεπίτρεπτα στο μέλλον."}},
            {"Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein.", new string[]{
                "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein.",
                "Уровень рабочих мест должен быть строго +1, +2, +3 или +4.",
"The workstation tier must be exactly +1, +2, +3 or +4.",
"Het werkplekniveau moet exact +1, +2, +3 of +4 zijn.",
"Le niveau de postes doit être exactement +1, +2, +3 ou +4.",
"El nivel de puestos debe ser exactamente +1, +2, +3 o +4.",
"O nível de postos deve ser exatamente +1, +2, +3 ou +4.",
"Το επίπεδο σταθμών εργασίας πρέπει να είναι ακριβώς +1, +2, +3 ή +4."}},
            {"Die Signatur der MILELOR-Freischaltdatei ist ungültig codiert.", new string[]{
                "Die Signatur der MILELOR-Freischaltdatei ist ungültig codiert.",
                "Подпись файла активации MILELOR закодирована неверно.",
"The signature in the MILELOR activation file is encoded incorrectly.",
"De handtekening in het MILELOR-activeringsbestand is ongeldig gecodeerd.",
"La signature du fichier d’activation MILELOR est encodée de manière non valide.",
"La firma del archivo de activación de MILELOR está codificada incorrectamente.",
"A assinatura do ficheiro de ativação do MILELOR está codificada incorretamente.",
"Η υπογραφή στο αρχείο ενεργοποίησης MILELOR είναι κωδικοποιημένη εσφαλμένα."}},
            {"Die digitale Signatur der MILELOR-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen.", new string[]{
                "Die digitale Signatur der MILELOR-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen.",
                "Цифровая подпись файла активации MILELOR недействительна. Файл не применён.",
"The digital signature of the MILELOR activation file is invalid. The file was not applied.",
"De digitale handtekening van het MILELOR-activeringsbestand is ongeldig. Het bestand is niet toegepast.",
"La signature numérique du fichier d’activation MILELOR n’est pas valide. Le fichier n’a pas été appliqué.",
"La firma digital del archivo de activación de MILELOR no es válida. El archivo no se ha aplicado.",
"A assinatura digital do ficheiro de ativação do MILELOR é inválida. O ficheiro não foi aplicado.",
"Η ψηφιακή υπογραφή του αρχείου ενεργοποίησης MILELOR δεν είναι έγκυρη. Το αρχείο δεν εφαρμόστηκε."}},
            {"Die MILELOR-Freischaltdatei wurde abgelehnt.", new string[]{
                "Die MILELOR-Freischaltdatei wurde abgelehnt.",
                "Файл активации MILELOR отклонён.",
"The MILELOR activation file was rejected.",
"Het MILELOR-activeringsbestand is geweigerd.",
"Le fichier d’activation MILELOR a été refusé.",
"El archivo de activación de MILELOR ha sido rechazado.",
"O ficheiro de ativação do MILELOR foi rejeitado.",
"Το αρχείο ενεργοποίησης MILELOR απορρίφθηκε."}},
            {"Die MILELOR-Lizenz konnte nicht sicher zurückgesetzt werden: ", new string[]{
                "Die MILELOR-Lizenz konnte nicht sicher zurückgesetzt werden: ",
                "Не удалось безопасно восстановить прежнюю лицензию MILELOR: ",
"The previous MILELOR license could not be restored safely: ",
"De vorige MILELOR-licentie kon niet veilig worden hersteld: ",
"La licence MILELOR précédente n’a pas pu être restaurée en toute sécurité : ",
"No se ha podido restaurar de forma segura la licencia MILELOR anterior: ",
"Não foi possível restaurar com segurança a licença MILELOR anterior: ",
"Δεν ήταν δυνατή η ασφαλής επαναφορά της προηγούμενης άδειας MILELOR: "}},
            {"Die MILELOR-Lizenzverwaltung ist noch nicht initialisiert.", new string[]{
                "Die MILELOR-Lizenzverwaltung ist noch nicht initialisiert.",
                "Управление лицензией MILELOR ещё не инициализировано.",
"MILELOR license management has not yet been initialized.",
"Het MILELOR-licentiebeheer is nog niet geïnitialiseerd.",
"La gestion de la licence MILELOR n’est pas encore initialisée.",
"La gestión de la licencia MILELOR aún no se ha inicializado.",
"A gestão da licença MILELOR ainda não foi inicializada.",
"Η διαχείριση αδειών MILELOR δεν έχει ακόμη αρχικοποιηθεί."}},
            {"Ein anderer MILELOR-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.", new string[]{
                "Ein anderer MILELOR-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.",
                "Уже выполняется другой импорт лицензии MILELOR. Повторите операцию после его завершения.",
"Another MILELOR license import is already running. Please retry after it has finished.",
"Er wordt al een andere MILELOR-licentie geïmporteerd. Probeer het opnieuw nadat die bewerking is voltooid.",
"Une autre importation de licence MILELOR est déjà en cours. Réessayez une fois celle-ci terminée.",
"Ya se está ejecutando otra importación de licencia MILELOR. Vuelva a intentarlo cuando haya finalizado.",
"Já está em curso outra importação de licença MILELOR. Tente novamente depois de esta terminar.",
"Εκτελείται ήδη άλλη εισαγωγή άδειας MILELOR. Δοκιμάστε ξανά αφού ολοκληρωθεί."}},
            {"Die gespeicherte MILELOR-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer.", new string[]{
                "Die gespeicherte MILELOR-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer.",
                "Сохранённый идентификатор установки MILELOR повреждён или не принадлежит этому пользователю Windows.",
"The stored MILELOR installation ID is damaged or does not belong to this Windows user.",
"De opgeslagen MILELOR-installatie-ID is beschadigd of hoort niet bij deze Windows-gebruiker.",
"L’identifiant d’installation MILELOR enregistré est endommagé ou n’appartient pas à cet utilisateur Windows.",
"El identificador de instalación de MILELOR guardado está dañado o no pertenece a este usuario de Windows.",
"O identificador de instalação do MILELOR guardado está danificado ou não pertence a este utilizador do Windows.",
"Το αποθηκευμένο αναγνωριστικό εγκατάστασης MILELOR είναι κατεστραμμένο ή δεν ανήκει σε αυτόν τον χρήστη Windows."}},
            {"Die gespeicherte MILELOR-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.", new string[]{
                "Die gespeicherte MILELOR-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.",
                "Сохранённая лицензия MILELOR повреждена или не принадлежит этой установке Windows. Режим Pro остаётся надёжно заблокированным.",
"The stored MILELOR license is damaged or does not belong to this Windows installation. Pro remains securely locked.",
"De opgeslagen MILELOR-licentie is beschadigd of hoort niet bij deze Windows-installatie. Pro blijft veilig geblokkeerd.",
"La licence MILELOR enregistrée est endommagée ou n’appartient pas à cette installation Windows. Le mode Pro reste verrouillé en toute sécurité.",
"La licencia MILELOR guardada está dañada o no pertenece a esta instalación de Windows. Pro permanece bloqueado de forma segura.",
"A licença MILELOR guardada está danificada ou não pertence a esta instalação do Windows. O Pro permanece bloqueado em segurança.",
"Η αποθηκευμένη άδεια MILELOR είναι κατεστραμμένη ή δεν ανήκει σε αυτή την εγκατάσταση των Windows. Το Pro παραμένει με ασφάλεια κλειδωμένο."}},
            {"Die eingelesene MILELOR-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.", new string[]{
                "Die eingelesene MILELOR-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.",
                "Загруженный файл активации MILELOR относится к другому семейству лицензий. Текущая активация не изменена.",
"The imported MILELOR activation file belongs to a different license family. The existing activation remains unchanged.",
"Het ingelezen MILELOR-activeringsbestand hoort bij een andere licentiefamilie. De bestaande activering blijft ongewijzigd.",
"Le fichier d’activation MILELOR importé appartient à une autre famille de licences. L’activation existante reste inchangée.",
"El archivo de activación de MILELOR importado pertenece a otra familia de licencias. La activación existente no cambia.",
"O ficheiro de ativação do MILELOR importado pertence a outra família de licenças. A ativação existente permanece inalterada.",
"Το αρχείο ενεργοποίησης MILELOR που εισήχθη ανήκει σε διαφορετική οικογένεια αδειών. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."}},
            {"Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche MILELOR-Freischaltdatei (.bwliz).", new string[]{
                "Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche MILELOR-Freischaltdatei (.bwliz).",
                "Активен режим Standard. Для сервера и многопользовательского режима требуется действительный личный файл активации MILELOR (.bwliz).",
"Standard is active. Server and multi-user operation require a valid personal MILELOR activation file (.bwliz).",
"Standard is actief. Voor server- en meergebruikersbedrijf is een geldig persoonlijk MILELOR-activeringsbestand (.bwliz) nodig.",
"Le mode Standard est actif. Le serveur et le mode multiposte nécessitent un fichier d’activation MILELOR personnel valide (.bwliz).",
"Standard está activo. El servidor y el modo multipuesto requieren un archivo personal de activación de MILELOR válido (.bwliz).",
"O modo Standard está ativo. O servidor e o modo multiposto exigem um ficheiro pessoal de ativação do MILELOR válido (.bwliz).",
"Η λειτουργία Standard είναι ενεργή. Ο διακομιστής και η λειτουργία πολλών σταθμών απαιτούν έγκυρο προσωπικό αρχείο ενεργοποίησης MILELOR (.bwliz)."}},
            {"\r\n\r\nFreischaltdatei jetzt auswählen?", new string[]{
                "\r\n\r\nFreischaltdatei jetzt auswählen?",
                "\r\n\r\nВыбрать файл активации сейчас?",
"\r\n\r\nSelect the activation file now?",
"\r\n\r\nActiveringsbestand nu selecteren?",
"\r\n\r\nSélectionner maintenant le fichier d’activation ?",
"\r\n\r\n¿Seleccionar ahora el archivo de activación?",
"\r\n\r\nSelecionar agora o ficheiro de ativação?",
"\r\n\r\nΝα επιλεγεί τώρα το αρχείο ενεργοποίησης;"}},
            {"Persönliche MILELOR-Freischaltdatei auswählen", new string[]{
                "Persönliche MILELOR-Freischaltdatei auswählen",
                "Выбрать личный файл активации MILELOR",
"Select personal MILELOR activation file",
"Persoonlijk MILELOR-activeringsbestand selecteren",
"Sélectionner le fichier d’activation MILELOR personnel",
"Seleccionar archivo personal de activación de MILELOR",
"Selecionar ficheiro pessoal de ativação do MILELOR",
"Επιλογή προσωπικού αρχείου ενεργοποίησης MILELOR"}},
            {"MILELOR-Freischaltdateien", new string[]{
                "MILELOR-Freischaltdateien",
                "Файлы активации MILELOR",
"MILELOR activation files",
"MILELOR-activeringsbestanden",
"Fichiers d’activation MILELOR",
"Archivos de activación de MILELOR",
"Ficheiros de ativação do MILELOR",
"Αρχεία ενεργοποίησης MILELOR"}},
            {"\r\n\r\nEine bereits geöffnete MILELOR übernimmt den neuen Lizenzstatus beim nächsten Öffnen der Netzwerkeinstellungen.", new string[]{
                "\r\n\r\nEine bereits geöffnete MILELOR übernimmt den neuen Lizenzstatus beim nächsten Öffnen der Netzwerkeinstellungen.",
                "\r\n\r\nУже открытая MILELOR применит новый статус лицензии при следующем открытии сетевых настроек.",
"\r\n\r\nAn already open MILELOR will apply the new license status the next time the network settings are opened.",
"\r\n\r\nEen reeds geopende MILELOR neemt de nieuwe licentiestatus over zodra de netwerkinstellingen opnieuw worden geopend.",
"\r\n\r\nUne instance MILELOR déjà ouverte appliquera le nouveau statut de licence lors de la prochaine ouverture des paramètres réseau.",
"\r\n\r\nUna MILELOR ya abierta aplicará el nuevo estado de licencia la próxima vez que se abran los ajustes de red.",
"\r\n\r\nUm MILELOR já aberto aplicará o novo estado da licença quando as definições de rede forem abertas novamente.",
"\r\n\r\nΈνα ήδη ανοιχτό MILELOR θα εφαρμόσει τη νέα κατάσταση άδειας την επόμενη φορά που θα ανοίξουν οι ρυθμίσεις δικτύου."}},
            {"Lizenzstatus: ", new string[]{
                "Lizenzstatus: ",
                "Статус лицензии: ",
"License status: ",
"Licentiestatus: ",
"Statut de la licence : ",
"Estado de la licencia: ",
"Estado da licença: ",
"Κατάσταση άδειας: "}},
            {"Serverfunktion: ", new string[]{
                "Serverfunktion: ",
                "Функция сервера: ",
"Server function: ",
"Serverfunctie: ",
"Fonction serveur : ",
"Función del servidor: ",
"Função de servidor: ",
"Λειτουργία διακομιστή: "}},
            {"über MILELOR-LIZENZ-3 freigeschaltet", new string[]{
                "über MILELOR-LIZENZ-3 freigeschaltet",
                "активирована через MILELOR-LIZENZ-3",
"enabled through MILELOR-LIZENZ-3",
"vrijgegeven via MILELOR-LIZENZ-3",
"activée via MILELOR-LIZENZ-3",
"activada mediante MILELOR-LIZENZ-3",
"ativada através de MILELOR-LIZENZ-3",
"ενεργοποιημένη μέσω MILELOR-LIZENZ-3"}},
            {"im Standardmodus gesperrt", new string[]{
                "im Standardmodus gesperrt",
                "заблокирована в режиме Standard",
"locked in Standard mode",
"geblokkeerd in Standard-modus",
"verrouillée en mode Standard",
"bloqueada en modo Standard",
"bloqueada no modo Standard",
"κλειδωμένη στη λειτουργία Standard"}},
            {"Arbeitsplatz-Code: ", new string[]{
                "Arbeitsplatz-Code: ",
                "Код рабочего места: ",
"Workstation code: ",
"Werkplekcode: ",
"Code du poste : ",
"Código del puesto: ",
"Código do posto: ",
"Κωδικός σταθμού εργασίας: "}},
            {"Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben.", new string[]{
                "Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben.",
                "Передавайте этот код только предназначенным для этого рабочим местам ввода результатов.",
"Share this code only with the designated results workstations.",
"Geef deze code alleen door aan de daarvoor bestemde resultatenwerkplekken.",
"Ne transmettez ce code qu’aux postes de résultats prévus.",
"Facilite este código únicamente a los puestos de resultados previstos.",
"Partilhe este código apenas com os postos de resultados previstos.",
"Δώστε αυτόν τον κωδικό μόνο στους προβλεπόμενους σταθμούς εργασίας αποτελεσμάτων."}},
            {"Standard – lokaler Einzelplatz", new string[]{
                "Standard – lokaler Einzelplatz",
                "Standard — локальное одиночное рабочее место",
"Standard – local single workstation",
"Standard – lokale enkele werkplek",
"Standard – poste local unique",
"Standard – puesto local único",
"Standard – posto local único",
"Standard – τοπικός μεμονωμένος σταθμός εργασίας"}},
            {"Pro", new string[]{
                "Pro",
                "Pro",
"Pro",
"Pro",
"Pro",
"Pro",
"Pro",
"Pro"}},
            {"Arbeitsplätze insgesamt", new string[]{
                "Arbeitsplätze insgesamt",
                "рабочих мест всего",
"workstations in total",
"werkplekken in totaal",
"postes au total",
"puestos en total",
"postos no total",
"σταθμοί εργασίας συνολικά"}},
            {"Pro ist nicht freigeschaltet. Bitte eine gültige persönliche MILELOR-Freischaltdatei (.bwliz) per Doppelklick einlesen.", new string[]{
                "Pro ist nicht freigeschaltet. Bitte eine gültige persönliche MILELOR-Freischaltdatei (.bwliz) per Doppelklick einlesen.",
                "Pro не активирован. Откройте действительный личный файл активации MILELOR (.bwliz) двойным щелчком.",
"Pro is not enabled. Open a valid personal MILELOR activation file (.bwliz) by double-clicking it.",
"Pro is niet vrijgegeven. Open een geldig persoonlijk MILELOR-activeringsbestand (.bwliz) met een dubbelklik.",
"Pro n’est pas activé. Ouvrez un fichier d’activation MILELOR personnel valide (.bwliz) par double-clic.",
"Pro no está activado. Abra con doble clic un archivo personal de activación de MILELOR válido (.bwliz).",
"O Pro não está ativado. Abra com duplo clique um ficheiro pessoal de ativação do MILELOR válido (.bwliz).",
"Το Pro δεν είναι ενεργοποιημένο. Ανοίξτε με διπλό κλικ ένα έγκυρο προσωπικό αρχείο ενεργοποίησης MILELOR (.bwliz)."}},
            {"Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.", new string[]{
                "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.",
                "Pro не активирован. Многопользовательский режим остаётся заблокированным.",
"Pro is not enabled. Multi-user operation remains locked.",
"Pro is niet vrijgegeven. Het meergebruikersbedrijf blijft geblokkeerd.",
"Pro n’est pas activé. Le mode multiposte reste verrouillé.",
"Pro no está activado. El modo multipuesto permanece bloqueado.",
"O Pro não está ativado. O modo multiposto permanece bloqueado.",
"Το Pro δεν είναι ενεργοποιημένο. Η λειτουργία πολλών σταθμών παραμένει κλειδωμένη."}},
            {"Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.", new string[]{
                "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.",
                "На сервере нет действительной активации Pro. Многопользовательский режим остаётся заблокированным.",
"The server does not have a valid Pro activation. Multi-user operation remains locked.",
"De server heeft geen geldige Pro-activering. Het meergebruikersbedrijf blijft geblokkeerd.",
"Le serveur ne dispose pas d’une activation Pro valide. Le mode multiposte reste verrouillé.",
"El servidor no tiene una activación Pro válida. El modo multipuesto permanece bloqueado.",
"O servidor não possui uma ativação Pro válida. O modo multiposto permanece bloqueado.",
"Ο διακομιστής δεν διαθέτει έγκυρη ενεργοποίηση Pro. Η λειτουργία πολλών σταθμών παραμένει κλειδωμένη."}},
            {"Die Pro-Freischaltung des Servers ist nicht mehr gültig oder passt nicht zu dieser Sitzung.", new string[]{
                "Die Pro-Freischaltung des Servers ist nicht mehr gültig oder passt nicht zu dieser Sitzung.",
                "Активация Pro на сервере больше недействительна или не соответствует этому сеансу.",
"The server’s Pro activation is no longer valid or does not match this session.",
"De Pro-activering van de server is niet meer geldig of hoort niet bij deze sessie.",
"L’activation Pro du serveur n’est plus valide ou ne correspond pas à cette session.",
"La activación Pro del servidor ya no es válida o no corresponde a esta sesión.",
"A ativação Pro do servidor já não é válida ou não corresponde a esta sessão.",
"Η ενεργοποίηση Pro του διακομιστή δεν είναι πλέον έγκυρη ή δεν αντιστοιχεί σε αυτή τη συνεδρία."}},
            {"Die MILELOR-Freischaltdatei dieses Arbeitsplatzes gehört nicht zur Lizenzfamilie des Servers.", new string[]{
                "Die MILELOR-Freischaltdatei dieses Arbeitsplatzes gehört nicht zur Lizenzfamilie des Servers.",
                "Файл активации MILELOR этого рабочего места не относится к семейству лицензий сервера.",
"This workstation’s MILELOR activation file does not belong to the server’s license family.",
"Het MILELOR-activeringsbestand van deze werkplek hoort niet bij de licentiefamilie van de server.",
"Le fichier d’activation MILELOR de ce poste n’appartient pas à la famille de licences du serveur.",
"El archivo de activación de MILELOR de este puesto no pertenece a la familia de licencias del servidor.",
"O ficheiro de ativação do MILELOR deste posto não pertence à família de licenças do servidor.",
"Το αρχείο ενεργοποίησης MILELOR αυτού του σταθμού δεν ανήκει στην οικογένεια αδειών του διακομιστή."}},
            {"Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.", new string[]{
                "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.",
                "Достигнут разрешённый предел рабочих мест. Это рабочее место не подключено.",
"The licensed workstation limit has been reached. This workstation was not signed in.",
"De vrijgegeven werkpleklimiet is bereikt. Deze werkplek is niet aangemeld.",
"La limite de postes autorisée est atteinte. Ce poste n’a pas été connecté.",
"Se ha alcanzado el límite de puestos autorizado. Este puesto no ha iniciado sesión.",
"Foi atingido o limite de postos autorizado. Este posto não iniciou sessão.",
"Έχει επιτευχθεί το αδειοδοτημένο όριο σταθμών εργασίας. Αυτός ο σταθμός δεν συνδέθηκε."}},
            {"Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.", new string[]{
                "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.",
                "Слишком много попыток входа с этого компьютера. Подождите одну минуту.",
"Too many sign-in attempts from this computer. Please wait one minute.",
"Te veel aanmeldpogingen vanaf deze computer. Wacht één minuut.",
"Trop de tentatives de connexion depuis cet ordinateur. Attendez une minute.",
"Demasiados intentos de inicio de sesión desde este equipo. Espere un minuto.",
"Demasiadas tentativas de início de sessão a partir deste computador. Aguarde um minuto.",
"Πάρα πολλές προσπάθειες σύνδεσης από αυτόν τον υπολογιστή. Περιμένετε ένα λεπτό."}},
            {"Arbeitsplatzkennung passt nicht zur Sitzung.", new string[]{
                "Arbeitsplatzkennung passt nicht zur Sitzung.",
                "Идентификатор рабочего места не соответствует сеансу.",
"The workstation ID does not match the session.",
"De werkplek-ID hoort niet bij de sessie.",
"L’identifiant du poste ne correspond pas à la session.",
"El identificador del puesto no corresponde a la sesión.",
"O identificador do posto não corresponde à sessão.",
"Το αναγνωριστικό σταθμού εργασίας δεν αντιστοιχεί στη συνεδρία."}},
            {"MILELOR-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.", new string[]{
                "MILELOR-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.",
                "Идентификатор лицензии MILELOR не соответствует сеансу. Многопользовательский режим заблокирован.",
"The MILELOR license ID does not match the session. Multi-user operation has been locked.",
"De MILELOR-licentie-ID hoort niet bij de sessie. Het meergebruikersbedrijf is geblokkeerd.",
"L’identifiant de licence MILELOR ne correspond pas à la session. Le mode multiposte a été verrouillé.",
"El identificador de licencia de MILELOR no corresponde a la sesión. El modo multipuesto se ha bloqueado.",
"O identificador de licença do MILELOR não corresponde à sessão. O modo multiposto foi bloqueado.",
"Το αναγνωριστικό άδειας MILELOR δεν αντιστοιχεί στη συνεδρία. Η λειτουργία πολλών σταθμών κλειδώθηκε."}},
            {"MILELOR-Lizenzkennung fehlt. Der Mehrplatzbetrieb wurde gesperrt.", new string[]{
                "MILELOR-Lizenzkennung fehlt. Der Mehrplatzbetrieb wurde gesperrt.",
                "Идентификатор лицензии MILELOR отсутствует. Многопользовательский режим заблокирован.",
"The MILELOR license ID is missing. Multi-user operation has been locked.",
"De MILELOR-licentie-ID ontbreekt. Het meergebruikersbedrijf is geblokkeerd.",
"L’identifiant de licence MILELOR est manquant. Le mode multiposte a été verrouillé.",
"Falta el identificador de licencia de MILELOR. El modo multipuesto se ha bloqueado.",
"Falta o identificador de licença do MILELOR. O modo multiposto foi bloqueado.",
"Λείπει το αναγνωριστικό άδειας MILELOR. Η λειτουργία πολλών σταθμών κλειδώθηκε."}},
            {"Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.", new string[]{
                "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.",
                "Идентификатор рабочего места отсутствует или недействителен. Сбросьте сетевые настройки этого рабочего места.",
"The workstation ID is missing or invalid. Reset this workstation’s network settings.",
"De werkplek-ID ontbreekt of is ongeldig. Stel de netwerkinstellingen van deze werkplek opnieuw in.",
"L’identifiant du poste est manquant ou non valide. Réinitialisez les paramètres réseau de ce poste.",
"El identificador del puesto falta o no es válido. Restablezca los ajustes de red de este puesto.",
"O identificador do posto está em falta ou é inválido. Reponha as definições de rede deste posto.",
"Το αναγνωριστικό σταθμού εργασίας λείπει ή δεν είναι έγκυρο. Επαναφέρετε τις ρυθμίσεις δικτύου αυτού του σταθμού."}},
            {"MILELOR-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.", new string[]{
                "MILELOR-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.",
                "Идентификаторы установки и лицензии MILELOR не соответствуют друг другу. Многопользовательский режим заблокирован.",
"The MILELOR installation and license IDs do not match. Multi-user operation has been locked.",
"De MILELOR-installatie- en licentie-ID horen niet bij elkaar. Het meergebruikersbedrijf is geblokkeerd.",
"Les identifiants d’installation et de licence MILELOR ne correspondent pas. Le mode multiposte a été verrouillé.",
"Los identificadores de instalación y licencia de MILELOR no coinciden. El modo multipuesto se ha bloqueado.",
"Os identificadores de instalação e de licença do MILELOR não correspondem. O modo multiposto foi bloqueado.",
"Τα αναγνωριστικά εγκατάστασης και άδειας MILELOR δεν αντιστοιχούν. Η λειτουργία πολλών σταθμών κλειδώθηκε."}},
            {"Die MILELOR-Lizenz konnte nicht sicher geprüft werden: ", new string[]{
                "Die MILELOR-Lizenz konnte nicht sicher geprüft werden: ",
                "Не удалось безопасно проверить лицензию MILELOR: ",
"The MILELOR license could not be verified securely: ",
"De MILELOR-licentie kon niet veilig worden gecontroleerd: ",
"La licence MILELOR n’a pas pu être vérifiée de manière sûre : ",
"No se ha podido verificar de forma segura la licencia de MILELOR: ",
"Não foi possível verificar a licença MILELOR com segurança: ",
"Δεν ήταν δυνατός ο ασφαλής έλεγχος της άδειας MILELOR: "}},
            {"Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet.", new string[]{
                "Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet.",
                "Активный уровень Pro был изменён. Лишние рабочие места были безопасно отключены.",
"The active Pro tier was changed. Excess workstations were signed out safely.",
"Het actieve Pro-niveau is gewijzigd. Overtollige werkplekken zijn veilig afgemeld.",
"Le niveau Pro actif a été modifié. Les postes excédentaires ont été déconnectés en toute sécurité.",
"Se ha cambiado el nivel Pro activo. Los puestos excedentes se han desconectado de forma segura.",
"O nível Pro ativo foi alterado. Os postos excedentes foram desligados com segurança.",
"Το ενεργό επίπεδο Pro άλλαξε. Οι επιπλέον σταθμοί εργασίας αποσυνδέθηκαν με ασφάλεια."}},
            {"SERVER GESPERRT – die aktive Pro-Freischaltung ist nicht mehr gültig.", new string[]{
                "SERVER GESPERRT – die aktive Pro-Freischaltung ist nicht mehr gültig.",
                "СЕРВЕР ЗАБЛОКИРОВАН — активная лицензия Pro больше недействительна.",
"SERVER LOCKED – the active Pro activation is no longer valid.",
"SERVER GEBLOKKEERD – de actieve Pro-activering is niet meer geldig.",
"SERVEUR VERROUILLÉ – l’activation Pro active n’est plus valide.",
"SERVIDOR BLOQUEADO – la activación Pro activa ya no es válida.",
"SERVIDOR BLOQUEADO – a ativação Pro ativa já não é válida.",
"Ο ΔΙΑΚΟΜΙΣΤΗΣ ΚΛΕΙΔΩΘΗΚΕ – η ενεργή άδεια Pro δεν είναι πλέον έγκυρη."}},
            {"SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden.", new string[]{
                "SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden.",
                "СЕРВЕР ЗАБЛОКИРОВАН — не удалось безопасно проверить активацию Pro.",
"SERVER LOCKED – the Pro activation could not be verified safely.",
"SERVER GEBLOKKEERD – de Pro-activering kon niet veilig worden gecontroleerd.",
"SERVEUR VERROUILLÉ – l’activation Pro n’a pas pu être vérifiée de manière sûre.",
"SERVIDOR BLOQUEADO – no se pudo verificar de forma segura la activación Pro.",
"SERVIDOR BLOQUEADO – não foi possível verificar com segurança a ativação Pro.",
"Ο ΔΙΑΚΟΜΙΣΤΗΣ ΚΛΕΙΔΩΘΗΚΕ – δεν ήταν δυνατή η ασφαλής επαλήθευση της ενεργοποίησης Pro."}},
            {"NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe", new string[]{
                "NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe",
                "СЕТЕВЫЕ НАСТРОЙКИ ОТСУТСТВУЮТ — локальный доступ к данным запрещён",
"NETWORK SETTINGS MISSING – no local data access",
"NETWERKINSTELLINGEN ONTBREKEN – geen lokale gegevenstoegang",
"PARAMÈTRES RÉSEAU MANQUANTS – aucun accès local aux données",
"FALTAN LOS AJUSTES DE RED – sin acceso local a los datos",
"DEFINIÇÕES DE REDE EM FALTA – sem acesso local aos dados",
"ΛΕΙΠΟΥΝ ΟΙ ΡΥΘΜΙΣΕΙΣ ΔΙΚΤΥΟΥ – δεν επιτρέπεται τοπική πρόσβαση στα δεδομένα"}},
            {"NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe", new string[]{
                "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe",
                "СЕТЕВЫЕ НАСТРОЙКИ ПОВРЕЖДЕНЫ — локальный доступ к данным запрещён",
"NETWORK SETTINGS DAMAGED – no local data access",
"NETWERKINSTELLINGEN BESCHADIGD – geen lokale gegevenstoegang",
"PARAMÈTRES RÉSEAU ENDOMMAGÉS – aucun accès local aux données",
"AJUSTES DE RED DAÑADOS – sin acceso local a los datos",
"DEFINIÇÕES DE REDE DANIFICADAS – sem acesso local aos dados",
"ΟΙ ΡΥΘΜΙΣΕΙΣ ΔΙΚΤΥΟΥ ΕΧΟΥΝ ΚΑΤΑΣΤΡΑΦΕΙ – δεν επιτρέπεται τοπική πρόσβαση στα δεδομένα"}},
            {"Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden.", new string[]{
                "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden.",
                "Повреждённые сетевые настройки нельзя незаметно перезаписывать.",
"Damaged network settings must not be overwritten without notice.",
"Beschadigde netwerkinstellingen mogen niet ongemerkt worden overschreven.",
"Les paramètres réseau endommagés ne doivent pas être remplacés sans avertissement.",
"Los ajustes de red dañados no deben sobrescribirse sin aviso.",
"As definições de rede danificadas não podem ser substituídas sem aviso.",
"Οι κατεστραμμένες ρυθμίσεις δικτύου δεν επιτρέπεται να αντικατασταθούν χωρίς προειδοποίηση."}},
            {"Die MILELOR-Freischaltdatei besitzt ungültige Zeilenumbrüche.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt ungültige Zeilenumbrüche.",
                "Файл активации MILELOR содержит недопустимые переводы строк.",
"The MILELOR activation file contains invalid line breaks.",
"Het MILELOR-activeringsbestand bevat ongeldige regeleinden.",
"Le fichier d’activation MILELOR contient des sauts de ligne non valides.",
"El archivo de activación de MILELOR contiene saltos de línea no válidos.",
"O ficheiro de ativação do MILELOR contém quebras de linha inválidas.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη έγκυρες αλλαγές γραμμής."}},
            {"Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise.", new string[]{
                "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise.",
                "Уровень рабочих мест записан не в каноническом виде.",
"The workstation tier is not written in canonical form.",
"Het werkplekniveau is niet in de canonieke vorm geschreven.",
"Le niveau de postes n’est pas écrit sous sa forme canonique.",
"El nivel de puestos no está escrito en su forma canónica.",
"O nível de postos não está escrito na forma canónica.",
"Το επίπεδο σταθμών εργασίας δεν είναι γραμμένο σε κανονικοποιημένη μορφή."}},
            {"Die Signatur der MILELOR-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung.", new string[]{
                "Die Signatur der MILELOR-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung.",
                "Подпись файла активации MILELOR не имеет канонической кодировки RSA-3072.",
"The signature of the MILELOR activation file does not have canonical RSA-3072 encoding.",
"De handtekening van het MILELOR-activeringsbestand heeft geen canonieke RSA-3072-codering.",
"La signature du fichier d’activation MILELOR ne possède pas un codage RSA-3072 canonique.",
"La firma del archivo de activación de MILELOR no tiene una codificación RSA-3072 canónica.",
"A assinatura do ficheiro de ativação do MILELOR não possui uma codificação RSA-3072 canónica.",
"Η υπογραφή του αρχείου ενεργοποίησης MILELOR δεν έχει κανονικοποιημένη κωδικοποίηση RSA-3072."}},
            {"Die MILELOR-Freischaltdatei besitzt unzulässige Leerzeilen.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt unzulässige Leerzeilen.",
                "Файл активации MILELOR содержит недопустимые пустые строки.",
"The MILELOR activation file contains invalid blank lines.",
"Het MILELOR-activeringsbestand bevat niet-toegestane lege regels.",
"Le fichier d’activation MILELOR contient des lignes vides non autorisées.",
"El archivo de activación de MILELOR contiene líneas en blanco no permitidas.",
"O ficheiro de ativação do MILELOR contém linhas em branco não permitidas.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη επιτρεπτές κενές γραμμές."}},
            {"Die MILELOR-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen.", new string[]{
                "Die MILELOR-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen.",
                "Файл активации MILELOR содержит недопустимые краевые символы или табуляцию.",
"The MILELOR activation file contains invalid leading, trailing, or tab characters.",
"Het MILELOR-activeringsbestand bevat niet-toegestane begin-, eind- of tabtekens.",
"Le fichier d’activation MILELOR contient des caractères de début, de fin ou de tabulation non autorisés.",
"El archivo de activación de MILELOR contiene caracteres iniciales, finales o de tabulación no permitidos.",
"O ficheiro de ativação do MILELOR contém carateres iniciais, finais ou de tabulação não permitidos.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη επιτρεπτούς χαρακτήρες στην αρχή, στο τέλος ή χαρακτήρες στηλοθέτη."}},
            {"Die MILELOR-Freischaltdatei enthält unzulässige Steuerzeichen.", new string[]{
                "Die MILELOR-Freischaltdatei enthält unzulässige Steuerzeichen.",
                "Файл активации MILELOR содержит недопустимые управляющие символы.",
"The MILELOR activation file contains invalid control characters.",
"Het MILELOR-activeringsbestand bevat niet-toegestane besturingstekens.",
"Le fichier d’activation MILELOR contient des caractères de contrôle non autorisés.",
"El archivo de activación de MILELOR contiene caracteres de control no permitidos.",
"O ficheiro de ativação do MILELOR contém carateres de controlo não permitidos.",
"Το αρχείο ενεργοποίησης MILELOR περιέχει μη επιτρεπτούς χαρακτήρες ελέγχου."}},
            {"Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.", new string[]{
                "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.",
                "Загруженный уровень лицензии ниже постоянно сохранённого максимального уровня Pro. Существующая привязка не изменена.",
"The imported license tier is below the permanently secured highest Pro tier. The existing binding remains unchanged.",
"Het ingelezen licentieniveau ligt onder het permanent beveiligde hoogste Pro-niveau. De bestaande binding blijft ongewijzigd.",
"Le niveau de licence importé est inférieur au niveau Pro maximal sécurisé durablement. La liaison existante reste inchangée.",
"El nivel de licencia importado es inferior al nivel Pro máximo protegido de forma permanente. La vinculación existente no cambia.",
"O nível de licença importado é inferior ao nível Pro máximo protegido de forma permanente. A associação existente permanece inalterada.",
"Το επίπεδο άδειας που εισήχθη είναι χαμηλότερο από το μόνιμα ασφαλισμένο υψηλότερο επίπεδο Pro. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."}},
            {"Die eingelesene MILELOR-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.", new string[]{
                "Die eingelesene MILELOR-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.",
                "Загруженный файл активации MILELOR относится к другому постоянно привязанному семейству лицензий. Существующая привязка не изменена.",
"The imported MILELOR activation file belongs to a different permanently bound license family. The existing binding remains unchanged.",
"Het ingelezen MILELOR-activeringsbestand hoort bij een andere permanent gebonden licentiefamilie. De bestaande binding blijft ongewijzigd.",
"Le fichier d’activation MILELOR importé appartient à une autre famille de licences liée durablement. La liaison existante reste inchangée.",
"El archivo de activación de MILELOR importado pertenece a otra familia de licencias vinculada permanentemente. La vinculación existente no cambia.",
"O ficheiro de ativação do MILELOR importado pertence a outra família de licenças associada permanentemente. A associação existente permanece inalterada.",
"Το αρχείο ενεργοποίησης MILELOR που εισήχθη ανήκει σε διαφορετική, μόνιμα δεσμευμένη οικογένεια αδειών. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."}},
            {"Die eingelesene MILELOR-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.", new string[]{
                "Die eingelesene MILELOR-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.",
                "Загруженный файл активации MILELOR старше уже активной лицензии. Текущая активация не изменена.",
"The imported MILELOR activation file is older than the activation already in use. The existing activation remains unchanged.",
"Het ingelezen MILELOR-activeringsbestand is ouder dan de reeds actieve activering. De bestaande activering blijft ongewijzigd.",
"Le fichier d’activation MILELOR importé est antérieur à l’activation déjà active. L’activation existante reste inchangée.",
"El archivo de activación de MILELOR importado es anterior a la activación ya activa. La activación existente no cambia.",
"O ficheiro de ativação do MILELOR importado é anterior à ativação já ativa. A ativação existente permanece inalterada.",
"Το αρχείο ενεργοποίησης MILELOR που εισήχθη είναι παλαιότερο από την ήδη ενεργή άδεια. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."}},
            {"Die eingelesene MILELOR-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.", new string[]{
                "Die eingelesene MILELOR-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.",
                "Загруженный файл активации MILELOR старше постоянно сохранённой лицензии. Существующая привязка не изменена.",
"The imported MILELOR activation file is older than the permanently secured activation. The existing binding remains unchanged.",
"Het ingelezen MILELOR-activeringsbestand is ouder dan de permanent beveiligde activering. De bestaande binding blijft ongewijzigd.",
"Le fichier d’activation MILELOR importé est antérieur à l’activation sécurisée durablement. La liaison existante reste inchangée.",
"El archivo de activación de MILELOR importado es anterior a la activación protegida de forma permanente. La vinculación existente no cambia.",
"O ficheiro de ativação do MILELOR importado é anterior à ativação protegida de forma permanente. A associação existente permanece inalterada.",
"Το αρχείο ενεργοποίησης MILELOR που εισήχθη είναι παλαιότερο από τη μόνιμα ασφαλισμένη άδεια. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."}},
            {"Die geschützte Bindung der MILELOR-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.", new string[]{
                "Die geschützte Bindung der MILELOR-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.",
                "Защищённая привязка лицензии MILELOR повреждена. Смена лицензии заблокирована до безопасного восстановления.",
"The protected MILELOR license binding is damaged. License changes remain locked until it is repaired safely.",
"De beveiligde MILELOR-licentiebinding is beschadigd. Licentiewijzigingen blijven geblokkeerd tot een veilige reparatie.",
"La liaison protégée de la licence MILELOR est endommagée. Tout changement de licence reste verrouillé jusqu’à une réparation sûre.",
"La vinculación protegida de la licencia de MILELOR está dañada. Los cambios de licencia permanecen bloqueados hasta una reparación segura.",
"A associação protegida da licença MILELOR está danificada. As alterações de licença permanecem bloqueadas até uma reparação segura.",
"Η προστατευμένη δέσμευση της άδειας MILELOR είναι κατεστραμμένη. Οι αλλαγές άδειας παραμένουν κλειδωμένες μέχρι την ασφαλή αποκατάσταση."}},
            {"Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: ", new string[]{
                "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: ",
                "Не удалось безопасно сохранить идентификатор рабочего места на сервере: ",
"The workstation ID could not be stored securely on the server: ",
"De werkplek-ID kon niet veilig op de server worden opgeslagen: ",
"L’identifiant du poste n’a pas pu être enregistré de manière sûre sur le serveur : ",
"No se ha podido guardar de forma segura el identificador del puesto en el servidor: ",
"Não foi possível guardar com segurança o identificador do posto no servidor: ",
"Δεν ήταν δυνατή η ασφαλής αποθήκευση του αναγνωριστικού σταθμού εργασίας στον διακομιστή: "}},
            {"Diese MILELOR-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.", new string[]{
                "Diese MILELOR-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.",
                "Этот идентификатор установки MILELOR постоянно связан с другим компьютером или другим семейством лицензий. Скопированная установка заблокирована.",
"This MILELOR installation ID is permanently assigned to another computer or license family. A copied installation was locked.",
"Deze MILELOR-installatie-ID is permanent aan een andere computer of licentiefamilie gekoppeld. Een gekopieerde installatie is geblokkeerd.",
"Cet identifiant d’installation MILELOR est lié durablement à un autre ordinateur ou à une autre famille de licences. Une installation copiée a été verrouillée.",
"Este identificador de instalación de MILELOR está vinculado permanentemente a otro equipo o a otra familia de licencias. Se ha bloqueado una instalación copiada.",
"Este identificador de instalação do MILELOR está associado permanentemente a outro computador ou a outra família de licenças. Foi bloqueada uma instalação copiada.",
"Αυτό το αναγνωριστικό εγκατάστασης MILELOR είναι μόνιμα αντιστοιχισμένο σε άλλον υπολογιστή ή άλλη οικογένεια αδειών. Μια αντιγραμμένη εγκατάσταση κλειδώθηκε."}}
        };
        /// <summary>
        /// Translates a German key into the application's current language by delegating to
        /// ForLanguage. It returns a template, not a formatted message: for the row containing {0},
        /// the placeholder is still present in the result. Whatever
        /// W500Localization.CurrentLanguage yields is handled like any other code. A null value
        /// gives German, a code that does not match any entry in Codes gives German, and letter
        /// case is ignored.
        /// </summary>
        internal static string T(string german)
        {
            // The language is read on every call and nothing is cached here. A change of the
            // current language therefore applies from the next call on, while strings that callers
            // already hold keep the language they had when they were fetched.
            return ForLanguage(german, W500Localization.CurrentLanguage);
        }
        /// <summary>
        /// Reports whether a text is one of the German keys of the table. Only keys count: passing
        /// an English or other translation returns false, because the check looks at keys and never
        /// at values. A true result does not promise that ForLanguage will return a different
        /// string. That also requires the row to hold one entry per code and the language to be
        /// found, and for "de" or an unknown code the result is the German text again.
        /// </summary>
        internal static bool CanTranslateExact(string text)
        {
            // The IsNullOrEmpty test runs first, so a null text returns false before it can reach
            // ContainsKey, which throws ArgumentNullException for a null key.
            return !String.IsNullOrEmpty(text) && Exact.ContainsKey(text);
        }
        /// <summary>
        /// Fills the caller's dictionary with a reverse map from every non-empty translation, in
        /// all eight languages including German, to its German key. Entries already in the
        /// dictionary are kept, and whichever row and column reaches a given text first wins. The
        /// result lets a caller turn displayed text in any of these languages back into the key
        /// that T and ForLanguage accept. For example, "The MILELOR activation file is empty." maps
        /// to "Die MILELOR-Freischaltdatei ist leer.", and ForLanguage with that key and "nl" then
        /// returns the Dutch sentence. Matching inside the reverse map follows the comparer the
        /// caller's dictionary was created with.
        /// </summary>
        internal static void AddCanonicalTranslations(Dictionary<string, string> canonical)
        {
            // Rejects a null dictionary before the loop starts, so nothing is read from the table
            // and the call has no partial effect.
            if (canonical == null) throw new ArgumentNullException("canonical");
            // Visits every row of the table. When two rows share the same translated text, the
            // Dictionary's enumeration order decides which German key that text maps to.
            foreach (KeyValuePair<string, string[]> item in Exact)
            {
                // Skips a row as a whole if its array is null or does not hold one entry per code.
                // This is the same rule ForLanguage applies, so the reverse map only contains
                // texts that ForLanguage can actually return for their key.
                if (item.Value == null || item.Value.Length != Codes.Length) continue;
                // All columns are included, column 0 as well. Because column 0 equals the key,
                // every German text also maps to itself, so a caller can pass text that is already
                // German through the reverse map without checking first.
                foreach (string value in item.Value)
                {
                    // The ContainsKey test is needed because Dictionary.Add throws when a key
                    // already exists. For the "Pro" row, the first column adds "Pro" mapped to
                    // "Pro", and the other seven identical columns are skipped instead of
                    // throwing. Null values are skipped because Add would throw on a null key, and
                    // empty ones are skipped as well.
                    if (!String.IsNullOrEmpty(value) && !canonical.ContainsKey(value)) canonical.Add(value, item.Key);
                }
            }
        }
        /// <summary>
        /// Returns the translation of a German key for the given language code, or the input
        /// unchanged wherever that is not possible. For example, with the key "Die
        /// MILELOR-Freischaltdatei wurde abgelehnt." and the code "ES", the code is lowercased to
        /// "es", found at index 5, and the Spanish sentence "El archivo de activación de MILELOR ha
        /// sido rechazado." is returned. The same key with "it" finds no code, falls back to index
        /// 0 and returns the German sentence.
        /// </summary>
        internal static string ForLanguage(string german, string languageCode)
        {
            // Null comes back as null and an empty string comes back as empty. This also keeps a
            // null value away from TryGetValue, which throws on a null key.
            if (String.IsNullOrEmpty(german)) return german;
            // The row array is filled by TryGetValue on the next line.
            string[] values;
            // Falls back to the German input in three cases: the text is not a key (this includes
            // text that has already been translated), the row array is null, or the row does not
            // hold one entry per code. The length check also guards the indexing below, because an
            // index from 0 to 7 is only valid when the array holds eight entries.
            if (!Exact.TryGetValue(german, out values) || values == null || values.Length != Codes.Length) return german;
            // A null code is treated as "de", which selects index 0. The code is lowercased with
            // the invariant culture, so "EN" and "En" both match "en" no matter what the current
            // culture is. Only the bare two-letter codes match: "en-US", "pt-BR" or " en" give -1.
            int index = Array.IndexOf(Codes, (languageCode ?? "de").ToLowerInvariant());
            // An index of -1 is mapped to 0, the German column. Since that column repeats the key,
            // an unknown language returns the input itself. A null element in the selected column
            // also falls back to the German input through ??, while an empty element would be
            // returned as it is.
            return values[index < 0 ? 0 : index] ?? german;
        }
    }
}
