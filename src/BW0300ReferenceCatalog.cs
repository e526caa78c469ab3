/*
 * Loads two JSON reference files and checks them strictly before any use. Read accepts only two
 * fixed file names, bounds the file size, decodes strict UTF-8, parses the text and compares the
 * root "format" field. Validate then cross-checks a federation catalog against a class table. The
 * helpers Rows, Text and Integer each fetch a field and check it, so calling one and discarding
 * its result is how a field's presence and shape is enforced. Every failed check throws the same
 * InvalidDataException, whose message comes from BW0300ReferenceText in the current document
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Nothing is repaired or given a default: a caller gets either checked nodes or an exception.
    /// </summary>
    internal static class BW0300ReferenceCatalog
    {
        internal static SmxJsonNode Read(string directory, string fileName, string format)
        {
            // Only an exact match with one of the two names passes, so a name that carries
            // directory parts is refused before Path.Combine sees it.
            if (fileName != "MILELOR-VERBAENDE-REFERENZ.json" && fileName != "MILELOR-DSB-2027-KLASSEN-REFERENZ.json")
                throw Invalid();
            string path = Path.Combine(directory, fileName);
            // A missing file surfaces as the exception from FileStream, not as the localized
            // InvalidDataException.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The smallest accepted file is 2 bytes, enough for "{}". The largest is 1048576
                // bytes (1024 × 1024), checked before anything is read into memory.
                if (stream.Length < 2 || stream.Length > 1048576) throw Invalid();
                // The second UTF8Encoding argument makes invalid byte sequences throw instead of
                // being replaced. The final true lets a byte order mark at the start choose the
                // decoding.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                {
                    SmxJsonNode root = SmxJsonParser.Parse(reader.ReadToEnd());
                    // The root must be a JSON object whose "format" is a non-blank string equal to
                    // the caller's value. Text throws first if the field is absent.
                    if (root == null || root.Kind != SmxJsonKind.Object || Text(root, "format") != format) throw Invalid();
                    return root;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure aborts. First come the two format
        /// tags and the three row arrays, then the declared counts. For example, 3 federations and
        /// 12 entries require counts {federations: 3, reference_entries: 12, selectable_entries:
        /// 0}.
        /// </summary>
        internal static void Validate(SmxJsonNode catalog, SmxJsonNode classes)
        {
            if (Text(catalog, "format") != "MILELOR-REFERENCE-CATALOG-1" || Text(classes, "format") != "MILELOR-CLASS-REFERENCE-1") throw Invalid();
            List<SmxJsonNode> federations = Rows(catalog, "federations");
            List<SmxJsonNode> entries = Rows(catalog, "entries");
            List<SmxJsonNode> committedClasses = Rows(classes, "classes");
            SmxJsonNode counts = catalog.Get("counts");
            if (counts == null || Integer(counts, "federations") != federations.Count || Integer(counts, "reference_entries") != entries.Count || Integer(counts, "selectable_entries") != 0) throw Invalid();
            // Ordinal comparison means "DSB" and "dsb" count as different federations.
            var knownFederations = new HashSet<string>(StringComparer.Ordinal);
            foreach (SmxJsonNode row in federations)
            {
                // The federations loop finishes before the entries loop starts, so the set is
                // complete when entries look up their federation.
                ValidateReference(row);
                if (!knownFederations.Add(Text(row, "federation"))) throw Invalid();
            }
            var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (SmxJsonNode row in entries)
            {
                ValidateReference(row);
                string id = Text(row, "technical_id");
                // An entry id must begin with "BWREF:", appear only once, and name a federation
                // already listed in "federations".
                if (!id.StartsWith("BWREF:", StringComparison.Ordinal) || !identities.Add(id) || !knownFederations.Contains(Text(row, "federation"))) throw Invalid();
                RequireFalse(row, "scoring_implemented");
            }
            // The class file is tied to one fixed header: federation DSB, sport Bogen, edition
            // 2027, valid from 2027-01-01, all compared as exact strings.
            if (Text(classes, "federation") != "DSB" || Text(classes, "sport") != "Bogen" || Text(classes, "rule_edition") != "2027" || Text(classes, "valid_from") != "2027-01-01") throw Invalid();
            // Text is called only to require that "source_rule" is a non-blank string; its value
            // is discarded.
            RequireSource(classes); Text(classes, "source_rule");
            if (Integer(classes, "source_pdf_page") < 1) throw Invalid();
            // The same set is reused for class codes. Clearing it keeps entry ids from colliding
            // with class codes.
            identities.Clear();
            foreach (SmxJsonNode row in committedClasses)
            {
                if (!identities.Add(Text(row, "class_code"))) throw Invalid();
                // The title only has to exist as a valid string.
                Text(row, "title");
                string sex = Text(row, "sex"); if (sex != "m" && sex != "w") throw Invalid();
                // Integer also accepts negative numbers, so the range 0 to 130 is enforced here.
                int minimum = Integer(row, "minimum_age");
                if (minimum < 0 || minimum > 130) throw Invalid();
                // "maximum_age" must be present, but JSON null is allowed. Otherwise it must be an
                // integer from the minimum up to 130. With minimum 18, a maximum of 12 fails,
                // while 18 or null passes.
                SmxJsonNode maximum = row.Get("maximum_age");
                if (maximum == null) throw Invalid();
                if (maximum.Kind != SmxJsonKind.Null && (Integer(row, "maximum_age") < minimum || Integer(row, "maximum_age") > 130)) throw Invalid();
                SmxJsonNode level = row.Get("maximum_level");
                // "maximum_level" must be present and be either null or exactly
                // "Landesmeisterschaft".
                if (level == null || (level.Kind != SmxJsonKind.Null && Text(row, "maximum_level") != "Landesmeisterschaft")) throw Invalid();
                RequireFalse(row, "automatic_entry_eligibility"); RequireFalse(row, "automatic_target_profile");
            }
        }

        /// <summary>
        /// Returns the node's items only if the field is an array of 1 to 1000 items and every item
        /// is a non-null object. An empty array counts as invalid.
        /// </summary>
        internal static List<SmxJsonNode> Rows(SmxJsonNode root, string name)
        {
            SmxJsonNode array = root == null ? null : root.Get(name);
            if (array == null || array.Kind != SmxJsonKind.Array || array.ArrayItems.Count < 1 || array.ArrayItems.Count > 1000 || array.ArrayItems.Any(x => x == null || x.Kind != SmxJsonKind.Object)) throw Invalid();
            return array.ArrayItems;
        }
        /// <summary>
        /// A valid text is non-blank, at most 4096 characters, and free of control characters. Tabs
        /// and line breaks are rejected.
        /// </summary>
        internal static string Text(SmxJsonNode root, string name)
        {
            SmxJsonNode value = root == null ? null : root.Get(name);
            if (value == null || value.Kind != SmxJsonKind.String) throw Invalid();
            string text = value.AsString();
            if (string.IsNullOrWhiteSpace(text) || text.Length > 4096 || text.Any(c => char.IsControl(c))) throw Invalid();
            return text;
        }
        /// <summary>
        /// The raw number token is parsed, so "3.0", "1e2" or a value outside the int range fails
        /// here, not just non-numbers.
        /// </summary>
        internal static int Integer(SmxJsonNode root, string name)
        {
            SmxJsonNode value = root == null ? null : root.Get(name);
            int result;
            if (value == null || value.Kind != SmxJsonKind.Number || !int.TryParse(value.Raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) throw Invalid();
            return result;
        }
        /// <summary>
        /// Shared rules for federation and entry rows: status "reference_only", a title and a
        /// federation name, "selectable" false, and a valid source URL.
        /// </summary>
        private static void ValidateReference(SmxJsonNode row)
        {
            if (Text(row, "status") != "reference_only") throw Invalid();
            Text(row, "title"); Text(row, "federation"); RequireFalse(row, "selectable"); RequireSource(row);
        }
        private static void RequireSource(SmxJsonNode row)
        {
            Uri uri;
            if (!Uri.TryCreate(Text(row, "source_url"), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) throw Invalid();
        }
        /// <summary>
        /// Only a JSON boolean that reads as false passes. A missing field, the string "false", or
        /// true all throw.
        /// </summary>
        private static void RequireFalse(SmxJsonNode row, string name)
        {
            SmxJsonNode value = row.Get(name);
            if (value == null || value.Kind != SmxJsonKind.Boolean || value.AsBool(true)) throw Invalid();
        }
        /// <summary>
        /// The message is resolved each time an exception is created, so it follows the document
        /// language active at that moment.
        /// </summary>
        private static InvalidDataException Invalid() { return new InvalidDataException(BW0300ReferenceText.T("invalid")); }
    }

    internal static class BW0300ReferenceText
    {
        /// <summary>
        /// The order here fixes the index into every Entries array, so each array must list its
        /// eight texts in exactly this order.
        /// </summary>
        private static readonly string[] Languages = { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };
        /// <summary>
        /// Looks up the key for the language reported by W500Localization.CurrentDocumentSuffix.
        /// </summary>
        internal static string T(string key) { return ForLanguage(key, W500Localization.CurrentDocumentSuffix); }
        internal static string ForLanguage(string key, string language)
        {
            // Upper-casing makes "de" match "DE". A null language becomes empty and is not found.
            int index = Array.IndexOf(Languages, (language ?? string.Empty).ToUpperInvariant());
            string[] values;
            // The marker string is returned for a null key, an unknown language or key, an array
            // of the wrong length, or a blank translation. ForLanguage("close", "en") finds index
            // 2 and returns "Close".
            return key == null || index < 0 || !Entries.TryGetValue(key, out values) || values.Length != Languages.Length || string.IsNullOrWhiteSpace(values[index]) ? "[MILELOR-REFERENCE-I18N-MISSING]" : values[index];
        }
        /// <summary>
        /// Keys use ordinal comparison, so a lookup for "Title" does not find "title".
        /// </summary>
        private static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            {"title",new[]{"Referenzkataloge: Verbände und Bogenklassen","Справочники: федерации и классы стрельбы из лука","Reference catalogues: federations and archery classes","Referentiecatalogi: bonden en boogklassen","Catalogues de référence : fédérations et catégories de tir à l’arc","Catálogos de referencia: federaciones y categorías de tiro con arco","Catálogos de referência: federações e classes de tiro com arco","Κατάλογοι αναφοράς: ομοσπονδίες και κατηγορίες τοξοβολίας"}},
            {"notice",new[]{"Nur zum Nachschlagen. Diese Einträge schalten keine Wettkampfprofile, Wertungen oder Startberechtigungen frei. Namen aus den Quellen bleiben in der Originalsprache. Maßgeblich sind das passende Regelwerk und die Ausschreibung.","Только для справки. Эти записи не активируют профили соревнований, подсчёт очков или допуск к участию. Названия из источников сохранены на языке оригинала. Применяются соответствующие правила и положение о соревновании.","For reference only. These entries do not enable competition profiles, scoring or entry eligibility. Names from the sources remain in their original language. The applicable rules and competition announcement govern.","Alleen ter referentie. Deze items activeren geen wedstrijdprofielen, puntentelling of startgerechtigdheid. Namen uit de bronnen blijven in de oorspronkelijke taal. Het toepasselijke reglement en de wedstrijdaankondiging zijn bepalend.","Consultation uniquement. Ces entrées n’activent ni profils de compétition, ni calcul des scores, ni admissibilité. Les noms des sources restent dans leur langue d’origine. Le règlement applicable et l’avis de compétition font foi.","Solo para consulta. Estas entradas no habilitan perfiles de competición, puntuación ni admisión. Los nombres de las fuentes se conservan en su idioma original. Rigen el reglamento aplicable y la convocatoria.","Apenas para consulta. Estas entradas não ativam perfis de competição, pontuação nem admissão. Os nomes das fontes permanecem no idioma original. Aplicam-se o regulamento adequado e o anúncio da competição.","Μόνο για αναφορά. Οι εγγραφές δεν ενεργοποιούν αγωνιστικά προφίλ, βαθμολόγηση ή δικαίωμα συμμετοχής. Τα ονόματα πηγών παραμένουν στην αρχική γλώσσα. Ισχύουν ο κατάλληλος κανονισμός και η προκήρυξη."}},
            {"federations",new[]{"Verbände","Федерации","Federations","Bonden","Fédérations","Federaciones","Federações","Ομοσπονδίες"}},
            {"formats",new[]{"Formate","Форматы","Formats","Formats","Formats","Formatos","Formatos","Μορφές"}},
            {"classes",new[]{"DSB-Bogenklassen 2027","Классы стрельбы из лука DSB 2027","DSB archery classes 2027","DSB-boogklassen 2027","Catégories DSB de tir à l’arc 2027","Categorías DSB de tiro con arco 2027","Classes DSB de tiro com arco 2027","Κατηγορίες τοξοβολίας DSB 2027"}},
            {"federation",new[]{"Verband","Федерация","Federation","Bond","Fédération","Federación","Federação","Ομοσπονδία"}},
            {"name",new[]{"Name (Originalquelle)","Название (язык источника)","Name (original source)","Naam (oorspronkelijke bron)","Nom (source originale)","Nombre (fuente original)","Nome (fonte original)","Όνομα (αρχική πηγή)"}},
            {"status",new[]{"Status","Статус","Status","Status","État","Estado","Estado","Κατάσταση"}},
            {"reference",new[]{"Nur Referenz","Только справка","Reference only","Alleen referentie","Référence uniquement","Solo referencia","Apenas referência","Μόνο αναφορά"}},
            {"source",new[]{"Quelle","Источник","Source","Bron","Source","Fuente","Fonte","Πηγή"}},
            {"id",new[]{"Referenzkennung","Справочный идентификатор","Reference ID","Referentie-ID","Identifiant de référence","Identificador de referencia","Identificador de referência","Αναγνωριστικό αναφοράς"}},
            {"classCode",new[]{"Klassennummer","Номер класса","Class code","Klassenummer","Code de catégorie","Código de categoría","Código da classe","Κωδικός κατηγορίας"}},
            {"ageFrom",new[]{"Alter ab","Возраст от","Age from","Leeftijd vanaf","Âge minimum","Edad mínima","Idade mínima","Ηλικία από"}},
            {"ageTo",new[]{"Alter bis","Возраст до","Age to","Leeftijd tot","Âge maximum","Edad máxima","Idade máxima","Ηλικία έως"}},
            {"sex",new[]{"Geschlecht","Пол","Sex","Geslacht","Sexe","Sexo","Sexo","Φύλο"}},
            {"male",new[]{"Männlich","Мужской","Male","Mannelijk","Masculin","Masculino","Masculino","Άρρεν"}},
            {"female",new[]{"Weiblich","Женский","Female","Vrouwelijk","Féminin","Femenino","Feminino","Θήλυ"}},
            {"level",new[]{"Höchste Meisterschaft laut Klassentabelle","Наивысший уровень по таблице классов","Highest championship in the class table","Hoogste kampioenschap volgens klassentabel","Championnat maximal selon le tableau des catégories","Campeonato máximo según la tabla de categorías","Campeonato máximo segundo a tabela de classes","Ανώτατο πρωτάθλημα βάσει πίνακα κατηγοριών"}},
            {"stateChampionship",new[]{"Landesmeisterschaft","Чемпионат федеральной земли","State championship","Deelstaatkampioenschap","Championnat du Land","Campeonato del estado federado","Campeonato do estado federado","Πρωτάθλημα ομόσπονδου κρατιδίου"}},
            {"noLimitSpecified",new[]{"Keine Angabe","Не указано","Not specified","Niet vermeld","Non précisé","No indicado","Não especificado","Δεν προσδιορίζεται"}},
            {"unlimited",new[]{"Keine Altersobergrenze","Без верхнего предела","No upper age limit","Geen maximumleeftijd","Sans limite d’âge supérieure","Sin límite de edad superior","Sem limite máximo de idade","Χωρίς ανώτατο όριο ηλικίας"}},
            {"validFrom",new[]{"Gültig ab","Действует с","Valid from","Geldig vanaf","Applicable à partir du","Válido desde","Válido a partir de","Ισχύει από"}},
            {"rule",new[]{"Regelstelle","Пункт правил","Rule reference","Regelverwijzing","Référence réglementaire","Referencia reglamentaria","Referência regulamentar","Παραπομπή κανονισμού"}},
            {"page",new[]{"PDF-Seite","Страница PDF","PDF page","PDF-pagina","Page PDF","Página PDF","Página PDF","Σελίδα PDF"}},
            {"classNotice",new[]{"Die Bogenklassen gelten nicht für Armbrust. Altersangaben allein bestimmen weder Startberechtigung noch Zielparameter; keine automatische Para-Klassifikation.","Классы стрельбы из лука не применяются к арбалету. Один лишь возраст не определяет допуск или параметры мишени; автоматическая параклассификация не выполняется.","Archery classes do not apply to crossbow. Age alone determines neither entry eligibility nor target parameters; no automatic para classification.","Boogklassen gelden niet voor kruisboog. Leeftijd alleen bepaalt geen startgerechtigdheid of doelparameters; geen automatische paraclassificatie.","Les catégories de tir à l’arc ne s’appliquent pas à l’arbalète. L’âge seul ne détermine ni l’admissibilité ni les paramètres de cible ; aucune classification para automatique.","Las categorías de tiro con arco no se aplican a la ballesta. La edad por sí sola no determina la admisión ni los parámetros de diana; no hay clasificación automática de tiro con arco adaptado.","As classes de tiro com arco não se aplicam à besta. A idade por si só não determina a admissão nem os parâmetros do alvo; sem classificação automática de tiro com arco adaptado.","Οι κατηγορίες τοξοβολίας δεν ισχύουν για βαλλίστρα. Η ηλικία μόνη της δεν ορίζει δικαίωμα συμμετοχής ή παραμέτρους στόχου· δεν γίνεται αυτόματη ταξινόμηση παρατοξοβολίας."}},
            {"invalid",new[]{"Referenzdateien fehlen oder sind ungültig. Die Übersicht kann nicht geöffnet werden.","Справочные файлы отсутствуют или недействительны. Обзор открыть невозможно.","Reference files are missing or invalid. The overview cannot be opened.","Referentiebestanden ontbreken of zijn ongeldig. Het overzicht kan niet worden geopend.","Les fichiers de référence sont absents ou non valides. Impossible d’ouvrir la vue d’ensemble.","Los archivos de referencia faltan o no son válidos. No se puede abrir la vista general.","Os ficheiros de referência estão em falta ou são inválidos. Não é possível abrir a vista geral.","Τα αρχεία αναφοράς λείπουν ή δεν είναι έγκυρα. Δεν είναι δυνατό το άνοιγμα της επισκόπησης."}},
            {"close",new[]{"Schließen","Закрыть","Close","Sluiten","Fermer","Cerrar","Fechar","Κλείσιμο"}}
        };
    }
}
