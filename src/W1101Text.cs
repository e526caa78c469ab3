/*
 * Holds a fixed table of interface texts, each key mapped to eight translations, and returns them
 * in the language picked by a code. T and F look up a key and take the column for
 * W500Localization.CurrentLanguage, and F then fills in placeholders. ThemeName and SessionType
 * first turn an incoming value into one of the table's keys. A second, reverse index built from
 * the same table maps each German text back to its whole row, so TryTranslateGerman can translate
 * a string that is already German without knowing its key. Both dictionaries are filled once
 * during type initialization, main table first, and these methods only read them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;


namespace ZenneRia
{
    /// <summary>
    /// The class is static and has no instance state. The two dictionaries below are built once,
    /// when the type is first used. Every method here then works from those same shared lookups and
    /// only reads them.
    /// </summary>
    internal static class W1101Text
    {
        /// <summary>
        /// Builds the reverse index from German text to translation row by walking every row of
        /// Values and keying it by its first column. It is called only from the GermanEntries
        /// initializer, so it relies on Values already being assigned. The result stores the same
        /// row array references that Values holds, so both dictionaries point at identical arrays.
        /// </summary>
        private static Dictionary<string, string[]> BuildGermanEntries()
        {
            // Ordinal comparison matches the exact characters. "Speichern" finds the Save row, but
            // "speichern" or "Speichern " with a trailing space does not. No culture-specific or
            // case-insensitive folding is applied.
            var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Only the value collection is read, so the key names such as "Save" or "Theme.Blau"
            // play no part in the reverse index. A German text is found even when the caller has
            // no idea which key it belongs to.
            foreach (string[] row in Values.Values)
            {
                // Rows that are null or do not hold exactly eight columns are left out. This lets
                // TryTranslateGerman index any column from 0 to 7 of a found row without a length
                // check of its own.
                if (row != null && row.Length == 8)
                {
                    // Indexer assignment, unlike Add, does not throw on a repeated key. If two
                    // rows had the same German text, the row processed later would replace the
                    // earlier one, and lookups of that text would return only its translations.
                    result[row[0]] = row;
                }
            }
            // An empty Values table, or one with no eight-column rows, yields an empty index. In
            // that case TryTranslateGerman returns false for every text and hands the input back
            // unchanged.
            return result;
        }
        
        /// <summary>
        /// Translates text that is already German into the language given by languageCode, without
        /// needing the table key. It returns true when the exact text is a known German entry and
        /// false otherwise, and in the false case translated still holds the input. Unlike T, it
        /// never throws for an unknown text. It takes its language from the parameter, not from
        /// W500Localization.CurrentLanguage.
        /// </summary>
        internal static bool TryTranslateGerman(string text, string languageCode, out string translated)
        {
            // Assigned before any early return, so the out parameter is always set. On both
            // failing paths it equals the original text.
            translated = text;
            // Null and empty input are rejected up front. For null input, translated is null as
            // well, since it was just copied from text.
            if (string.IsNullOrEmpty(text))
            {
                // Returning here also keeps a null text away from TryGetValue, which throws
                // ArgumentNullException for a null key.
                return false;
            }

            // Filled by TryGetValue through its out argument. It stays null when the text is not
            // in the reverse index.
            string[] entry;
            // The match must be exact under the ordinal comparer. Text with other casing,
            // surrounding spaces, or placeholders already filled in, such as "3 Monat(e)" instead
            // of "{0} Monat(e)", is not found.
            if (!GermanEntries.TryGetValue(text, out entry))
            {
                // The caller keeps the original string here, as assigned at the start of the
                // method.
                return false;
            }

            // Picks the column for the requested language. For example, "Abbrechen" with
            // languageCode "fr" finds the Cancel row, LanguageIndex returns 4, and translated
            // becomes "Annuler". With "xx" or null the index is 0, and the German text comes back.
            translated = entry[LanguageIndex(languageCode)];
            // True means the text was recognised, not that it changed. A German target returns the
            // same string and still reports success.
            return true;
        }        

        /// <summary>
        /// Maps a language code to a column of the translation rows, whose order is German,
        /// Russian, English, Dutch, French, Spanish, Portuguese, Greek, as the entries in Values
        /// show. T and TryTranslateGerman both depend on this order. Adding a language means
        /// extending this switch and every row together, and raising the eight-column checks in T
        /// and BuildGermanEntries.
        /// </summary>
        private static int LanguageIndex(string code)
        {
            // A null code counts as "de". Trim and ToLowerInvariant turn " EN " and "En" into
            // "en", and the invariant culture keeps the lower-casing independent of the user's
            // regional settings.
            code = (code ?? "de").Trim().ToLowerInvariant();
            // Only bare two-letter codes are matched. A regional tag such as "en-US" or "pt-BR" is
            // not split, so it falls through to the German column.
            switch (code)
            {
                // Each case returns that language's position in every row. For example, "ru"
                // selects column 1, so the Summary row yields "Сводка".
                case "ru": return 1;
                case "en": return 2;
                case "nl": return 3;
                case "fr": return 4;
                case "es": return 5;
                case "pt": return 6;
                // "el" is the last column, index 7. This is why rows need exactly eight entries: a
                // shorter row would put this index outside the array, and T and BuildGermanEntries
                // reject such rows.
                case "el": return 7;
                // Anything not listed, including "de" itself and a code that is empty after
                // trimming, selects column 0. German is both the first column and the fallback.
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the text for key in the current language, read from
        /// W500Localization.CurrentLanguage on every call. A change of that value therefore affects
        /// later calls without rebuilding anything here. A missing key, or a row without eight
        /// entries, raises InvalidOperationException instead of returning a blank or the key
        /// itself.
        /// </summary>
        internal static string T(string key)
        {
            // Filled by TryGetValue through its out argument. It stays null when the key is
            // absent.
            string[] row;
            // The short-circuit || evaluates the length check only after a successful lookup, so
            // row is never read when the key is missing. A null key would make TryGetValue throw
            // ArgumentNullException before this message is built.
            if (!Values.TryGetValue(key, out row) || row.Length != 8)
            {
                // The message includes the key, so the failing lookup can be traced. F, ThemeName
                // and SessionType do not catch this exception, so it reaches their callers.
                throw new InvalidOperationException("Incomplete W1101 text: " + key);
            }
            // For example, with CurrentLanguage "nl" and key "Close", LanguageIndex returns 3 and
            // the result is "Sluiten". With CurrentLanguage null, the German "Schließen" is
            // returned.
            return row[LanguageIndex(W500Localization.CurrentLanguage)];
        }

        /// <summary>
        /// Looks up key through T and fills its numbered placeholders from arguments. The caller
        /// must supply enough arguments: "MergeEventPrompt" uses {0} to {3}, so it needs four. With
        /// fewer, string.Format throws FormatException; extra arguments are ignored.
        /// </summary>
        internal static string F(string key, params object[] arguments)
        {
            // The current culture, not the chosen language column, decides how numbers and dates
            // in arguments are formatted. For example, F("Months", 3) with English selected gives
            // "3 month(s)". F("Months", 1) gives "1 month(s)", because the row has no separate
            // singular form.
            return string.Format(CultureInfo.CurrentCulture, T(key), arguments);
        }

        /// <summary>
        /// Turns a theme name into its translated label by prefixing "Theme." and looking the
        /// result up with T. Two names differ from their keys and are rewritten first: "Hellblau"
        /// becomes the Blau entry, and "Blendfreies Weiß" becomes the "Blendfrei Weiß" entry. Every
        /// other name must already match a Theme key exactly.
        /// </summary>
        internal static string ThemeName(string name)
        {
            // For example, "Hellblau" with English selected looks up "Theme.Blau" and returns
            // "Blue". A name outside the table, other casing such as "grün", or null (which gives
            // the key "Theme.") makes T throw InvalidOperationException.
            return T("Theme." + (name == "Hellblau" ? "Blau" :
                name == "Blendfreies Weiß" ? "Blendfrei Weiß" : name));
        }

        /// <summary>
        /// Reduces a free-form session type to one of three translation keys and returns its label
        /// in the current language. It does not throw for unusual input, because anything
        /// unrecognised is shown as a competition.
        /// </summary>
        internal static string SessionType(string type)
        {
            // Null becomes an empty string. Trimming and invariant lower-casing make the
            // comparisons below ignore case and surrounding spaces.
            string value = (type ?? "").Trim().ToLowerInvariant();
            // "training" maps to Training; "meisterschaft" or "championship" maps to Championship;
            // everything else, including "", "wettkampf" and "competition", maps to Competition.
            // For example, " Meisterschaft " becomes "meisterschaft" and, with French selected,
            // returns "Championnat".
            return T(value == "training" ? "Training" :
                value == "meisterschaft" || value == "championship" ? "Championship" :
                "Competition");
        }

        /// <summary>
        /// Main table from key to its eight language texts, in the column order LanguageIndex
        /// expects. Keys are compared ordinally, so ThemeName and SessionType must produce these
        /// exact spellings. The initializer calls Add, so a repeated key throws ArgumentException
        /// during type initialization, and every later use of the class fails with
        /// TypeInitializationException. Some texts hold placeholders for F and embedded line
        /// breaks.
        /// </summary>
        private static readonly Dictionary<string, string[]> Values =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "AverageResult", new[] { "Ø Ergebnis", "Средний результат", "Average result", "Gemiddeld resultaat", "Résultat moyen", "Resultado medio", "Resultado médio", "Μέσο αποτέλεσμα" } },
            { "Unit", new[] { "Einheit", "Единица", "Unit", "Eenheid", "Unité", "Unidad", "Unidade", "Μονάδα" } },
            { "PrintPdf", new[] { "Drucken / PDF", "Печать / PDF", "Print / PDF", "Afdrukken / PDF", "Imprimer / PDF", "Imprimir / PDF", "Imprimir / PDF", "Εκτύπωση / PDF" } },
            { "ExportCsv", new[] { "CSV exportieren", "Экспорт CSV", "Export CSV", "CSV exporteren", "Exporter CSV", "Exportar CSV", "Exportar CSV", "Εξαγωγή CSV" } },
            { "Summary", new[] { "Zusammenfassung", "Сводка", "Summary", "Samenvatting", "Synthèse", "Resumen", "Resumo", "Σύνοψη" } },
            { "IndividualResults", new[] { "Einzelergebnisse", "Отдельные результаты", "Individual results", "Afzonderlijke resultaten", "Résultats individuels", "Resultados individuales", "Resultados individuais", "Ατομικά αποτελέσματα" } },
            { "SavePdf", new[] { "PDF speichern", "Сохранить PDF", "Save PDF", "PDF opslaan", "Enregistrer PDF", "Guardar PDF", "Guardar PDF", "Αποθήκευση PDF" } },
            { "Print", new[] { "Drucken", "Печать", "Print", "Afdrukken", "Imprimer", "Imprimir", "Imprimir", "Εκτύπωση" } },
            { "ChooseOutput", new[] { "Ausgabe wählen", "Выбрать вывод", "Choose output", "Uitvoer kiezen", "Choisir la sortie", "Elegir salida", "Escolher saída", "Επιλογή εξόδου" } },
            { "NoOutputData", new[] { "Keine Daten zur Ausgabe vorhanden.", "Нет данных для вывода.", "No data available for output.", "Geen gegevens beschikbaar voor uitvoer.", "Aucune donnée à exporter.", "No hay datos para la salida.", "Não existem dados para a saída.", "Δεν υπάρχουν δεδομένα για έξοδο." } },
            { "CsvSaved", new[] { "CSV-Datei wurde gespeichert.", "Файл CSV сохранён.", "The CSV file was saved.", "Het CSV-bestand is opgeslagen.", "Le fichier CSV a été enregistré.", "Se guardó el archivo CSV.", "O ficheiro CSV foi guardado.", "Το αρχείο CSV αποθηκεύτηκε." } },
            { "ParallelChanges", new[] { "BM und BW besitzen unterschiedliche Ausgangsstände oder parallele Änderungen.", "У BM и BW разные исходные версии или параллельные изменения.", "BM and BW have different base versions or parallel changes.", "BM en BW hebben verschillende basisversies of gelijktijdige wijzigingen.", "BM et BW ont des versions initiales différentes ou des modifications parallèles.", "BM y BW tienen versiones de origen distintas o cambios paralelos.", "BM e BW têm versões de base diferentes ou alterações paralelas.", "Τα BM και BW έχουν διαφορετικές αρχικές εκδόσεις ή παράλληλες αλλαγές." } },
            { "LegacyConflict", new[] { "Eine alte SMX-Datei darf einen erweiterten Datensatz nicht still überschreiben.", "Старый файл SMX не может незаметно перезаписать расширенную запись.", "An old SMX file must not silently overwrite an extended record.", "Een oud SMX-bestand mag een uitgebreid record niet ongemerkt overschrijven.", "Un ancien fichier SMX ne doit pas écraser silencieusement un enregistrement étendu.", "Un archivo SMX antiguo no puede sobrescribir silenciosamente un registro ampliado.", "Um ficheiro SMX antigo não pode substituir silenciosamente um registo alargado.", "Ένα παλιό αρχείο SMX δεν επιτρέπεται να αντικαθιστά σιωπηρά εκτεταμένη εγγραφή." } },
            { "ExchangePreview", new[] { "SMX-Importvorschau", "Предпросмотр импорта SMX", "SMX import preview", "SMX-importvoorbeeld", "Aperçu de l’import SMX", "Vista previa de importación SMX", "Pré-visualização da importação SMX", "Προεπισκόπηση εισαγωγής SMX" } },
            { "Record", new[] { "Datensatz", "Запись", "Record", "Record", "Enregistrement", "Registro", "Registo", "Εγγραφή" } },
            { "Preview", new[] { "Vorschau", "Предпросмотр", "Preview", "Voorbeeld", "Aperçu", "Vista previa", "Pré-visualização", "Προεπισκόπηση" } },
            { "Decision", new[] { "Entscheidung", "Решение", "Decision", "Beslissing", "Décision", "Decisión", "Decisão", "Απόφαση" } },
            { "MVersion", new[] { "BM-Stand", "Версия BM", "BM version", "BM-versie", "Version BM", "Versión BM", "Versão BM", "Έκδοση BM" } },
            { "WVersion", new[] { "BW-Stand", "Версия BW", "BW version", "BW-versie", "Version BW", "Versión BW", "Versão BW", "Έκδοση BW" } },
            { "Skip", new[] { "Überspringen", "Пропустить", "Skip", "Overslaan", "Ignorer", "Omitir", "Ignorar", "Παράλειψη" } },
            { "ConfirmPreview", new[] { "Vorschau bestätigen", "Подтвердить предпросмотр", "Confirm preview", "Voorbeeld bevestigen", "Confirmer l’aperçu", "Confirmar vista previa", "Confirmar pré-visualização", "Επιβεβαίωση προεπισκόπησης" } },
            { "DecideConflict", new[] { "Bitte jeden Konflikt ausdrücklich entscheiden: BM-Stand, BW-Stand oder Überspringen.", "Для каждого конфликта выберите явно: версия BM, версия BW или пропустить.", "Explicitly resolve every conflict: BM version, BW version or skip.", "Beslis elk conflict expliciet: BM-versie, BW-versie of overslaan.", "Décidez explicitement pour chaque conflit : version BM, version BW ou ignorer.", "Resuelva cada conflicto expresamente: versión BM, versión BW u omitir.", "Resolva cada conflito explicitamente: versão BM, versão BW ou ignorar.", "Επιλύστε ρητά κάθε σύγκρουση: έκδοση BM, έκδοση BW ή παράλειψη." } },
            { "PreviewHint", new[] { "Neu, geändert, unverändert, zurückgezogen/gelöscht und Konflikte werden einzeln angezeigt. BM-Stand übernimmt den eingehenden Datensatz; BW-Stand erhält den vorhandenen. Eine Sicherung erfolgt vor jeder Übernahme.", "Новые, изменённые, неизменённые, отозванные/удалённые записи и конфликты показаны отдельно. Версия BM принимает входящую запись; версия BW сохраняет существующую. Перед каждым применением создаётся резервная копия.", "New, changed, unchanged, withdrawn/deleted records and conflicts are shown individually. BM version accepts the incoming record; BW version keeps the existing one. A backup is created before applying changes.", "Nieuwe, gewijzigde, ongewijzigde, ingetrokken/verwijderde records en conflicten staan apart. BM-versie neemt het inkomende record over; BW-versie behoudt het bestaande. Voor overname wordt een back-up gemaakt.", "Les éléments nouveaux, modifiés, inchangés, retirés/supprimés et les conflits sont affichés séparément. Version BM accepte l’entrée ; version BW conserve l’existant. Une sauvegarde précède l’application.", "Se muestran por separado registros nuevos, cambiados, sin cambios, retirados/eliminados y conflictos. Versión BM acepta el registro entrante; versión BW conserva el existente. Se crea una copia antes de aplicar cambios.", "Registos novos, alterados, inalterados, retirados/eliminados e conflitos surgem separadamente. Versão BM aceita o registo recebido; versão BW conserva o existente. É criada uma cópia antes da aplicação.", "Νέες, αλλαγμένες, αμετάβλητες, αποσυρμένες/διαγραμμένες εγγραφές και συγκρούσεις εμφανίζονται χωριστά. Η έκδοση BM δέχεται την εισερχόμενη εγγραφή· η BW κρατά την υπάρχουσα. Προηγείται αντίγραφο ασφαλείας." } },
            { "MergeEventPrompt", new[] { "Mögliche gemeinsame externe Veranstaltung:\n\n{0}\n{1} · {2}\n{3}\n\nJa: ausdrücklich dieser Veranstaltung zuordnen.\nNein: getrennte Veranstaltung anlegen.\nAbbrechen: gesamten Import abbrechen.", "Возможное общее внешнее мероприятие:\n\n{0}\n{1} · {2}\n{3}\n\nДа: явно связать с этим мероприятием.\nНет: создать отдельное мероприятие.\nОтмена: отменить весь импорт.", "Possible shared external event:\n\n{0}\n{1} · {2}\n{3}\n\nYes: explicitly link to this event.\nNo: create a separate event.\nCancel: cancel the entire import.", "Mogelijk gezamenlijk extern evenement:\n\n{0}\n{1} · {2}\n{3}\n\nJa: expliciet hieraan koppelen.\nNee: afzonderlijk evenement maken.\nAnnuleren: volledige import annuleren.", "Événement extérieur potentiellement commun :\n\n{0}\n{1} · {2}\n{3}\n\nOui : associer explicitement à cet événement.\nNon : créer un événement séparé.\nAnnuler : annuler tout l’import.", "Posible evento externo común:\n\n{0}\n{1} · {2}\n{3}\n\nSí: asociar expresamente a este evento.\nNo: crear un evento separado.\nCancelar: cancelar toda la importación.", "Possível evento externo comum:\n\n{0}\n{1} · {2}\n{3}\n\nSim: associar explicitamente a este evento.\nNão: criar um evento separado.\nCancelar: cancelar toda a importação.", "Πιθανή κοινή εξωτερική διοργάνωση:\n\n{0}\n{1} · {2}\n{3}\n\nΝαι: ρητή αντιστοίχιση σε αυτήν.\nΌχι: δημιουργία χωριστής διοργάνωσης.\nΑκύρωση: ακύρωση όλης της εισαγωγής." } },
            { "IncludePrompt", new[] { "Sollen die externen Wettkampfergebnisse dieses Schützen in seine vollständige Leistungsstatistik einbezogen werden?\n\nJa: einbeziehen.\nNein: getrennt anzeigen.\nDie Auswahl bleibt im Bereich Wettkämpfe außerhalb änderbar.", "Включить внешние результаты этого стрелка в полную статистику?\n\nДа: включить.\nНет: показывать отдельно.\nВыбор можно изменить в разделе внешних соревнований.", "Include this shooter’s external results in their complete performance statistics?\n\nYes: include.\nNo: display separately.\nYou can change this choice under External competitions.", "Externe resultaten van deze schutter opnemen in de volledige prestatiestatistiek?\n\nJa: opnemen.\nNee: apart tonen.\nDit blijft wijzigbaar bij Externe wedstrijden.", "Inclure les résultats extérieurs de ce tireur dans ses statistiques complètes ?\n\nOui : inclure.\nNon : afficher séparément.\nCe choix reste modifiable dans Compétitions extérieures.", "¿Incluir los resultados externos de este tirador en sus estadísticas completas?\n\nSí: incluir.\nNo: mostrar por separado.\nPuede cambiarlo en Competiciones externas.", "Incluir os resultados externos deste atirador nas estatísticas completas?\n\nSim: incluir.\nNão: mostrar separadamente.\nPode alterar a escolha em Competições externas.", "Να συμπεριληφθούν τα εξωτερικά αποτελέσματα του σκοπευτή στα πλήρη στατιστικά του;\n\nΝαι: συμπερίληψη.\nΌχι: χωριστή προβολή.\nΗ επιλογή αλλάζει στους Εξωτερικούς αγώνες." } },
            { "MapDiscipline", new[] { "Disziplin ausdrücklich zuordnen", "Явно сопоставить дисциплину", "Explicitly map discipline", "Discipline expliciet koppelen", "Associer explicitement la discipline", "Asociar la disciplina expresamente", "Associar explicitamente a disciplina", "Ρητή αντιστοίχιση αγωνίσματος" } },
            { "MapHint", new[] { "Die Zuordnung verknüpft den BW-Katalog. Die historischen Regeln und Ergebnisse bleiben unverändert.", "Сопоставление связывает каталог BW. Исторические правила и результаты сохраняются без изменений.", "Mapping links the BW catalogue. Historical rules and results remain unchanged.", "De koppeling verbindt de BW-catalogus. Historische regels en resultaten blijven ongewijzigd.", "L’association relie le catalogue BW. Les règles et résultats historiques restent inchangés.", "La asociación enlaza el catálogo BW. Se conservan las reglas y resultados históricos.", "A associação liga o catálogo BW. As regras e resultados históricos ficam inalterados.", "Η αντιστοίχιση συνδέει τον κατάλογο BW. Οι ιστορικοί κανόνες και τα αποτελέσματα διατηρούνται." } },
            { "ConfirmMapping", new[] { "Zuordnung bestätigen", "Подтвердить сопоставление", "Confirm mapping", "Koppeling bevestigen", "Confirmer l’association", "Confirmar asociación", "Confirmar associação", "Επιβεβαίωση αντιστοίχισης" } },
            { "ReturnPackage", new[] { "SMX-Rückpaket für BM", "Ответный пакет SMX для BM", "SMX return package for BM", "SMX-retourpakket voor BM", "Paquet SMX de retour pour BM", "Paquete SMX de retorno para BM", "Pacote SMX de retorno para BM", "Πακέτο επιστροφής SMX για BM" } },
            { "ReturnPrompt", new[] { "Ausgewählte Datensätze: {0}\nSchütze: {1}\nEmpfängerkennung: {2}\n\nDieses persönliche Rückpaket jetzt speichern?", "Выбранных записей: {0}\nСтрелок: {1}\nИдентификатор получателя: {2}\n\nСохранить личный ответный пакет?", "Selected records: {0}\nShooter: {1}\nRecipient ID: {2}\n\nSave this personal return package now?", "Geselecteerde records: {0}\nSchutter: {1}\nOntvanger-ID: {2}\n\nDit persoonlijke retourpakket nu opslaan?", "Enregistrements sélectionnés : {0}\nTireur : {1}\nIdentifiant destinataire : {2}\n\nEnregistrer ce paquet personnel de retour ?", "Registros seleccionados: {0}\nTirador: {1}\nIdentificador destinatario: {2}\n\n¿Guardar ahora este paquete personal?", "Registos selecionados: {0}\nAtirador: {1}\nIdentificador do destinatário: {2}\n\nGuardar agora este pacote pessoal?", "Επιλεγμένες εγγραφές: {0}\nΣκοπευτής: {1}\nΑναγνωριστικό παραλήπτη: {2}\n\nΑποθήκευση του προσωπικού πακέτου επιστροφής;" } },
            { "ReturnSaved", new[] { "Das persönliche SMX-Rückpaket wurde mit SHA-256-Prüfsumme gespeichert. Die gemeinsame M/BW-Praxisfreigabe bleibt erforderlich.", "Личный ответный пакет SMX сохранён с контрольной суммой SHA-256. Совместная практическая проверка M/BW ещё требуется.", "The personal SMX return package was saved with a SHA-256 checksum. Joint M/BW practical validation is still required.", "Het persoonlijke SMX-retourpakket is met SHA-256-controlesom opgeslagen. Gezamenlijke M/BW-praktijkvalidatie blijft nodig.", "Le paquet personnel SMX a été enregistré avec une somme SHA-256. La validation pratique commune M/BW reste nécessaire.", "Se guardó el paquete SMX personal con suma SHA-256. Sigue pendiente la validación práctica conjunta M/BW.", "O pacote SMX pessoal foi guardado com soma SHA-256. Continua necessária a validação prática conjunta M/BW.", "Το προσωπικό πακέτο SMX αποθηκεύτηκε με άθροισμα SHA-256. Απαιτείται ακόμη κοινή πρακτική επικύρωση M/BW." } },
            { "ChecksumFailed", new[] { "Prüfsumme der geschriebenen Datei stimmt nicht.", "Контрольная сумма записанного файла не совпадает.", "The written file’s checksum does not match.", "De controlesom van het geschreven bestand klopt niet.", "La somme de contrôle du fichier écrit ne correspond pas.", "No coincide la suma de comprobación del archivo escrito.", "A soma de verificação do ficheiro gravado não coincide.", "Το άθροισμα ελέγχου του αρχείου δεν συμφωνεί." } },
            { "ExtendedRequired", new[] { "Für eine sichere Rückkorrektur ist ein erweitertes BM-SMX-Paket mit unveränderlichem Regelsnapshot erforderlich.", "Для безопасного обратного исправления нужен расширенный пакет BM-SMX с неизменяемым снимком правил.", "Safe return corrections require an extended BM-SMX package with an immutable rule snapshot.", "Veilige retourcorrecties vereisen een uitgebreid BM-SMX-pakket met een onveranderlijke regelmomentopname.", "Une correction de retour sûre exige un paquet BM-SMX étendu avec un instantané immuable des règles.", "La corrección segura de retorno exige un paquete BM-SMX ampliado con una instantánea inmutable de reglas.", "A correção segura de retorno exige um pacote BM-SMX alargado com um registo imutável das regras.", "Η ασφαλής διόρθωση επιστροφής απαιτεί εκτεταμένο πακέτο BM-SMX με αμετάβλητο στιγμιότυπο κανόνων." } },
            { "EditMRecord", new[] { "BM-Datensatz korrigieren", "Исправить запись BM", "Correct BM record", "BM-record corrigeren", "Corriger l’enregistrement BM", "Corregir registro BM", "Corrigir registo BM", "Διόρθωση εγγραφής BM" } },
            { "WithdrawRecord", new[] { "Datensatz zurückziehen", "Отозвать запись", "Withdraw record", "Record intrekken", "Retirer l’enregistrement", "Retirar registro", "Retirar registo", "Απόσυρση εγγραφής" } },
            { "SaveRevision", new[] { "Neue Revision speichern", "Сохранить новую редакцию", "Save new revision", "Nieuwe revisie opslaan", "Enregistrer la nouvelle révision", "Guardar nueva revisión", "Guardar nova revisão", "Αποθήκευση νέας αναθεώρησης" } },
            { "RevisionHint", new[] { "Diese Korrektur erstellt eine neue Revision. Ergebniswerte und historische Regeln bleiben erhalten. Vor dem Speichern wird eine vollständige Sicherung erstellt; anschließend ist ein persönliches SMX-Rückpaket möglich.", "Исправление создаёт новую редакцию. Результаты и исторические правила сохраняются. Перед сохранением создаётся полная резервная копия; затем можно создать личный ответный пакет SMX.", "This correction creates a new revision. Result values and historical rules are preserved. A full backup is created before saving; a personal SMX return package can then be created.", "Deze correctie maakt een nieuwe revisie. Resultaten en historische regels blijven behouden. Voor opslaan wordt een volledige back-up gemaakt; daarna is een persoonlijk SMX-retourpakket mogelijk.", "Cette correction crée une nouvelle révision. Les résultats et règles historiques sont conservés. Une sauvegarde complète précède l’enregistrement ; un paquet personnel SMX peut ensuite être créé.", "La corrección crea una nueva revisión. Se conservan resultados y reglas históricas. Antes de guardar se crea una copia completa; después puede crear un paquete SMX personal de retorno.", "A correção cria uma nova revisão. Os resultados e regras históricos são preservados. É criada uma cópia completa antes de guardar; depois pode criar um pacote SMX pessoal de retorno.", "Η διόρθωση δημιουργεί νέα αναθεώρηση. Αποτελέσματα και ιστορικοί κανόνες διατηρούνται. Προηγείται πλήρες αντίγραφο ασφαλείας· μετά είναι δυνατή η προσωπική επιστροφή SMX." } },
            { "WholeNumbers", new[] { "Platzierung/Teilnehmerzahl müssen ganze Zahlen sein.", "Место и число участников должны быть целыми числами.", "Placement and participant count must be whole numbers.", "Plaats en deelnemersaantal moeten gehele getallen zijn.", "Classement et nombre de participants doivent être des entiers.", "El puesto y el número de participantes deben ser enteros.", "A classificação e o número de participantes devem ser inteiros.", "Η κατάταξη και ο αριθμός συμμετεχόντων πρέπει να είναι ακέραιοι." } },
            { "StatusNew", new[] { "neu", "новая", "new", "nieuw", "nouveau", "nuevo", "novo", "νέο" } },
            { "StatusChanged", new[] { "geändert", "изменена", "changed", "gewijzigd", "modifié", "cambiado", "alterado", "τροποποιημένο" } },
            { "StatusUnchanged", new[] { "unverändert", "без изменений", "unchanged", "ongewijzigd", "inchangé", "sin cambios", "inalterado", "αμετάβλητο" } },
            { "StatusOlder", new[] { "unverändert/älter", "без изменений/старее", "unchanged/older", "ongewijzigd/ouder", "inchangé/antérieur", "sin cambios/anterior", "inalterado/anterior", "αμετάβλητο/παλαιότερο" } },
            { "StatusConflict", new[] { "Konflikt", "Конфликт", "Conflict", "Conflict", "Conflit", "Conflicto", "Conflito", "Σύγκρουση" } },
            { "StatusWithdrawn", new[] { "zurückgezogen/gelöscht", "отозвана/удалена", "withdrawn/deleted", "ingetrokken/verwijderd", "retiré/supprimé", "retirado/eliminado", "retirado/eliminado", "αποσυρμένο/διαγραμμένο" } },
            { "UiSettings", new[] { "Optionale Menüs und Updates", "Необязательные меню и обновления", "Optional menus and updates", "Optionele menu’s en updates", "Menus facultatifs et mises à jour", "Menús opcionales y actualizaciones", "Menus opcionais e atualizações", "Προαιρετικά μενού και ενημερώσεις" } },
            { "NavigationHint", new[] { "Angekreuzte Menüs werden angezeigt. Ausblenden verändert keine Daten oder Freischaltungen. Bearbeiten, Datensicherung, Hilfe und Einstellungen bleiben erreichbar.", "Отмеченные меню видны. Скрытие не меняет данные или права. Редактирование, резервное копирование, справка и настройки остаются доступны.", "Checked menus are visible. Hiding menus changes no data or licensed rights. Editing, backup, help and settings remain accessible.", "Aangevinkte menu’s zijn zichtbaar. Verbergen verandert geen gegevens of licentierechten. Bewerken, back-up, hulp en instellingen blijven bereikbaar.", "Les menus cochés sont visibles. Les masquer ne modifie ni les données ni les droits. Modification, sauvegarde, aide et paramètres restent accessibles.", "Se muestran los menús marcados. Ocultarlos no cambia datos ni permisos. Edición, copia de seguridad, ayuda y ajustes siguen accesibles.", "Os menus assinalados ficam visíveis. Ocultá-los não altera dados nem direitos. Edição, cópia de segurança, ajuda e definições continuam acessíveis.", "Τα επιλεγμένα μενού εμφανίζονται. Η απόκρυψη δεν αλλάζει δεδομένα ή δικαιώματα. Επεξεργασία, αντίγραφα, βοήθεια και ρυθμίσεις παραμένουν διαθέσιμα." } },
            { "OnlineUpdates", new[] { "Online-Updates wünschen (standardmäßig aus)", "Запрашивать онлайн-обновления (по умолчанию выключено)", "Request online updates (off by default)", "Online-updates wensen (standaard uit)", "Souhaiter les mises à jour en ligne (désactivé par défaut)", "Solicitar actualizaciones en línea (desactivado de inicio)", "Solicitar atualizações online (desativado por defeito)", "Επιθυμία διαδικτυακών ενημερώσεων (αρχικά ανενεργή)" } },
            { "UpdatesPrepared", new[] { "Online-Updates sind vorbereitet, aber noch nicht freigegeben. Die Auswahl wird gespeichert; es wird keine Verbindung hergestellt. Bis zur Freigabe aktualisiert das neue BW-Demo-Paket auch Ihre Vollversion.", "Онлайн-обновления подготовлены, но ещё не разрешены. Выбор сохраняется; соединение не устанавливается. До разрешения новый пакет BW Demo обновляет и полную версию.", "Online updates are prepared but not released. Your preference is saved; no connection is made. Until release, the new BW Demo package also updates your full version.", "Online-updates zijn voorbereid maar nog niet vrijgegeven. Uw voorkeur wordt bewaard; er wordt geen verbinding gemaakt. Het nieuwe BW Demo-pakket werkt ook uw volledige versie bij.", "Les mises à jour en ligne sont préparées mais pas encore activées. Votre choix est enregistré sans connexion. Le nouveau paquet BW Demo met aussi à jour votre version complète.", "Las actualizaciones en línea están preparadas, pero no activadas. Se guarda la elección sin conectar. El nuevo paquete BW Demo también actualiza la versión completa.", "As atualizações online estão preparadas mas não ativadas. A preferência é guardada sem ligação. O novo pacote BW Demo também atualiza a versão completa.", "Οι διαδικτυακές ενημερώσεις είναι έτοιμες αλλά δεν έχουν ενεργοποιηθεί. Η επιλογή αποθηκεύεται χωρίς σύνδεση. Το νέο πακέτο BW Demo ενημερώνει και την πλήρη έκδοση." } },
            { "Route.mobile", new[] { "BM-Datenaustausch", "Обмен данными BM", "BM data exchange", "BM-gegevensuitwisseling", "Échange de données BM", "Intercambio de datos BM", "Troca de dados BM", "Ανταλλαγή δεδομένων BM" } },
            { "Route.external", new[] { "Wettkämpfe außerhalb", "Внешние соревнования", "External competitions", "Externe wedstrijden", "Compétitions extérieures", "Competiciones externas", "Competições externas", "Εξωτερικοί αγώνες" } },
            { "Route.development", new[] { "Persönliche Leistungsentwicklung", "Личная динамика результатов", "Personal performance development", "Persoonlijke prestatieontwikkeling", "Progression personnelle des résultats", "Evolución personal del rendimiento", "Evolução pessoal do desempenho", "Προσωπική εξέλιξη επιδόσεων" } },
            { "Route.catalog", new[] { "Disziplinkatalog", "Каталог дисциплин", "Discipline catalogue", "Disciplinecatalogus", "Catalogue des disciplines", "Catálogo de disciplinas", "Catálogo de disciplinas", "Κατάλογος αγωνισμάτων" } },
            { "Route.free-disciplines", new[] { "Freie Disziplinen und Austausch", "Свободные дисциплины и обмен", "Custom disciplines and exchange", "Eigen disciplines en uitwisseling", "Disciplines personnalisées et échange", "Disciplinas propias e intercambio", "Disciplinas próprias e troca", "Προσαρμοσμένα αγωνίσματα και ανταλλαγή" } },
            { "Route.invitations", new[] { "Einladungen", "Приглашения", "Invitations", "Uitnodigingen", "Invitations", "Invitaciones", "Convites", "Προσκλήσεις" } },
            { "Route.certificates", new[] { "Urkunden", "Грамоты", "Certificates", "Oorkonden", "Diplômes", "Diplomas", "Diplomas", "Διπλώματα" } },
            { "Route.club-directory", new[] { "Vereinsverzeichnis", "Справочник клубов", "Club directory", "Verenigingenregister", "Annuaire des clubs", "Directorio de clubes", "Diretório de clubes", "Κατάλογος συλλόγων" } },
            { "Save", new[] { "Speichern", "Сохранить", "Save", "Opslaan", "Enregistrer", "Guardar", "Guardar", "Αποθήκευση" } },
            { "Cancel", new[] { "Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση" } },
            { "Close", new[] { "Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο" } },
            { "Defaults", new[] { "Standard wiederherstellen", "Восстановить стандарт", "Restore defaults", "Standaard herstellen", "Rétablir les valeurs initiales", "Restaurar valores iniciales", "Repor valores iniciais", "Επαναφορά προεπιλογών" } },
            { "ShowAll", new[] { "Alles anzeigen", "Показать всё", "Show all", "Alles tonen", "Tout afficher", "Mostrar todo", "Mostrar tudo", "Εμφάνιση όλων" } },
            { "SaveFailed", new[] { "Die Änderung konnte nicht gespeichert werden.", "Не удалось сохранить изменение.", "The change could not be saved.", "De wijziging kon niet worden opgeslagen.", "La modification n’a pas pu être enregistrée.", "No se pudo guardar el cambio.", "Não foi possível guardar a alteração.", "Η αλλαγή δεν αποθηκεύτηκε." } },
            { "Theme.Grün", new[] { "Grün", "Зелёный", "Green", "Groen", "Vert", "Verde", "Verde", "Πράσινο" } },
            { "Theme.Blau", new[] { "Blau", "Синий", "Blue", "Blauw", "Bleu", "Azul", "Azul", "Μπλε" } },
            { "Theme.Rot", new[] { "Rot", "Красный", "Red", "Rood", "Rouge", "Rojo", "Vermelho", "Κόκκινο" } },
            { "Theme.Anthrazit", new[] { "Anthrazit", "Антрацит", "Anthracite", "Antraciet", "Anthracite", "Antracita", "Antracite", "Ανθρακί" } },
            { "Theme.Blendfrei Weiß", new[] { "Blendfrei Weiß", "Белый без бликов", "Glare-free white", "Wit zonder verblinding", "Blanc sans éblouissement", "Blanco sin deslumbramiento", "Branco sem encandeamento", "Λευκό χωρίς θάμβωση" } },
            { "Theme.Schwarz", new[] { "Schwarz", "Чёрный", "Black", "Zwart", "Noir", "Negro", "Preto", "Μαύρο" } },
            { "Theme.Weiß", new[] { "Weiß", "Белый", "White", "Wit", "Blanc", "Blanco", "Branco", "Λευκό" } },
            { "Shooter", new[] { "Schütze", "Стрелок", "Shooter", "Schutter", "Tireur", "Tirador", "Atirador", "Σκοπευτής" } },
            { "AllShooters", new[] { "Alle Schützen", "Все стрелки", "All shooters", "Alle schutters", "Tous les tireurs", "Todos los tiradores", "Todos os atiradores", "Όλοι οι σκοπευτές" } },
            { "Period", new[] { "Zeitraum", "Период", "Period", "Periode", "Période", "Período", "Período", "Περίοδος" } },
            { "Months", new[] { "{0} Monat(e)", "{0} мес.", "{0} month(s)", "{0} maand(en)", "{0} mois", "{0} mes(es)", "{0} mês/meses", "{0} μήνες" } },
            { "FreePeriod", new[] { "Freier Zeitraum", "Произвольный период", "Custom period", "Vrije periode", "Période libre", "Período libre", "Período livre", "Ελεύθερη περίοδος" } },
            { "From", new[] { "Von", "С", "From", "Van", "Du", "Desde", "De", "Από" } },
            { "To", new[] { "Bis", "По", "To", "Tot", "Au", "Hasta", "Até", "Έως" } },
            { "AllTypes", new[] { "Alle Arten gemeinsam", "Все виды вместе", "All types combined", "Alle soorten samen", "Tous les types ensemble", "Todos los tipos juntos", "Todos os tipos juntos", "Όλοι οι τύποι μαζί" } },
            { "Training", new[] { "Training", "Тренировка", "Training", "Training", "Entraînement", "Entrenamiento", "Treino", "Προπόνηση" } },
            { "Competition", new[] { "Wettkampf", "Соревнование", "Competition", "Wedstrijd", "Compétition", "Competición", "Competição", "Αγώνας" } },
            { "Championship", new[] { "Meisterschaft", "Чемпионат", "Championship", "Kampioenschap", "Championnat", "Campeonato", "Campeonato", "Πρωτάθλημα" } },
            { "Discipline", new[] { "Disziplin", "Дисциплина", "Discipline", "Discipline", "Discipline", "Disciplina", "Disciplina", "Αγώνισμα" } },
            { "AllDisciplines", new[] { "Alle Disziplinen (getrennt)", "Все дисциплины (отдельно)", "All disciplines (separate)", "Alle disciplines (apart)", "Toutes les disciplines (séparées)", "Todas las disciplinas (separadas)", "Todas as disciplinas (separadas)", "Όλα τα αγωνίσματα (χωριστά)" } },
            { "Date", new[] { "Datum", "Дата", "Date", "Datum", "Date", "Fecha", "Data", "Ημερομηνία" } },
            { "Event", new[] { "Veranstaltung", "Мероприятие", "Event", "Evenement", "Événement", "Evento", "Evento", "Διοργάνωση" } },
            { "Organizer", new[] { "Ausrichter", "Организатор", "Organizer", "Organisator", "Organisateur", "Organizador", "Organizador", "Διοργανωτής" } },
            { "Location", new[] { "Ort", "Место", "Location", "Locatie", "Lieu", "Lugar", "Local", "Τόπος" } },
            { "Level", new[] { "Ebene", "Уровень", "Level", "Niveau", "Niveau", "Nivel", "Nível", "Επίπεδο" } },
            { "Type", new[] { "Art", "Вид", "Type", "Soort", "Type", "Tipo", "Tipo", "Τύπος" } },
            { "Result", new[] { "Ergebnis", "Результат", "Result", "Resultaat", "Résultat", "Resultado", "Resultado", "Αποτέλεσμα" } },
            { "Maximum", new[] { "Maximum", "Максимум", "Maximum", "Maximum", "Maximum", "Máximo", "Máximo", "Μέγιστο" } },
            { "Placement", new[] { "Platzierung", "Место в зачёте", "Placement", "Plaats", "Classement", "Puesto", "Classificação", "Κατάταξη" } },
            { "Participants", new[] { "Teilnehmerzahl", "Число участников", "Participants", "Deelnemers", "Participants", "Participantes", "Participantes", "Συμμετέχοντες" } },
            { "Revision", new[] { "Revision", "Редакция", "Revision", "Revisie", "Révision", "Revisión", "Revisão", "Αναθεώρηση" } },
            { "Source", new[] { "Quelle", "Источник", "Source", "Bron", "Source", "Origen", "Origem", "Πηγή" } },
            { "Details", new[] { "Details", "Подробности", "Details", "Details", "Détails", "Detalles", "Detalhes", "Λεπτομέρειες" } },
            { "EditEvent", new[] { "Veranstaltung / Notiz bearbeiten", "Изменить мероприятие / заметку", "Edit event / note", "Evenement / notitie bewerken", "Modifier événement / note", "Editar evento / nota", "Editar evento / nota", "Επεξεργασία διοργάνωσης / σημείωσης" } },
            { "ReturnToM", new[] { "Auswahl persönlich an BM zurückgeben", "Вернуть выбор лично в BM", "Return personal selection to BM", "Persoonlijke selectie terug naar BM", "Renvoyer la sélection personnelle vers BM", "Devolver selección personal a BM", "Devolver seleção pessoal ao BM", "Επιστροφή προσωπικής επιλογής στο BM" } },
            { "ExternalInclude", new[] { "Externe Ergebnisse dieses Schützen in Gesamtstatistik berücksichtigen", "Учитывать внешние результаты этого стрелка в общей статистике", "Include this shooter’s external results in overall statistics", "Externe resultaten van deze schutter meetellen in totaalstatistiek", "Inclure les résultats extérieurs de ce tireur dans les statistiques globales", "Incluir resultados externos de este tirador en las estadísticas generales", "Incluir resultados externos deste atirador nas estatísticas globais", "Συμπερίληψη εξωτερικών αποτελεσμάτων του σκοπευτή στα συνολικά στατιστικά" } },
            { "ExternalHint", new[] { "Aus BM übernommene externe Meisterschaften. Zusammengehörige Meldungen bleiben nachvollziehbar; eine Zuordnung wird ausdrücklich bestätigt. Für die Gesamtauswertung bitte je Schütze entscheiden.", "Внешние чемпионаты, полученные из BM. Связанные записи остаются прослеживаемыми; объединение требует подтверждения. Для общей статистики выберите каждого стрелка.", "External championships received from BM. Related entries remain traceable; grouping requires explicit confirmation. Choose inclusion in overall statistics per shooter.", "Externe kampioenschappen uit BM. Bijbehorende meldingen blijven traceerbaar; groeperen vereist bevestiging. Kies deelname aan totaalstatistiek per schutter.", "Championnats extérieurs reçus de BM. Les inscriptions liées restent traçables ; leur regroupement exige confirmation. Choisissez l’inclusion statistique par tireur.", "Campeonatos externos recibidos de BM. Las entradas relacionadas siguen trazables; agrupar exige confirmación. Decida la inclusión estadística por tirador.", "Campeonatos externos recebidos do BM. As entradas relacionadas permanecem rastreáveis; agrupar exige confirmação. Decida a inclusão estatística por atirador.", "Εξωτερικά πρωταθλήματα από το BM. Οι σχετικές εγγραφές παραμένουν ανιχνεύσιμες· η ομαδοποίηση απαιτεί επιβεβαίωση. Επιλέξτε συμπερίληψη ανά σκοπευτή." } },
            { "ChooseShooter", new[] { "Bitte genau einen Schützen auswählen.", "Выберите одного стрелка.", "Please select one shooter.", "Kies één schutter.", "Sélectionnez un seul tireur.", "Seleccione un solo tirador.", "Selecione um só atirador.", "Επιλέξτε έναν σκοπευτή." } },
            { "SelectRows", new[] { "Bitte die gewünschten Zeilen auswählen.", "Выберите нужные строки.", "Please select the desired rows.", "Selecteer de gewenste rijen.", "Sélectionnez les lignes souhaitées.", "Seleccione las filas deseadas.", "Selecione as linhas pretendidas.", "Επιλέξτε τις επιθυμητές γραμμές." } },
            { "InvalidPeriod", new[] { "Das Enddatum muss am oder nach dem Anfangsdatum liegen.", "Конечная дата должна быть не раньше начальной.", "The end date must be on or after the start date.", "De einddatum moet op of na de begindatum liggen.", "La date de fin doit suivre ou égaler la date de début.", "La fecha final no puede ser anterior a la inicial.", "A data final não pode ser anterior à inicial.", "Η τελική ημερομηνία πρέπει να είναι ίδια ή μεταγενέστερη της αρχικής." } },
            { "PerformanceHint", new[] { "BW-Ergebnisse und freigegebene BM-Daten. Disziplinen und Regelstände werden getrennt ausgewertet. Mittelwerte verwenden nur vorhandene gültige Maximalwerte; unbekannte Werte werden nicht als Null gewertet.", "Результаты BW и переданные данные BM. Дисциплины и версии правил анализируются отдельно. Средние учитывают только известные допустимые максимумы; неизвестные значения не равны нулю.", "BW results and shared BM data. Disciplines and rule versions are analyzed separately. Averages use valid known maximum scores; unknown values are not treated as zero.", "BW-resultaten en gedeelde BM-gegevens. Disciplines en regelversies worden apart beoordeeld. Gemiddelden gebruiken geldige bekende maxima; onbekende waarden tellen niet als nul.", "Résultats BW et données BM partagées. Disciplines et versions de règles sont analysées séparément. Les moyennes utilisent les maxima valides connus ; une valeur inconnue n’est pas zéro.", "Resultados BW y datos BM compartidos. Disciplinas y versiones de reglas se analizan por separado. Las medias usan máximos válidos conocidos; los desconocidos no cuentan como cero.", "Resultados BW e dados BM partilhados. Disciplinas e versões de regras são analisadas separadamente. As médias usam máximos válidos conhecidos; valores desconhecidos não contam como zero.", "Αποτελέσματα BW και κοινοποιημένα δεδομένα BM. Αγωνίσματα και εκδόσεις κανόνων αναλύονται χωριστά. Οι μέσοι όροι χρησιμοποιούν γνωστά έγκυρα μέγιστα· οι άγνωστες τιμές δεν είναι μηδέν." } },
            { "Average", new[] { "Ø Leistung (%)", "Средний результат (%)", "Average performance (%)", "Gemiddelde prestatie (%)", "Performance moyenne (%)", "Rendimiento medio (%)", "Desempenho médio (%)", "Μέση επίδοση (%)" } },
            { "Count", new[] { "Ergebnisse", "Результаты", "Results", "Resultaten", "Résultats", "Resultados", "Resultados", "Αποτελέσματα" } },
            { "Change", new[] { "Letztes − erstes (Prozentpunkte)", "Последний − первый (п. п.)", "Last − first (percentage points)", "Laatste − eerste (procentpunten)", "Dernier − premier (points de %)", "Último − primero (puntos porcentuales)", "Último − primeiro (pontos percentuais)", "Τελευταίο − πρώτο (ποσοστιαίες μονάδες)" } },
            { "RuleVersion", new[] { "Regelstand", "Версия правил", "Rule version", "Regelversie", "Version des règles", "Versión de reglas", "Versão das regras", "Έκδοση κανόνων" } },
            { "Unknown", new[] { "unbekannt", "неизвестно", "unknown", "onbekend", "inconnu", "desconocido", "desconhecido", "άγνωστο" } },
            { "RevisionFutureOnly", new[] { "Änderungen gelten für zukünftige Ergebnisse. Vorhandene Ergebnis- und Regelstände bleiben erhalten.", "Изменения действуют для будущих результатов. Существующие результаты и версии правил сохраняются.", "Changes apply to future results. Existing result and rule snapshots are preserved.", "Wijzigingen gelden voor toekomstige resultaten. Bestaande resultaten en regelversies blijven behouden.", "Les modifications s’appliquent aux résultats futurs. Les résultats et règles existants sont conservés.", "Los cambios se aplican a resultados futuros. Se conservan los resultados y reglas existentes.", "As alterações aplicam-se a resultados futuros. Os resultados e regras existentes são preservados.", "Οι αλλαγές ισχύουν για μελλοντικά αποτελέσματα. Τα υπάρχοντα αποτελέσματα και οι κανόνες διατηρούνται." } }
        };
        /// <summary>
        /// Reverse index from German text to row, built from Values. Static field initializers run
        /// in textual order, so this declaration must stay below Values. If it were placed above,
        /// BuildGermanEntries would iterate a null table and type initialization would fail.
        /// </summary>
        private static readonly Dictionary<string, string[]> GermanEntries = BuildGermanEntries();
    }

}
