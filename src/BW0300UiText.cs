/*
 * Supplies the user-interface strings for archery and crossbow scoring screens, version-history
 * notes and spreadsheet column hints, each in eight languages. A static table maps a text key to a
 * row of translations whose columns follow a fixed language order. T reads the current language
 * from W500Localization.CurrentLanguage and returns the matching cell of one row.
 * TryTranslateProfile works the other way: it takes a text that already sits in some cell of the
 * table and returns the cell in the same row for a target language. No lookup changes the table.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ZenneRia
{
    /// <summary>
    /// Holds only read-only static data, so callers never need to create or set it up. The first
    /// access runs the type initializer that builds both tables. Every string is reached through
    /// the key lookup in T or the reverse text lookup in TryTranslateProfile. Neither lookup writes
    /// to the table, so repeated calls with the same inputs give the same result.
    /// </summary>
    internal static class BW0300UiText
    {
        /// <summary>
        /// Column order for every translation row: position 0 is German, 1 Russian, 2 English, 3
        /// Dutch, 4 French, 5 Spanish, 6 Portuguese, 7 Greek. Both T and TryTranslateProfile turn a
        /// language code into an index with Array.IndexOf and then read that position from a row.
        /// Every array in Entries must therefore have exactly this many elements in this order. If
        /// a language is added here, each row needs a new string in the same position; otherwise
        /// values[index] throws IndexOutOfRangeException for that language. Codes are lower-case
        /// and matched exactly.
        /// </summary>
        private static readonly string[] Languages = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };

        /// <summary>
        /// Key-to-row table built once by a collection initializer, so it is filled before either
        /// lookup runs. Keys are compared with StringComparer.Ordinal, so "Apply" does not find
        /// "apply". The initializer calls Add, so a repeated key throws ArgumentException during
        /// type initialization and makes every later use of this class fail. The summary_values row
        /// holds composite-format placeholders {0}, {1} and {2}. T returns that text with the
        /// placeholders unfilled, so a caller has to pass it to string.Format with three arguments,
        /// such as series count, shots per series and maximum points.
        /// </summary>
        private static readonly Dictionary<string, string[]> Entries =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                { "history1113", new[] {
                    "BW-1.1.3.0 / BW-A01130: eigenständiger BW-Quellkandidat für die 45-Tage-Demo. Die Versionsnummer ist keine praktische Freigabe.",
                    "BW-1.1.3.0 / BW-A01130: самостоятельный кандидат исходного кода BW для 45-дневной демоверсии. Номер версии не означает практического допуска.",
                    "BW-1.1.3.0 / BW-A01130: independent BW source candidate for the 45-day demo. The version number does not constitute practical acceptance.",
                    "BW-1.1.3.0 / BW-A01130: zelfstandige BW-broncodekandidaat voor de demo van 45 dagen. Het versienummer betekent geen praktische goedkeuring.",
                    "BW-1.1.3.0 / BW-A01130 : candidat de code source BW autonome pour la démo de 45 jours. Le numéro de version ne constitue pas une validation pratique.",
                    "BW-1.1.3.0 / BW-A01130: candidato independiente del código fuente de BW para la demo de 45 días. El número de versión no supone una aprobación práctica.",
                    "BW-1.1.3.0 / BW-A01130: candidato independente do código-fonte BW para a demonstração de 45 dias. O número de versão não constitui aprovação prática.",
                    "BW-1.1.3.0 / BW-A01130: ανεξάρτητη υποψήφια έκδοση πηγαίου κώδικα BW για δοκιμή 45 ημερών. Ο αριθμός έκδοσης δεν αποτελεί πρακτική έγκριση." } },
                { "history1113Splash", new[] {
                    "Automatischer animierter Startbildschirm mit dem Lösen der Bogensehne, Pfeilflug und Trefferklang.",
                    "Автоматический анимированный стартовый экран со звуками спуска тетивы, полёта стрелы и попадания.",
                    "Automatic animated startup screen with bow release, arrow flight and impact sounds.",
                    "Automatisch geanimeerd startscherm met het lossen van de boog, pijlvlucht en trefgeluid.",
                    "Écran de démarrage animé automatique avec les sons de décoche, de vol de la flèche et d’impact.",
                    "Pantalla de inicio animada automática con sonidos de suelta del arco, vuelo de la flecha e impacto.",
                    "Ecrã inicial animado automático com sons de largada do arco, voo da flecha e impacto.",
                    "Αυτόματη κινούμενη αρχική οθόνη με ήχους απελευθέρωσης τόξου, πτήσης βέλους και πρόσκρουσης." } },
                { "history1113Independent", new[] {
                    "BW wird unabhängig fortgeführt. Lizenz-, Geräte-, Daten- und Austauschidentitäten bleiben erhalten.",
                    "BW развивается независимо. Идентификаторы лицензий, устройств, данных и обмена сохранены.",
                    "BW continues independently. License, device, data and exchange identities are preserved.",
                    "BW wordt onafhankelijk voortgezet. Licentie-, apparaat-, gegevens- en uitwisselingsidentiteiten blijven behouden.",
                    "BW poursuit son évolution de manière indépendante. Les identités des licences, appareils, données et échanges sont conservées.",
                    "BW continúa de forma independiente. Se conservan las identidades de licencias, dispositivos, datos e intercambio.",
                    "BW continua de forma independente. São preservadas as identidades de licenças, dispositivos, dados e intercâmbio.",
                    "Το BW συνεχίζεται ανεξάρτητα. Διατηρούνται τα αναγνωριστικά αδειών, συσκευών, δεδομένων και ανταλλαγής." } },
                { "history1113Documents", new[] {
                    "Die beigefügten PDF-Handbücher, Flyer und die Installationsanleitung entsprechen BW-2.0.0.0. Die praktische Prüfung auf Windows steht noch aus.",
                    "Прилагаемые руководства PDF, флаеры и инструкция по установке соответствуют BW-2.0.0.0. Практическая проверка в Windows ещё предстоит.",
                    "The supplied PDF manuals, flyers and installation guide correspond to BW-2.0.0.0. Practical testing on Windows is still pending.",
                    "De meegeleverde PDF-handleidingen, flyers en installatiegids horen bij BW-2.0.0.0. De praktijktest op Windows staat nog open.",
                    "Les manuels PDF, dépliants et le guide d’installation fournis correspondent à BW-2.0.0.0. Les essais pratiques sous Windows restent à effectuer.",
                    "Los manuales PDF, folletos y la guía de instalación incluidos corresponden a BW-2.0.0.0. La prueba práctica en Windows sigue pendiente.",
                    "Os manuais PDF, folhetos e o guia de instalação fornecidos correspondem ao BW-2.0.0.0. O teste prático no Windows ainda está pendente.",
                    "Τα συνοδευτικά εγχειρίδια PDF, φυλλάδια και ο οδηγός εγκατάστασης αντιστοιχούν στο BW-2.0.0.0. Η πρακτική δοκιμή στα Windows εκκρεμεί." } },
                { "history0301", new[] {
                    "BW-0.3.0.1 / A1102: 45-Tage-Demo mit erweitertem Kampfrichterbereich auf technischer Basis W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: 45-дневная демоверсия с расширенным разделом судьи на технической базе W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: 45-day demo with an expanded judges’ section based on W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: demo van 45 dagen met uitgebreid scheidsrechtersgedeelte op de technische basis W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102 : démo de 45 jours avec un espace d’arbitrage étendu, sur la base technique W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: demo de 45 días con un apartado de jueces ampliado sobre la base técnica W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: demonstração de 45 dias com área de arbitragem ampliada sobre a base técnica W-1.1.0.4.",
                    "BW-0.3.0.1 / A1102: δοκιμή 45 ημερών με διευρυμένη ενότητα κριτών, με τεχνική βάση το W-1.1.0.4." } },
                { "history0301Cases", new[] {
                    "Vorfälle, Einsprüche, Entscheidungen, Korrekturen und Checklisten mit nachvollziehbarer Historie; Wertungshilfen ersetzen keine Kampfrichterentscheidung.",
                    "Инциденты, протесты, решения, исправления и контрольные списки с прослеживаемой историей; подсказки по оценке не заменяют решение судьи.",
                    "Incidents, appeals, decisions, corrections and checklists with traceable history; scoring aids do not replace a judge’s decision.",
                    "Incidenten, protesten, beslissingen, correcties en checklists met navolgbare historie; waarderingshulp vervangt geen scheidsrechtersbeslissing.",
                    "Incidents, réclamations, décisions, corrections et listes de contrôle avec historique traçable ; les aides au décompte ne remplacent pas la décision d’un arbitre.",
                    "Incidentes, reclamaciones, decisiones, correcciones y listas de comprobación con historial trazable; las ayudas de puntuación no sustituyen la decisión de un juez.",
                    "Incidentes, reclamações, decisões, correções e listas de verificação com histórico rastreável; as ajudas de pontuação não substituem a decisão de um árbitro.",
                    "Συμβάντα, ενστάσεις, αποφάσεις, διορθώσεις και λίστες ελέγχου με ανιχνεύσιμο ιστορικό· τα βοηθήματα βαθμολόγησης δεν αντικαθιστούν την απόφαση κριτή." } },
                { "history0301Catalog", new[] {
                    "DSB 2027, gültig ab 01.01.2027: 24 Kennzahlen. 19 Basisprofile plus Erfassung für 5.11 mit manueller Entscheidung bei Ringgleichheit; 4 Einträge gesperrt. Weitere Verbände und Altersklassen dienen als Referenz.",
                    "DSB 2027, действует с 01.01.2027: 24 кода. 19 базовых профилей и ввод для 5.11 с ручным решением при равенстве очков; 4 записи заблокированы. Другие федерации и возрастные категории приведены как справочные данные.",
                    "DSB 2027, valid from 01 January 2027: 24 identifiers. 19 base profiles plus entry for 5.11 with manual decisions for tied scores; 4 entries blocked. Other federations and age classes are provided as reference information.",
                    "DSB 2027, geldig vanaf 01-01-2027: 24 codes. 19 basisprofielen plus invoer voor 5.11 met handmatige beslissing bij gelijke scores; 4 vermeldingen geblokkeerd. Andere bonden en leeftijdsklassen dienen als naslag.",
                    "DSB 2027, applicable dès le 01/01/2027 : 24 identifiants. 19 profils de base et saisie pour 5.11 avec départage manuel des scores égaux ; 4 entrées bloquées. Autres fédérations et catégories d’âge à titre de référence.",
                    "DSB 2027, vigente desde el 01/01/2027: 24 identificadores. 19 perfiles básicos y captura para 5.11 con decisión manual en caso de empate; 4 entradas bloqueadas. Otras federaciones y categorías de edad figuran como referencia.",
                    "DSB 2027, em vigor a partir de 01/01/2027: 24 identificadores. 19 perfis base e registo para 5.11 com decisão manual em caso de empate; 4 entradas bloqueadas. Outras federações e categorias etárias servem como referência.",
                    "DSB 2027, ισχύει από 01/01/2027: 24 κωδικοί. 19 βασικά προφίλ και καταχώριση για το 5.11 με χειροκίνητη απόφαση σε ισοβαθμία· 4 εγγραφές αποκλεισμένες. Άλλες ομοσπονδίες και ηλικιακές κατηγορίες παρέχονται ως αναφορά." } },
                { "history0301Neutral", new[] {
                    "Persönliche Entwickler- und Kundenkennungen aus allgemeinen Hilfetexten entfernt; Herstellerangaben bleiben erhalten. Dokumentupdates bleiben RSA-signaturpflichtig.",
                    "Личные идентификаторы разработчика и клиента удалены из общих справочных текстов; сведения о производителе сохранены. Обновления документов по-прежнему требуют подписи RSA.",
                    "Personal developer and customer identifiers removed from general help text; publisher details retained. Document updates still require an RSA signature.",
                    "Persoonlijke ontwikkelaars- en klantidentificaties uit algemene hulpteksten verwijderd; fabrikantgegevens behouden. Documentupdates blijven een RSA-handtekening vereisen.",
                    "Identifiants personnels du développeur et du client retirés de l’aide générale ; coordonnées de l’éditeur conservées. Les mises à jour documentaires exigent toujours une signature RSA.",
                    "Identificadores personales del desarrollador y del cliente eliminados de la ayuda general; datos del fabricante conservados. Las actualizaciones documentales siguen requiriendo firma RSA.",
                    "Identificadores pessoais do programador e do cliente removidos da ajuda geral; dados do fabricante preservados. As atualizações de documentos continuam a exigir assinatura RSA.",
                    "Προσωπικά αναγνωριστικά προγραμματιστή και πελάτη αφαιρέθηκαν από τη γενική βοήθεια· διατηρούνται τα στοιχεία κατασκευαστή. Οι ενημερώσεις εγγράφων εξακολουθούν να απαιτούν υπογραφή RSA." } },
                { "entry", new[] { "Pfeile / Bolzen erfassen", "Ввод стрел / арбалетных стрел", "Enter arrows / bolts", "Pijlen / kruisboogpijlen invoeren", "Saisir les flèches / traits", "Introducir flechas / virotes", "Introduzir flechas / virotes", "Καταχώριση βελών τόξου / βαλλίστρας" } },
                { "title", new[] { "Einzelwerte der Qualifikationsrunde", "Отдельные результаты квалификационного раунда", "Individual scores for the qualification round", "Afzonderlijke scores van de kwalificatieronde", "Scores individuels du tour de qualification", "Puntuaciones individuales de la ronda de clasificación", "Pontuações individuais da ronda de qualificação", "Μεμονωμένες βαθμολογίες του προκριματικού γύρου" } },
                { "enabled", new[] { "Einzelwerte verwenden", "Использовать отдельные результаты", "Use individual scores", "Afzonderlijke scores gebruiken", "Utiliser les scores individuels", "Utilizar puntuaciones individuales", "Utilizar pontuações individuais", "Χρήση μεμονωμένων βαθμολογιών" } },
                { "help", new[] { "Eine Passe je Zeile. Werte mit Leerzeichen trennen. X bleibt als Innenzehner erhalten, M bedeutet Fehler. Compound Halle: äußerer Zehner zählt 9. Nur vollständige Runden übernehmen.", "Одна серия на строку. Разделяйте значения пробелами. X сохраняется как внутренняя десятка, M означает промах. Блочный лук в помещении: внешняя десятка даёт 9 очков. Принимайте только полные раунды.", "One end per line. Separate scores with spaces. X is retained as an inner ten; M means a miss. Indoor compound: an outer ten scores 9. Apply complete rounds only.", "Eén serie per regel. Scheid scores met spaties. X blijft behouden als binnenste tien; M betekent een misser. Compound binnen: de buitenste tien telt als 9. Alleen volledige rondes overnemen.", "Une volée par ligne. Séparez les scores par des espaces. X reste un dix intérieur ; M signifie un manqué. Arc à poulies en salle : le dix extérieur vaut 9. Validez uniquement des tours complets.", "Una tanda por línea. Separe las puntuaciones con espacios. X se conserva como diez interior; M significa fallo. Arco compuesto en sala: el diez exterior vale 9. Aplique solo rondas completas.", "Uma série por linha. Separe as pontuações com espaços. X é mantido como dez interior; M significa falha. Arco composto em sala: o dez exterior vale 9. Aplique apenas rondas completas.", "Μία σειρά βελών ανά γραμμή. Χωρίστε τις τιμές με κενά. Το X διατηρείται ως εσωτερικό δέκα· M σημαίνει αστοχία. Σύνθετο τόξο σε κλειστό χώρο: το εξωτερικό δέκα μετρά ως 9. Εφαρμόστε μόνο πλήρεις γύρους." } },
                { "inner", new[] { "Innentreffer", "Внутренние попадания", "Inner hits", "Binnentreffers", "Impacts intérieurs", "Impactos interiores", "Impactos interiores", "Εσωτερικές επιτυχίες" } },
                { "mouchen", new[] { "Mouchen", "Попадания в центральный круг", "Mouches (centre hits)", "Mouches (centrumtreffers)", "Mouches", "Impactos centrales (mouches)", "Impactos centrais (mouches)", "Κεντρικές επιτυχίες (mouches)" } },
                { "apply", new[] { "Übernehmen", "Применить", "Apply", "Toepassen", "Appliquer", "Aplicar", "Aplicar", "Εφαρμογή" } },
                { "cancel", new[] { "Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση" } },
                { "future", new[] { "Dieses DSB-Regelwerk gilt ab 01.01.2027. Bitte Wettkampfdatum prüfen.", "Эти правила DSB действуют с 01.01.2027. Проверьте дату соревнования.", "These DSB rules apply from 01.01.2027. Please check the competition date.", "Dit DSB-reglement geldt vanaf 01.01.2027. Controleer de wedstrijddatum.", "Ce règlement DSB entre en vigueur le 01.01.2027. Vérifiez la date de la compétition.", "Este reglamento DSB es válido desde el 01.01.2027. Compruebe la fecha de la competición.", "Este regulamento DSB é válido a partir de 01.01.2027. Verifique a data da competição.", "Αυτός ο κανονισμός DSB ισχύει από 01.01.2027. Ελέγξτε την ημερομηνία του αγώνα." } },
                { "config", new[] { "DSB-Basisparameter dürfen nicht verändert werden. Für andere Runden eine eigene Disziplin anlegen.", "Базовые параметры DSB изменять нельзя. Для других раундов создайте собственную дисциплину.", "DSB base parameters must not be changed. Create a custom discipline for other rounds.", "DSB-basisparameters mogen niet worden gewijzigd. Maak voor andere rondes een eigen discipline aan.", "Les paramètres de base DSB ne doivent pas être modifiés. Créez une discipline personnalisée pour d’autres tours.", "No se deben modificar los parámetros básicos DSB. Cree una disciplina personalizada para otras rondas.", "Os parâmetros base DSB não podem ser alterados. Crie uma disciplina personalizada para outras rondas.", "Οι βασικές παράμετροι DSB δεν επιτρέπεται να αλλάζουν. Δημιουργήστε προσαρμοσμένο αγώνισμα για άλλους γύρους." } },
                { "tie", new[] { "Gleicher Rang; gegebenenfalls Stechen oder Losentscheid erforderlich.", "Одинаковое место; при необходимости требуется перестрелка или жеребьёвка.", "Equal rank; a shoot-off or draw may be required.", "Gelijke plaats; eventueel is een shoot-off of loting nodig.", "Classement ex æquo ; un barrage ou un tirage au sort peut être nécessaire.", "Puesto compartido; puede requerirse un desempate o sorteo.", "Classificação igual; pode ser necessário um desempate ou sorteio.", "Ίδια κατάταξη· ενδέχεται να απαιτείται βολή ισοβαθμίας ή κλήρωση." } },
                { "summary", new[] { "Nur Summen erfasst; Gleichstandskriterien nicht vollständig vorhanden.", "Введены только суммы; данные для разрешения равенства неполные.", "Only totals recorded; tie-break criteria are incomplete.", "Alleen totalen ingevoerd; criteria voor gelijke scores zijn onvolledig.", "Seuls les totaux sont saisis ; les critères de départage sont incomplets.", "Solo se han registrado totales; faltan criterios de desempate.", "Apenas foram registados totais; os critérios de desempate estão incompletos.", "Καταχωρίστηκαν μόνο αθροίσματα· τα κριτήρια ισοβαθμίας είναι ελλιπή." } },
                { "corrected", new[] { "Ergebnis korrigiert; Wertung prüfen.", "Результат исправлен; проверьте оценку.", "Result corrected; check the scoring.", "Resultaat gecorrigeerd; controleer de waardering.", "Résultat corrigé ; vérifiez le classement.", "Resultado corregido; compruebe la puntuación.", "Resultado corrigido; verifique a pontuação.", "Το αποτέλεσμα διορθώθηκε· ελέγξτε τη βαθμολογία." } },
                { "unsupported", new[] { "Dieses Wertungsverfahren ist im Programm noch gesperrt.", "Этот способ оценки пока заблокирован в программе.", "This scoring method is still blocked in the version.", "Deze waarderingsmethode is nog geblokkeerd in de versie.", "Cette méthode de classement reste bloquée dans la version à tester.", "Este método de puntuación sigue bloqueado en la versión de prueba.", "Este método de pontuação continua bloqueado na versão de teste.", "Αυτή η μέθοδος βαθμολόγησης παραμένει αποκλεισμένη στην έκδοση προς δοκιμή." } },
                { "saved", new[] { "Einzelwerte übernommen; Teilnehmer noch speichern.", "Отдельные результаты приняты; сохраните участника.", "Individual scores applied; save the participant next.", "Afzonderlijke scores overgenomen; sla de deelnemer nog op.", "Scores individuels appliqués ; enregistrez maintenant le participant.", "Puntuaciones individuales aplicadas; guarde ahora el participante.", "Pontuações individuais aplicadas; guarde agora o participante.", "Οι μεμονωμένες βαθμολογίες εφαρμόστηκαν· αποθηκεύστε τον συμμετέχοντα." } },
                { "invalid", new[] { "Ungültiger Bogen-/Armbrustkatalog.", "Недействительный каталог луков и арбалетов.", "Invalid archery/crossbow catalogue.", "Ongeldige boog-/kruisboogcatalogus.", "Catalogue de tir à l’arc/arbalète non valide.", "Catálogo de arco/ballesta no válido.", "Catálogo de arco/besta inválido.", "Μη έγκυρος κατάλογος τοξοβολίας/βαλλίστρας." } },
                { "scope", new[] { "Basisprofil Herren/Damen. Keine automatische Final-, Team- oder Para-Wertung.", "Базовый профиль для мужчин и женщин. Без автоматической оценки финалов, командных и парасоревнований.", "Men’s/women’s base profile. No automatic final, team or para scoring.", "Basisprofiel heren/dames. Geen automatische finale-, team- of parawaardering.", "Profil de base hommes/femmes. Pas de classement automatique des finales, équipes ou épreuves para.", "Perfil básico masculino/femenino. Sin puntuación automática de finales, equipos o pruebas para.", "Perfil base masculino/feminino. Sem pontuação automática de finais, equipas ou provas para.", "Βασικό προφίλ ανδρών/γυναικών. Χωρίς αυτόματη βαθμολόγηση τελικών, ομάδων ή αγωνισμάτων ΑμεΑ." } },
                { "proof", new[] { "Kennzahl und Basisparameter belegt; Windows-Praxistest offen.", "Код и базовые параметры подтверждены источниками; практический тест в Windows ещё не выполнен.", "Identifier and base parameters documented; practical Windows testing pending.", "Kengetal en basisparameters onderbouwd; praktijktest onder Windows staat nog open.", "Identifiant et paramètres de base documentés ; test pratique Windows en attente.", "Identificador y parámetros básicos documentados; pendiente la prueba práctica en Windows.", "Identificador e parâmetros base documentados; teste prático no Windows pendente.", "Ο κωδικός και οι βασικές παράμετροι τεκμηριώθηκαν· εκκρεμεί πρακτική δοκιμή στα Windows." } },
                { "locked", new[] { "In BW-2.0.0.0 gesperrt: Sonderwertung oder Regeldetail noch offen.", "Заблокировано в BW-2.0.0.0: специальная оценка или деталь правил ещё не уточнена.", "Blocked in BW-2.0.0.0: special scoring or a rule detail remains unresolved.", "Geblokkeerd in BW-2.0.0.0: bijzondere waardering of regeldetail staat nog open.", "Bloqué dans BW-2.0.0.0 : classement spécial ou détail du règlement encore non résolu.", "Bloqueado en BW-2.0.0.0: queda pendiente una puntuación especial o un detalle reglamentario.", "Bloqueado no BW-2.0.0.0: pontuação especial ou detalhe regulamentar ainda por resolver.", "Αποκλεισμένο στο BW-2.0.0.0: εκκρεμεί ειδική βαθμολόγηση ή λεπτομέρεια κανονισμού." } },
                { "scoring", new[] { "Einzelqualifikation; profilspezifischer Gleichstand", "Личная квалификация; равенство по правилам профиля", "Individual qualification; profile-specific tie-break", "Individuele kwalificatie; profielspecifieke gelijke score", "Qualification individuelle ; départage propre au profil", "Clasificación individual; desempate específico del perfil", "Qualificação individual; desempate específico do perfil", "Ατομική πρόκριση· ισοβαθμία σύμφωνα με το προφίλ" } },
                { "stages_543", new[] { "Passen 1–10: 65 m; 11–20: 50 m; 21–30: 35 m. Alle 90 Einzelwerte in dieser Reihenfolge eingeben.", "Серии 1–10: 65 м; 11–20: 50 м; 21–30: 35 м. Введите все 90 отдельных результатов в этом порядке.", "Ends 1–10: 65 m; 11–20: 50 m; 21–30: 35 m. Enter all 90 individual scores in this order.", "Series 1–10: 65 m; 11–20: 50 m; 21–30: 35 m. Voer alle 90 afzonderlijke scores in deze volgorde in.", "Volées 1–10 : 65 m ; 11–20 : 50 m ; 21–30 : 35 m. Saisissez les 90 scores individuels dans cet ordre.", "Tandas 1–10: 65 m; 11–20: 50 m; 21–30: 35 m. Introduzca las 90 puntuaciones individuales en este orden.", "Séries 1–10: 65 m; 11–20: 50 m; 21–30: 35 m. Introduza as 90 pontuações individuais por esta ordem.", "Σειρές βελών 1–10: 65 m· 11–20: 50 m· 21–30: 35 m. Εισαγάγετε και τις 90 μεμονωμένες βαθμολογίες με αυτή τη σειρά." } },
                { "genericdistance", new[] { "Auswärts: Entfernung passend zum Bogen- oder Armbrustprofil auswählen.", "На выезде: выберите дистанцию, соответствующую профилю лука или арбалета.", "Away: select a distance matching the archery or crossbow profile.", "Uit: kies een afstand die past bij het boog- of kruisboogprofiel.", "À l’extérieur : sélectionnez une distance adaptée au profil de tir à l’arc ou à l’arbalète.", "Fuera del club: seleccione una distancia adecuada al perfil de arco o ballesta.", "Fora do clube: selecione uma distância adequada ao perfil de arco ou besta.", "Εκτός έδρας: επιλέξτε απόσταση κατάλληλη για το προφίλ τόξου ή βαλλίστρας." } },
                { "ageclass_pending", new[] { "Offizielle DSB-Alters- und Wettkampfklassen werden nicht automatisch geprüft. Die Zuordnung muss vor dem Start manuell anhand des gültigen Regelwerks bestätigt werden.", "Официальные возрастные и соревновательные категории DSB не проверяются автоматически. Перед стартом необходимо вручную подтвердить соответствие действующим правилам.", "Official DSB age and competition classes are not checked automatically. Confirm the classification manually against the applicable rules before the start.", "Officiële DSB-leeftijds- en wedstrijdklassen worden niet automatisch gecontroleerd. Bevestig de indeling vóór de start handmatig aan de hand van het geldende reglement.", "Les catégories officielles DSB d’âge et de compétition ne sont pas vérifiées automatiquement. Confirmez manuellement l’affectation selon le règlement applicable avant le départ.", "Las categorías oficiales DSB de edad y competición no se comprueban automáticamente. Confirme manualmente la asignación según el reglamento vigente antes del inicio.", "As categorias oficiais DSB de idade e competição não são verificadas automaticamente. Confirme manualmente a atribuição segundo o regulamento em vigor antes do início.", "Οι επίσημες ηλικιακές και αγωνιστικές κατηγορίες DSB δεν ελέγχονται αυτόματα. Η κατάταξη πρέπει να επιβεβαιώνεται χειροκίνητα βάσει του ισχύοντος κανονισμού πριν από την έναρξη." } },
                { "lockedParameters", new[] { "Bei vorhandenen Ergebnissen dürfen Verband, Disziplin, Regelwerk, Entfernung und Wertungsparameter nicht geändert werden. Dafür einen neuen Wettkampf anlegen.", "При наличии результатов нельзя изменять федерацию, дисциплину, правила, дистанцию и параметры оценки. Для этого создайте новое соревнование.", "Once results exist, the federation, discipline, rules, distance and scoring parameters must not be changed. Create a new competition for that.", "Als er resultaten bestaan, mogen bond, discipline, reglement, afstand en waarderingsparameters niet worden gewijzigd. Maak daarvoor een nieuwe wedstrijd aan.", "Si des résultats existent, la fédération, la discipline, le règlement, la distance et les paramètres de classement ne doivent pas être modifiés. Créez une nouvelle compétition pour cela.", "Si ya existen resultados, no se deben modificar la federación, la disciplina, el reglamento, la distancia ni los parámetros de puntuación. Cree una nueva competición para ello.", "Se já existirem resultados, não é permitido alterar a federação, a disciplina, o regulamento, a distância nem os parâmetros de pontuação. Crie uma nova competição para esse efeito.", "Όταν υπάρχουν αποτελέσματα, δεν επιτρέπεται να αλλάζουν η ομοσπονδία, το αγώνισμα, ο κανονισμός, η απόσταση και οι παράμετροι βαθμολόγησης. Δημιουργήστε νέο αγώνα για αυτό." } },
                { "classReview", new[] { "Wertungsklasse manuell prüfen", "Проверить зачётную категорию вручную", "Check scoring class manually", "Waarderingsklasse handmatig controleren", "Vérifier manuellement la catégorie de classement", "Comprobar manualmente la categoría de puntuación", "Verificar manualmente a categoria de classificação", "Χειροκίνητος έλεγχος κατηγορίας βαθμολόγησης" } },
                { "splash_continue", new[] { "BW startet automatisch mit Bogen-, Pfeilflug- und Trefferklang …", "BW запускается автоматически со звуками тетивы, полёта стрелы и попадания …", "BW starts automatically with bow, arrow flight and impact sounds …", "BW start automatisch met boog-, pijlvlucht- en trefgeluiden …", "BW démarre automatiquement avec les sons de décoche, de vol et d’impact …", "BW se inicia automáticamente con sonidos de arco, vuelo e impacto …", "BW inicia automaticamente com sons do arco, do voo da flecha e do impacto …", "Το BW ξεκινά αυτόματα με ήχους τόξου, πτήσης βέλους και πρόσκρουσης …" } },
                { "history0300", new[] {
                    "BW-0.3.0.0 ist ein eigenständiger 45-Tage-Demo auf technischer Basis W-1.1.0.4.",
                    "BW-0.3.0.0 — самостоятельный 45-дневная демоверсия на технической базе W-1.1.0.4.",
                    "BW-0.3.0.0 is a standalone 45-day demo based on the W-1.1.0.4 technical baseline.",
                    "BW-0.3.0.0 is een zelfstandige demo van 45 dagen op de technische basis W-1.1.0.4.",
                    "BW-0.3.0.0 est une démo autonome à tester, issue de la base technique W-1.1.0.4.",
                    "BW-0.3.0.0 es una demo independiente de prueba sobre la base técnica W-1.1.0.4.",
                    "O BW-0.3.0.0 é uma demonstração autónoma para teste sobre a base técnica W-1.1.0.4.",
                    "Το BW-0.3.0.0 είναι αυτόνομη δοκιμαστική έκδοση 45 ημερών με τεχνική βάση το W-1.1.0.4." } },
                { "historyCatalog", new[] {
                    "DSB 2027: 24 Kennzahlen, davon 19 eingeschränkte Basisprofile und 5 gesperrte Einträge.",
                    "DSB 2027: 24 кода, из них 19 базовых профилей с ограничениями и 5 заблокированных записей.",
                    "DSB 2027: 24 identifiers, including 19 limited base profiles and 5 blocked entries.",
                    "DSB 2027: 24 kengetallen, waarvan 19 beperkte basisprofielen en 5 geblokkeerde vermeldingen.",
                    "DSB 2027 : 24 identifiants, dont 19 profils de base limités et 5 entrées bloquées.",
                    "DSB 2027: 24 identificadores, con 19 perfiles básicos limitados y 5 entradas bloqueadas.",
                    "DSB 2027: 24 identificadores, incluindo 19 perfis base limitados e 5 entradas bloqueadas.",
                    "DSB 2027: 24 κωδικοί, εκ των οποίων 19 περιορισμένα βασικά προφίλ και 5 αποκλεισμένες εγγραφές." } },
                { "historyWindows", new[] {
                    "Windows-, Installations-, Lizenz- und Mehrplatz-Praxistests bleiben offen.",
                    "Практические тесты Windows, установки, лицензирования и работы нескольких рабочих мест ещё не выполнены.",
                    "Practical Windows, installation, licensing and multi-workstation tests remain pending.",
                    "Praktijktests onder Windows en voor installatie, licenties en meerdere werkplekken staan nog open.",
                    "Les tests pratiques Windows, d’installation, de licence et de fonctionnement multi-postes restent à effectuer.",
                    "Quedan pendientes las pruebas prácticas de Windows, instalación, licencias y múltiples puestos.",
                    "Continuam pendentes os testes práticos de Windows, instalação, licenças e múltiplos postos.",
                    "Εκκρεμούν πρακτικές δοκιμές Windows, εγκατάστασης, αδειών και λειτουργίας πολλών σταθμών." } },
                { "history0200", new[] {
                    "BW-0.2.0.0 ist ein historischer historischer Entwicklungsstand, keine bestätigte Windows-Freigabe.",
                    "BW-0.2.0.0 — исторический основной кандидат для проверки, а не подтверждённый выпуск для Windows.",
                    "BW-0.2.0.0 is a historical master version, not a confirmed Windows release.",
                    "BW-0.2.0.0 is een historische master-versie, geen bevestigde Windows-vrijgave.",
                    "BW-0.2.0.0 est une ancienne version maître à tester, pas une version Windows validée.",
                    "BW-0.2.0.0 es una versión maestra histórica de prueba, no una versión confirmada para Windows.",
                    "O BW-0.2.0.0 é uma versão mestre histórica para teste, não uma versão validada para Windows.",
                    "Το BW-0.2.0.0 είναι ιστορική κύρια έκδοση προς δοκιμή, όχι επιβεβαιωμένη έκδοση για Windows." } },
                { "historyMigration", new[] {
                    "Altdaten bleiben unverändert. Keine automatische Datenübernahme; Übernahme erst nach kontrolliertem Abgleich.",
                    "Старые данные остаются без изменений. Автоматического переноса нет; перенос возможен только после контролируемой сверки.",
                    "Legacy data remains unchanged. No automatic migration; transfer only after a controlled comparison.",
                    "Oude gegevens blijven ongewijzigd. Geen automatische overname; pas overnemen na een gecontroleerde vergelijking.",
                    "Les anciennes données restent inchangées. Aucune reprise automatique ; transfert uniquement après rapprochement contrôlé.",
                    "Los datos antiguos permanecen intactos. Sin migración automática; transferencia solo tras una comparación controlada.",
                    "Os dados antigos permanecem inalterados. Sem migração automática; transferência apenas após comparação controlada.",
                    "Τα παλιά δεδομένα παραμένουν αμετάβλητα. Χωρίς αυτόματη μεταφορά· εισαγωγή μόνο μετά από ελεγχόμενη αντιπαραβολή." } },
                { "historyDemo", new[] {
                    "Eine 45-Tage-Demo; Freischaltung über den Lizenzmanager ohne getrennten Vollversionsbau.",
                    "Одна 45-дневная демоверсия; активация через менеджер лицензий без отдельной сборки полной версии.",
                    "One 45-day demo; activation through the license manager without a separate full-version build.",
                    "Eén demo van 45 dagen; activering via de licentiebeheerder zonder afzonderlijke bouw van een volledige versie.",
                    "Une démo de 45 jours ; activation par le gestionnaire de licences sans compilation distincte d’une version complète.",
                    "Una demo de 45 días; activación mediante el gestor de licencias sin compilar una versión completa separada.",
                    "Uma demonstração de 45 dias; ativação pelo gestor de licenças sem compilar uma versão completa separada.",
                    "Μία δοκιμή 45 ημερών· ενεργοποίηση μέσω του διαχειριστή αδειών χωρίς ξεχωριστή κατασκευή πλήρους έκδοσης." } },
                { "deviceRecurve", new[] { "Recurve", "Классический лук", "Recurve", "Recurve", "Arc classique", "Arco recurvo", "Arco recurvo", "Ολυμπιακό τόξο" } },
                { "deviceCompound", new[] { "Compound", "Блочный лук", "Compound", "Compound", "Arc à poulies", "Arco compuesto", "Arco composto", "Σύνθετο τόξο" } },
                { "deviceBarebow", new[] { "Blankbogen", "Голый лук", "Barebow", "Barebow", "Arc nu", "Arco desnudo", "Arco nu", "Γυμνό τόξο" } },
                { "deviceLongbow", new[] { "Langbogen", "Длинный лук", "Longbow", "Longbow", "Arc droit", "Arco largo", "Arco longo", "Μακρύ τόξο" } },
                { "deviceTraditional", new[] { "Traditioneller Bogen", "Традиционный лук", "Traditional bow", "Traditionele boog", "Arc traditionnel", "Arco tradicional", "Arco tradicional", "Παραδοσιακό τόξο" } },
                { "sightNone", new[] { "Ohne Visier", "Без прицела", "Without sight", "Zonder vizier", "Sans viseur", "Sin visor", "Sem mira", "Χωρίς σκοπευτικό" } },
                { "sightWith", new[] { "Mit Visier", "С прицелом", "With sight", "Met vizier", "Avec viseur", "Con visor", "Com mira", "Με σκοπευτικό" } },
                { "xlsxBirth", new[] { "Vorzugsweise TT.MM.JJJJ. Keine automatische Altersklassenzuordnung; vor dem Start manuell prüfen.", "Предпочтительно ДД.ММ.ГГГГ. Возрастная категория не назначается автоматически; проверьте вручную перед стартом.", "Preferably DD.MM.YYYY. No automatic age-class assignment; check manually before the start.", "Bij voorkeur DD.MM.JJJJ. Geen automatische leeftijdsklasse; controleer vóór de start handmatig.", "De préférence JJ.MM.AAAA. Pas d’affectation automatique à une catégorie d’âge ; vérifiez manuellement avant le départ.", "Preferentemente DD.MM.AAAA. Sin asignación automática de categoría de edad; compruébela manualmente antes del inicio.", "De preferência DD.MM.AAAA. Sem atribuição automática de categoria etária; verifique manualmente antes do início.", "Κατά προτίμηση ΗΗ.ΜΜ.ΕΕΕΕ. Χωρίς αυτόματη ηλικιακή κατάταξη· ελέγξτε χειροκίνητα πριν από την έναρξη." } },
                { "xlsxDiscipline", new[] { "Offizielle Kennzahl, z. B. 6.20, oder die vereinbarte Kennung einer eigenen Disziplin. Regelwerksgültigkeit beachten.", "Официальный код, например 6.20, или согласованный код собственной дисциплины. Учитывайте срок действия правил.", "Official identifier, e.g. 6.20, or the agreed identifier of a custom discipline. Observe rule validity.", "Officieel kengetal, bijvoorbeeld 6.20, of de afgesproken code van een eigen discipline. Let op de geldigheid van het reglement.", "Identifiant officiel, par exemple 6.20, ou identifiant convenu d’une discipline personnalisée. Respectez la période de validité du règlement.", "Identificador oficial, por ejemplo 6.20, o el identificador acordado de una disciplina personalizada. Respete la vigencia del reglamento.", "Identificador oficial, por exemplo 6.20, ou identificador acordado de uma disciplina personalizada. Respeite a validade do regulamento.", "Επίσημος κωδικός, π.χ. 6.20, ή ο συμφωνημένος κωδικός προσαρμοσμένου αγωνίσματος. Λάβετε υπόψη την ισχύ του κανονισμού." } },
                { "xlsxEquipment", new[] { "Bogen- oder Armbrustausführung angeben. Die Angabe bewirkt keine automatische offizielle Klassenzuordnung.", "Укажите тип лука или арбалета. Это не приводит к автоматическому назначению официальной категории.", "Specify the bow or crossbow configuration. This does not automatically assign an official class.", "Geef de boog- of kruisbooguitvoering op. Dit leidt niet tot automatische indeling in een officiële klasse.", "Indiquez la configuration de l’arc ou de l’arbalète. Cela n’entraîne aucune affectation automatique à une catégorie officielle.", "Indique la configuración del arco o la ballesta. Esto no asigna automáticamente una categoría oficial.", "Indique a configuração do arco ou da besta. Esta indicação não atribui automaticamente uma categoria oficial.", "Δηλώστε τη διαμόρφωση του τόξου ή της βαλλίστρας. Αυτό δεν επιφέρει αυτόματη κατάταξη σε επίσημη κατηγορία." } },
                { "xlsxSight", new[] { "Nur beschreibende Geräteangabe. Zulässigkeit für die gewählte Disziplin manuell prüfen.", "Только описательная характеристика снаряжения. Допустимость для выбранной дисциплины проверьте вручную.", "Descriptive equipment information only. Check eligibility for the selected discipline manually.", "Alleen een beschrijvende uitrustingsopgave. Controleer handmatig of deze is toegestaan voor de gekozen discipline.", "Description de l’équipement uniquement. Vérifiez manuellement son admissibilité pour la discipline choisie.", "Solo información descriptiva del equipamiento. Compruebe manualmente si está permitido en la disciplina seleccionada.", "Apenas informação descritiva do equipamento. Verifique manualmente se é permitido na disciplina selecionada.", "Μόνο περιγραφική πληροφορία εξοπλισμού. Ελέγξτε χειροκίνητα αν επιτρέπεται στο επιλεγμένο αγώνισμα." } },
                { "xlsxTeam", new[] { "Optionaler Mannschaftsname; in diesem Programm keine automatische offizielle Mannschaftswertung.", "Необязательное название команды; в этом программе нет автоматической официальной командной оценки.", "Optional team name; no automatic official team scoring in this version.", "Optionele teamnaam; geen automatische officiële teamwaardering in deze versie.", "Nom d’équipe facultatif ; pas de classement officiel automatique par équipe dans cette version à tester.", "Nombre de equipo opcional; sin puntuación oficial automática por equipos en esta versión de prueba.", "Nome de equipa opcional; sem classificação oficial automática de equipas nesta versão de teste.", "Προαιρετικό όνομα ομάδας· χωρίς αυτόματη επίσημη ομαδική βαθμολόγηση σε αυτή την έκδοση προς δοκιμή." } },
                { "summary_values", new[] { "{0} Serie(n) × {1} Schuss; maximal {2} Ringe", "{0} серий × {1} выстрелов; максимум {2} очков", "{0} series × {1} shots; maximum {2} points", "{0} serie(s) × {1} schoten; maximaal {2} punten", "{0} série(s) × {1} tirs ; maximum {2} points", "{0} serie(s) × {1} disparos; máximo {2} puntos", "{0} série(s) × {1} disparos; máximo {2} pontos", "{0} σειρές × {1} βολές· μέγιστο {2} βαθμοί" } }
            };

        /// <summary>
        /// Returns the text for a key in the current UI language. If the language or the key is
        /// unknown, it returns a visible marker instead of throwing, so an untranslated label shows
        /// up on screen rather than stopping the form. Example: with CurrentLanguage "nl",
        /// T("apply") finds index 3 and returns "Toepassen". T("nosuchkey") returns
        /// "[BW0300:nosuchkey]". With CurrentLanguage "it", even T("apply") returns
        /// "[BW0300:apply]", because "it" is not in Languages.
        /// </summary>
        internal static string T(string key)
        {
            // The current language is matched as given, with no lower-casing or trimming, and
            // Array.IndexOf compares strings with ordinal, case-sensitive equality. A value such
            // as "EN" or "en " gives -1, and T then falls back to the marker. The
            // TryTranslateProfile overloads lower-case their language first.
            int index = Array.IndexOf(Languages, W500Localization.CurrentLanguage);
            // Assigned by TryGetValue and read only when that call returns true. The && in the
            // return line short-circuits, so when the language index is -1 the dictionary is never
            // consulted.
            string[] values;
            // The index check comes first so that values[index] is never evaluated with -1. When
            // both checks pass, the cell at the language's column is returned. For example, key
            // "cancel" with index 4 (French) gives "Annuler". The fallback string embeds the
            // requested key, so a missing entry can be found by searching the screen text for the
            // "[BW0300:" prefix.
            return index >= 0 && Entries.TryGetValue(key, out values) ? values[index] : "[BW0300:" + key + "]";
        }

        /// <summary>
        /// Reverse lookup: the input must equal, exactly and case-sensitively, some cell of some
        /// row. The row can be in any of the eight columns, so a text stored in one language can be
        /// rendered in another. Example: text "Arc classique" (French column of deviceRecurve) with
        /// language "es" gives translated "Arco recurvo" and returns true. Text that is not in the
        /// table, such as a user-typed name, returns false and comes back unchanged.
        /// </summary>
        internal static bool TryTranslateProfile(string text, string language, out string translated)
        {
            // Set to the input before any check, so every false return leaves translated equal to
            // the original text. Callers can then display translated whether or not the lookup
            // succeeded. For null text, translated stays null.
            translated = text;
            // A null language becomes the empty string, which is not in Languages, so the index is
            // -1 and the method returns false without searching. ToLowerInvariant lets "FR" or
            // "Fr" match "fr", and it does not depend on the machine's culture. Surrounding spaces
            // are not removed, so " fr" still gives -1.
            int index = Array.IndexOf(Languages, (language ?? string.Empty).ToLowerInvariant());
            // Fails early for an unknown target language or for null or empty text. In both cases
            // the translated value already set above is kept, so an empty field stays empty.
            if (index < 0 || string.IsNullOrEmpty(text)) return false;
            // Linear scan over every row, comparing the text with each of the row's cells.
            // Array.IndexOf uses ordinal, case-sensitive string equality, so trailing spaces or
            // different letter case prevent a match. The cost grows with the number of rows times
            // the number of languages on each call. Rows are visited in the dictionary's
            // enumeration order. If the same text appeared in two different rows, whichever row
            // comes first in that order would decide the result. The search covers every row,
            // including help and history paragraphs, not only the equipment and sight labels.
            foreach (string[] values in Entries.Values)
                if (Array.IndexOf(values, text) >= 0)
                {
                    // index is the target-language column from Languages, not the column where the
                    // match was found. This relies on every row sharing the same column order. If
                    // the text is already in the target language, the same string comes back and
                    // the method still returns true. Example: "Mit Visier" with language "fr"
                    // matches the sightWith row at column 0 and returns column 4, "Avec viseur".
                    translated = values[index];
                    return true;
                }
            // No row contains the text, so false is returned and translated still holds the
            // unchanged input set at the start.
            return false;
        }
        /// <summary>
        /// Convenience overload that translates into the current UI language read from
        /// W500Localization.CurrentLanguage. It uses the same search, fallback and out-value rules
        /// as the overload that takes an explicit language.
        /// </summary>
        internal static bool TryTranslateProfile(string text, out string translated)
        {
            // The current language goes through the other overload, so it is null-guarded and
            // lower-cased there. A current value of "DE" therefore still selects the German column
            // here, while T compares the same value as given and returns its marker text for it.
            return TryTranslateProfile(text, W500Localization.CurrentLanguage, out translated);
        }
    }
}
