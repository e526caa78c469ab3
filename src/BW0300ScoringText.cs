/*
 * Translates fixed German scoring and validation messages into the current UI language by exact
 * table lookup. The German sentence acts as the key into a static dictionary. Each key maps to an
 * array of eight translations, ordered to match a parallel array of language codes. T reads the
 * current language on every call, finds that language's position in the code array, and returns
 * the translation at the same position. Any failed step returns one fixed marker string instead of
 * a partial or fallback text, so an untranslated message is easy to spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Holds no instance state: the only shared data are the two readonly tables, built once when
    /// the type is first used, and the language value read from W500Localization on each call.
    /// Because nothing is cached per language, a change of the current language takes effect on the
    /// next call to T. Callers do not need to initialise anything first. The tables are never
    /// modified after construction, so concurrent reads see the same contents.
    /// </summary>
    internal static class BW0300ScoringText
    {
        /// <summary>
        /// Fixed marker text that T returns on every failure path: unknown language, null or
        /// unknown text, a malformed translation row, or a blank translation. It is a const, so its
        /// value is compiled into each use, and callers get the same string each time. Nothing is
        /// passed through, so a German key that is not in the table never leaks to the UI. The
        /// marker shows up in its place.
        /// </summary>
        private const string Missing = "[MILELOR-I18N-MISSING]";

        /// <summary>
        /// Returns the translation of the German message text for the current language, or the
        /// Missing marker. The text must match a dictionary key exactly, character for character.
        /// For example, with the current language "en", T("Ergebnis fehlt.") finds index 2 and
        /// returns "Result is missing." With "fr" it finds index 4 and returns "Résultat manquant."
        /// With "de" it finds index 0, which returns the German text itself. An unlisted code such
        /// as "it" returns the marker.
        /// </summary>
        internal static string T(string text)
        {
            // Maps the current language to a column position. A null language becomes the empty
            // string, which appears nowhere in Languages, so IndexOf yields -1. The value is
            // lowercased with the invariant culture, so "EN" and "en" both give 2. No trimming or
            // region splitting is done, so " en" or "en-GB" also give -1 and lead to the marker.
            // Array.IndexOf uses the string's default equality here, so the match is exact and
            // ordinal once lowercased.
            int index = Array.IndexOf(Languages, (W500Localization.CurrentLanguage ?? string.Empty).ToLowerInvariant());
            // Declared ahead of the condition because it is the out target of TryGetValue. It is
            // only read in the later parts of the short-circuit chain and on the success path. By
            // then TryGetValue has returned true and assigned it.
            string[] values;
            // The order of these tests matters because || stops at the first true one. The index
            // is checked first, so values[index] is never reached with -1. The null text is
            // rejected before TryGetValue, which throws ArgumentNullException for a null key. The
            // length must equal Languages.Length so that any index found above is inside the
            // array. The last test treats an empty or whitespace-only translation like an absent
            // one, so a blank cell shows the marker rather than nothing.
            if (index < 0 || text == null || !Entries.TryGetValue(text, out values) || values == null || values.Length != Languages.Length || string.IsNullOrWhiteSpace(values[index]))
            {
                // Returns the marker for every failure case alike, so callers cannot tell from the
                // result which check failed. There is deliberately no fallback to the German key
                // or to another language.
                return Missing;
            }

            // Safe to index here: index came from Languages and the row length equals
            // Languages.Length. The value is known to contain at least one non-whitespace
            // character.
            return values[index];
        }

        /// <summary>
        /// Column order for every translation row: the position of a code here is the index into
        /// each value array in Entries. Inserting or reordering codes shifts the meaning of every
        /// row, so the arrays must be changed in the same way. Incoming language values are
        /// lowercased before the search, so codes added here must be lowercase; an uppercase code
        /// could never match. Appending a ninth code without extending every row makes the length
        /// check fail for all languages, including German, so every lookup returns the marker.
        /// </summary>
        private static readonly string[] Languages = new string[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };

        /// <summary>
        /// Keys are the German message texts exactly as callers pass them, compared with
        /// StringComparer.Ordinal. Case, spacing and punctuation must therefore match byte for
        /// byte; a key differing only by a trailing space or a different apostrophe is a miss. In
        /// each row shown, the first element repeats the key, and the remaining seven follow the
        /// Languages order. The collection initializer adds entries one by one, so a duplicate key
        /// throws during type initialization, which makes every later use of the class fail. Entry
        /// order has no effect on lookup.
        /// </summary>
        private static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {
                "Armbrust Auflage: gleicher Gesamtwert bleibt manuell zu entscheiden; bei 300 Ringen ist das Stechen nach DSB 9.4.3 erforderlich. Keine automatische Platzierungsfreigabe.",
                new string[]
                {
                    "Armbrust Auflage: gleicher Gesamtwert bleibt manuell zu entscheiden; bei 300 Ringen ist das Stechen nach DSB 9.4.3 erforderlich. Keine automatische Platzierungsfreigabe.",
                    "Арбалет с опорой: равные итоговые результаты требуют ручного решения; при 300 очках необходима перестрелка по DSB 9.4.3. Автоматическое подтверждение мест не выполняется.",
                    "Supported crossbow: equal totals require a manual decision; at 300 points a shoot-off under DSB 9.4.3 is required. Rankings are not approved automatically.",
                    "Kruisboog opgelegd: gelijke totalen vereisen een handmatige beslissing; bij 300 punten is een barrage volgens DSB 9.4.3 vereist. Geen automatische vrijgave van de plaatsing.",
                    "Arbalète sur appui : des totaux égaux nécessitent une décision manuelle ; à 300 points, un barrage selon DSB 9.4.3 est requis. Aucun classement n’est validé automatiquement.",
                    "Ballesta con apoyo: los totales iguales requieren una decisión manual; con 300 puntos es necesario un desempate según DSB 9.4.3. La clasificación no se aprueba automáticamente.",
                    "Besta com apoio: totais iguais exigem uma decisão manual; com 300 pontos é necessário um desempate segundo DSB 9.4.3. A classificação não é aprovada automaticamente.",
                    "Βαλλίστρα με στήριξη: ίσα σύνολα απαιτούν χειροκίνητη απόφαση· στους 300 βαθμούς απαιτείται μπαράζ βάσει DSB 9.4.3. Η κατάταξη δεν εγκρίνεται αυτόματα."
                }
            },
            {
                "DSB-Kennzahl und Wertungsprofil passen nicht zusammen oder sind noch nicht unterstützt.",
                new string[]
                {
                    "DSB-Kennzahl und Wertungsprofil passen nicht zusammen oder sind noch nicht unterstützt.",
                    "Код дисциплины DSB и профиль подсчёта очков несовместимы или пока не поддерживаются.",
                    "The DSB discipline code and scoring profile do not match or are not yet supported.",
                    "De DSB-disciplinecode en het scoreprofiel komen niet overeen of worden nog niet ondersteund.",
                    "Le code de discipline DSB et le profil de calcul des scores ne correspondent pas ou ne sont pas encore pris en charge.",
                    "El código de disciplina DSB y el perfil de puntuación no coinciden o aún no son compatibles.",
                    "O código de disciplina DSB e o perfil de pontuação não correspondem ou ainda não são suportados.",
                    "Ο κωδικός αγωνίσματος DSB και το προφίλ βαθμολόγησης δεν αντιστοιχούν ή δεν υποστηρίζονται ακόμη."
                }
            },
            {
                "Das DSB-Profil ist ausdrücklich erst für Wettkämpfe ab 01.01.2027 gültig.",
                new string[]
                {
                    "Das DSB-Profil ist ausdrücklich erst für Wettkämpfe ab 01.01.2027 gültig.",
                    "Этот профиль DSB действителен только для соревнований начиная с 01.01.2027.",
                    "This DSB profile is valid only for competitions from 01.01.2027 onwards.",
                    "Dit DSB-profiel is uitsluitend geldig voor wedstrijden vanaf 01.01.2027.",
                    "Ce profil DSB est valable uniquement pour les compétitions à partir du 01.01.2027.",
                    "Este perfil DSB solo es válido para competiciones a partir del 01.01.2027.",
                    "Este perfil DSB só é válido para competições a partir de 01.01.2027.",
                    "Αυτό το προφίλ DSB ισχύει αποκλειστικά για αγώνες από την 01.01.2027 και μετά."
                }
            },
            {
                "Der gespeicherte Höchstwert widerspricht dem DSB-Basisprofil.",
                new string[]
                {
                    "Der gespeicherte Höchstwert widerspricht dem DSB-Basisprofil.",
                    "Сохранённый максимум не соответствует базовому профилю DSB.",
                    "The stored maximum does not match the DSB base profile.",
                    "Het opgeslagen maximum komt niet overeen met het DSB-basisprofiel.",
                    "Le maximum enregistré ne correspond pas au profil de base DSB.",
                    "El máximo guardado no coincide con el perfil básico DSB.",
                    "O máximo guardado não corresponde ao perfil base DSB.",
                    "Το αποθηκευμένο μέγιστο δεν συμφωνεί με το βασικό προφίλ DSB."
                }
            },
            {
                "Der gespeicherte Höchstwert überschreitet die Wertungsgrenzen der freien Disziplin.",
                new string[]
                {
                    "Der gespeicherte Höchstwert überschreitet die Wertungsgrenzen der freien Disziplin.",
                    "Сохранённый максимум превышает пределы подсчёта очков пользовательской дисциплины.",
                    "The stored maximum exceeds the scoring limits of the custom discipline.",
                    "Het opgeslagen maximum overschrijdt de scoregrenzen van de eigen discipline.",
                    "Le maximum enregistré dépasse les limites de score de la discipline personnalisée.",
                    "El máximo guardado supera los límites de puntuación de la disciplina personalizada.",
                    "O máximo guardado excede os limites de pontuação da disciplina personalizada.",
                    "Το αποθηκευμένο μέγιστο υπερβαίνει τα όρια βαθμολόγησης του προσαρμοσμένου αγωνίσματος."
                }
            },
            {
                "Die Anzahl der Erfassungsgruppen passt nicht zur freien Disziplin.",
                new string[]
                {
                    "Die Anzahl der Erfassungsgruppen passt nicht zur freien Disziplin.",
                    "Количество групп ввода не соответствует пользовательской дисциплине.",
                    "The number of entry groups does not match the custom discipline.",
                    "Het aantal invoergroepen komt niet overeen met de eigen discipline.",
                    "Le nombre de groupes de saisie ne correspond pas à la discipline personnalisée.",
                    "El número de grupos de entrada no coincide con la disciplina personalizada.",
                    "O número de grupos de introdução não corresponde à disciplina personalizada.",
                    "Ο αριθμός των ομάδων καταχώρισης δεν αντιστοιχεί στο προσαρμοσμένο αγώνισμα."
                }
            },
            {
                "Die Anzahl der Passen/Erfassungsgruppen stimmt nicht mit dem DSB-Profil überein.",
                new string[]
                {
                    "Die Anzahl der Passen/Erfassungsgruppen stimmt nicht mit dem DSB-Profil überein.",
                    "Количество серий или групп ввода не соответствует профилю DSB.",
                    "The number of ends or entry groups does not match the DSB profile.",
                    "Het aantal series of invoergroepen komt niet overeen met het DSB-profiel.",
                    "Le nombre de volées ou de groupes de saisie ne correspond pas au profil DSB.",
                    "El número de tandas o grupos de entrada no coincide con el perfil DSB.",
                    "O número de séries ou grupos de introdução não corresponde ao perfil DSB.",
                    "Ο αριθμός των σειρών βολών ή των ομάδων καταχώρισης δεν αντιστοιχεί στο προφίλ DSB."
                }
            },
            {
                "Die Eingabe muss vollständige Passen innerhalb der vorgesehenen Rundengröße enthalten.",
                new string[]
                {
                    "Die Eingabe muss vollständige Passen innerhalb der vorgesehenen Rundengröße enthalten.",
                    "Ввод должен содержать полные серии в пределах предусмотренного объёма раунда.",
                    "The entry must contain complete ends within the specified round size.",
                    "De invoer moet volledige series bevatten binnen de voorgeschreven rondeomvang.",
                    "La saisie doit contenir des volées complètes sans dépasser la taille prévue du tour.",
                    "La entrada debe contener tandas completas sin superar el tamaño previsto de la ronda.",
                    "A introdução deve conter séries completas sem exceder a dimensão prevista da ronda.",
                    "Η καταχώριση πρέπει να περιέχει πλήρεις σειρές βολών εντός του προβλεπόμενου μεγέθους του γύρου."
                }
            },
            {
                "Die Gesamtkorrektur benötigt eine Begründung und gültige ganze Punktwerte.",
                new string[]
                {
                    "Die Gesamtkorrektur benötigt eine Begründung und gültige ganze Punktwerte.",
                    "Для корректировки итога необходимы обоснование и допустимые целочисленные значения очков.",
                    "A total correction requires a reason and valid whole-number scores.",
                    "Een totaalcorrectie vereist een reden en geldige gehele puntwaarden.",
                    "Une correction du total nécessite une justification et des scores entiers valides.",
                    "La corrección del total requiere una justificación y puntuaciones enteras válidas.",
                    "A correção do total exige uma justificação e pontuações inteiras válidas.",
                    "Η διόρθωση του συνόλου απαιτεί αιτιολόγηση και έγκυρες ακέραιες βαθμολογίες."
                }
            },
            {
                "Die Gesamtkorrektur ist ungültig; eine Begründung mit höchstens 500 Zeichen ist erforderlich.",
                new string[]
                {
                    "Die Gesamtkorrektur ist ungültig; eine Begründung mit höchstens 500 Zeichen ist erforderlich.",
                    "Корректировка итога недействительна; необходимо обоснование длиной не более 500 символов.",
                    "The total correction is invalid; a reason of no more than 500 characters is required.",
                    "De totaalcorrectie is ongeldig; een reden van maximaal 500 tekens is vereist.",
                    "La correction du total est invalide ; une justification de 500 caractères maximum est requise.",
                    "La corrección del total no es válida; se requiere una justificación de un máximo de 500 caracteres.",
                    "A correção do total é inválida; é necessária uma justificação com um máximo de 500 caracteres.",
                    "Η διόρθωση του συνόλου δεν είναι έγκυρη· απαιτείται αιτιολόγηση έως 500 χαρακτήρες."
                }
            },
            {
                "Die Mouchenzahl darf die Zahl der erfassten Sechser nicht überschreiten.",
                new string[]
                {
                    "Die Mouchenzahl darf die Zahl der erfassten Sechser nicht überschreiten.",
                    "Количество центральных попаданий не должно превышать количество зарегистрированных шестёрок.",
                    "The number of centre hits must not exceed the number of recorded sixes.",
                    "Het aantal centrumtreffers mag het aantal geregistreerde zessen niet overschrijden.",
                    "Le nombre de mouches ne doit pas dépasser le nombre de six enregistrés.",
                    "El número de impactos en el centro no puede superar el número de seises registrados.",
                    "O número de acertos no centro não pode exceder o número de seis registados.",
                    "Το πλήθος των κεντρικών χτυπημάτων δεν επιτρέπεται να υπερβαίνει το πλήθος των καταχωρισμένων εξαριών."
                }
            },
            {
                "Die Wertungsgrenzen der freien Disziplin sind ungültig.",
                new string[]
                {
                    "Die Wertungsgrenzen der freien Disziplin sind ungültig.",
                    "Пределы подсчёта очков пользовательской дисциплины недействительны.",
                    "The scoring limits of the custom discipline are invalid.",
                    "De scoregrenzen van de eigen discipline zijn ongeldig.",
                    "Les limites de score de la discipline personnalisée sont invalides.",
                    "Los límites de puntuación de la disciplina personalizada no son válidos.",
                    "Os limites de pontuação da disciplina personalizada são inválidos.",
                    "Τα όρια βαθμολόγησης του προσαρμοσμένου αγωνίσματος δεν είναι έγκυρα."
                }
            },
            {
                "Die veränderten Erfassungsparameter entsprechen nicht dem hinterlegten DSB-Basisprofil.",
                new string[]
                {
                    "Die veränderten Erfassungsparameter entsprechen nicht dem hinterlegten DSB-Basisprofil.",
                    "Изменённые параметры ввода не соответствуют сохранённому базовому профилю DSB.",
                    "The modified entry parameters do not match the stored DSB base profile.",
                    "De gewijzigde invoerparameters komen niet overeen met het opgeslagen DSB-basisprofiel.",
                    "Les paramètres de saisie modifiés ne correspondent pas au profil de base DSB enregistré.",
                    "Los parámetros de entrada modificados no coinciden con el perfil básico DSB guardado.",
                    "Os parâmetros de introdução alterados não correspondem ao perfil base DSB guardado.",
                    "Οι τροποποιημένες παράμετροι καταχώρισης δεν αντιστοιχούν στο αποθηκευμένο βασικό προφίλ DSB."
                }
            },
            {
                "Diese Passensumme ist mit den zulässigen Trefferwerten nicht erreichbar. Abzüge als begründete Gesamtkorrektur erfassen.",
                new string[]
                {
                    "Diese Passensumme ist mit den zulässigen Trefferwerten nicht erreichbar. Abzüge als begründete Gesamtkorrektur erfassen.",
                    "Такая сумма серии невозможна при допустимых значениях попаданий. Вычеты вводите как корректировку итога с обоснованием.",
                    "This end total cannot be obtained from the permitted shot scores. Enter deductions as a total correction with a reason.",
                    "Dit serietotaal is niet bereikbaar met de toegestane trefferscores. Voer aftrek in als een totaalcorrectie met een reden.",
                    "Ce total de volée est impossible avec les valeurs de tir autorisées. Saisissez les déductions comme une correction justifiée du total.",
                    "Este total de tanda no puede obtenerse con los valores de impacto permitidos. Registre las deducciones como una corrección justificada del total.",
                    "Este total de série não pode ser obtido com os valores de impacto permitidos. Introduza as deduções como uma correção justificada do total.",
                    "Αυτό το σύνολο σειράς δεν προκύπτει από τις επιτρεπόμενες βαθμολογίες βολών. Καταχωρίστε τις αφαιρέσεις ως αιτιολογημένη διόρθωση του συνόλου."
                }
            },
            {
                "Dieser Pfeil-/Bolzenwert ist auf der hinterlegten Auflage nicht zulässig.",
                new string[]
                {
                    "Dieser Pfeil-/Bolzenwert ist auf der hinterlegten Auflage nicht zulässig.",
                    "Это значение стрелы или арбалетной стрелы недопустимо для сохранённого типа мишени.",
                    "This arrow or bolt score is not permitted on the stored target face.",
                    "Deze score voor een pijl of kruisboogpijl is niet toegestaan op het opgeslagen blazoen.",
                    "Ce score de flèche ou de trait n'est pas autorisé sur le blason enregistré.",
                    "Esta puntuación de flecha o virote no está permitida en la diana guardada.",
                    "Esta pontuação de flecha ou virote não é permitida na face de alvo guardada.",
                    "Αυτή η βαθμολογία βέλους τόξου ή βαλλίστρας δεν επιτρέπεται στην αποθηκευμένη επιφάνεια στόχου."
                }
            },
            {
                "Ein Ergebniswert liegt außerhalb der Grenzen der freien Disziplin.",
                new string[]
                {
                    "Ein Ergebniswert liegt außerhalb der Grenzen der freien Disziplin.",
                    "Одно из значений результата выходит за пределы пользовательской дисциплины.",
                    "A result value is outside the limits of the custom discipline.",
                    "Een resultaatwaarde valt buiten de grenzen van de eigen discipline.",
                    "Une valeur de résultat dépasse les limites de la discipline personnalisée.",
                    "Un valor de resultado está fuera de los límites de la disciplina personalizada.",
                    "Um valor de resultado está fora dos limites da disciplina personalizada.",
                    "Μια τιμή αποτελέσματος βρίσκεται εκτός των ορίων του προσαρμοσμένου αγωνίσματος."
                }
            },
            {
                "Ergebnis fehlt.",
                new string[]
                {
                    "Ergebnis fehlt.",
                    "Результат отсутствует.",
                    "Result is missing.",
                    "Resultaat ontbreekt.",
                    "Résultat manquant.",
                    "Falta el resultado.",
                    "Falta o resultado.",
                    "Λείπει το αποτέλεσμα."
                }
            },
            {
                "Für die Einzelerfassung müssen genau alle vorgesehenen Pfeil-/Bolzenwerte vorliegen.",
                new string[]
                {
                    "Für die Einzelerfassung müssen genau alle vorgesehenen Pfeil-/Bolzenwerte vorliegen.",
                    "Для поштучного ввода требуется ровно полный предусмотренный набор значений стрел или арбалетных стрел.",
                    "Individual entry requires exactly all scheduled arrow or bolt scores.",
                    "Voor afzonderlijke invoer moeten precies alle voorgeschreven scores van pijlen of kruisboogpijlen aanwezig zijn.",
                    "La saisie individuelle exige exactement tous les scores de flèches ou de traits prévus.",
                    "La entrada individual requiere exactamente todas las puntuaciones previstas de flechas o virotes.",
                    "A introdução individual exige exatamente todas as pontuações previstas de flechas ou virotes.",
                    "Η μεμονωμένη καταχώριση απαιτεί ακριβώς όλες τις προβλεπόμενες βαθμολογίες βελών τόξου ή βαλλίστρας."
                }
            },
            {
                "Für diesen Wettkampf ist kein unterstütztes DSB-MILELOR-Wertungsprofil hinterlegt.",
                new string[]
                {
                    "Für diesen Wettkampf ist kein unterstütztes DSB-MILELOR-Wertungsprofil hinterlegt.",
                    "Для этого соревнования не сохранён поддерживаемый профиль подсчёта очков DSB-MILELOR.",
                    "No supported DSB-MILELOR scoring profile is stored for this competition.",
                    "Voor deze wedstrijd is geen ondersteund DSB-MILELOR-scoreprofiel opgeslagen.",
                    "Aucun profil de calcul des scores DSB-MILELOR pris en charge n'est enregistré pour cette compétition.",
                    "No hay ningún perfil de puntuación DSB-MILELOR compatible guardado para esta competición.",
                    "Não está guardado nenhum perfil de pontuação DSB-MILELOR suportado para esta competição.",
                    "Δεν έχει αποθηκευτεί υποστηριζόμενο προφίλ βαθμολόγησης DSB-MILELOR για αυτόν τον αγώνα."
                }
            },
            {
                "Für freie Disziplinen ist keine automatische DSB-Einzelpfeilwertung hinterlegt; nur Summen erfassen.",
                new string[]
                {
                    "Für freie Disziplinen ist keine automatische DSB-Einzelpfeilwertung hinterlegt; nur Summen erfassen.",
                    "Для пользовательских дисциплин не предусмотрен автоматический подсчёт отдельных стрел по правилам DSB; вводите только суммы.",
                    "Custom disciplines have no automatic DSB scoring for individual arrows; enter totals only.",
                    "Voor eigen disciplines is geen automatische DSB-scoreberekening per pijl beschikbaar; voer alleen totalen in.",
                    "Les disciplines personnalisées ne disposent pas de calcul DSB automatique par flèche ; saisissez uniquement les totaux.",
                    "Las disciplinas personalizadas no disponen de puntuación DSB automática por flecha; introduzca solo totales.",
                    "As disciplinas personalizadas não dispõem de pontuação DSB automática por flecha; introduza apenas totais.",
                    "Τα προσαρμοσμένα αγωνίσματα δεν διαθέτουν αυτόματη βαθμολόγηση DSB ανά βέλος· καταχωρίστε μόνο σύνολα."
                }
            },
            {
                "Gleicher Rang nach Gesamtsumme; für diese freie Disziplin ist keine DSB-Gleichstandsregel hinterlegt.",
                new string[]
                {
                    "Gleicher Rang nach Gesamtsumme; für diese freie Disziplin ist keine DSB-Gleichstandsregel hinterlegt.",
                    "Одинаковое место по общей сумме; для этой пользовательской дисциплины не задано правило DSB для разрешения равенства.",
                    "Equal rank by total score; no DSB tie-break rule is defined for this custom discipline.",
                    "Gelijke plaats op basis van het totaal; voor deze eigen discipline is geen DSB-regel voor gelijke scores vastgelegd.",
                    "Même rang selon le total ; aucune règle DSB de départage n'est définie pour cette discipline personnalisée.",
                    "Mismo puesto según la puntuación total; no hay una regla DSB de desempate para esta disciplina personalizada.",
                    "Mesma posição pela pontuação total; não está definida nenhuma regra DSB de desempate para esta disciplina personalizada.",
                    "Ίδια θέση βάσει συνόλου· δεν έχει οριστεί κανόνας DSB άρσης ισοβαθμίας για αυτό το προσαρμοσμένο αγώνισμα."
                }
            },
            {
                "Gleicher Rang nach den erfassten DSB-Gleichstandskriterien.",
                new string[]
                {
                    "Gleicher Rang nach den erfassten DSB-Gleichstandskriterien.",
                    "Одинаковое место по зарегистрированным критериям DSB для разрешения равенства.",
                    "Equal rank under the recorded DSB tie-break criteria.",
                    "Gelijke plaats volgens de geregistreerde DSB-criteria voor gelijke scores.",
                    "Même rang selon les critères DSB de départage enregistrés.",
                    "Mismo puesto según los criterios DSB de desempate registrados.",
                    "Mesma posição segundo os critérios DSB de desempate registados.",
                    "Ίδια θέση σύμφωνα με τα καταχωρισμένα κριτήρια DSB άρσης ισοβαθμίας."
                }
            },
            {
                "Gleicher Rang: Gleichstandsentscheidung nach Gesamtkorrektur manuell prüfen.",
                new string[]
                {
                    "Gleicher Rang: Gleichstandsentscheidung nach Gesamtkorrektur manuell prüfen.",
                    "Одинаковое место: после корректировки итога проверьте разрешение равенства вручную.",
                    "Equal rank: review the tie-break manually after a total correction.",
                    "Gelijke plaats: controleer de beslissing bij gelijke scores handmatig na een totaalcorrectie.",
                    "Même rang : vérifiez manuellement le départage après une correction du total.",
                    "Mismo puesto: revise manualmente el desempate tras corregir el total.",
                    "Mesma posição: verifique manualmente o desempate após uma correção do total.",
                    "Ίδια θέση: ελέγξτε χειροκίνητα την άρση ισοβαθμίας μετά τη διόρθωση του συνόλου."
                }
            },
            {
                "Gleicher Rang: Losentscheid für Setzliste oder erforderliches Qualifikationsstechen separat entscheiden.",
                new string[]
                {
                    "Gleicher Rang: Losentscheid für Setzliste oder erforderliches Qualifikationsstechen separat entscheiden.",
                    "Одинаковое место: жеребьёвку для распределения по сетке или необходимую квалификационную перестрелку решайте отдельно.",
                    "Equal rank: handle the draw for seeding or any required qualification shoot-off separately.",
                    "Gelijke plaats: beslis afzonderlijk over loting voor de plaatsingslijst of een vereiste kwalificatieshoot-off.",
                    "Même rang : traitez séparément le tirage au sort pour le tableau ou le barrage de qualification requis.",
                    "Mismo puesto: resuelva por separado el sorteo para el cuadro o el desempate de clasificación necesario.",
                    "Mesma posição: decida separadamente o sorteio para o quadro ou o desempate de qualificação necessário.",
                    "Ίδια θέση: αποφασίστε χωριστά για την κλήρωση κατάταξης ή την απαιτούμενη βολή άρσης ισοβαθμίας για την πρόκριση."
                }
            },
            {
                "Gleicher Rang: gegebenenfalls Abstand auf der letzten Scheibe nach DSB-Regel manuell entscheiden.",
                new string[]
                {
                    "Gleicher Rang: gegebenenfalls Abstand auf der letzten Scheibe nach DSB-Regel manuell entscheiden.",
                    "Одинаковое место: при необходимости вручную определите результат по расстоянию на последней мишени согласно правилу DSB.",
                    "Equal rank: if required, decide manually using the distance on the last target under the DSB rule.",
                    "Gelijke plaats: beslis zo nodig handmatig op basis van de afstand op de laatste schijf volgens de DSB-regel.",
                    "Même rang : si nécessaire, départagez manuellement selon la distance sur la dernière cible conformément au règlement DSB.",
                    "Mismo puesto: si procede, decida manualmente según la distancia en la última diana conforme a la regla DSB.",
                    "Mesma posição: se necessário, decida manualmente pela distância no último alvo segundo a regra DSB.",
                    "Ίδια θέση: εφόσον απαιτείται, αποφασίστε χειροκίνητα βάσει της απόστασης στον τελευταίο στόχο σύμφωνα με τον κανόνα DSB."
                }
            },
            {
                "Gleicher Rang: vollständige Einzeldaten für die DSB-Gleichstandsprüfung fehlen.",
                new string[]
                {
                    "Gleicher Rang: vollständige Einzeldaten für die DSB-Gleichstandsprüfung fehlen.",
                    "Одинаковое место: отсутствуют полные данные отдельных выстрелов для проверки равенства по правилам DSB.",
                    "Equal rank: complete individual shot data for the DSB tie-break check is missing.",
                    "Gelijke plaats: volledige afzonderlijke treffergegevens voor de DSB-controle bij gelijke scores ontbreken.",
                    "Même rang : les données individuelles complètes des tirs manquent pour vérifier le départage DSB.",
                    "Mismo puesto: faltan los datos completos de cada disparo para comprobar el desempate DSB.",
                    "Mesma posição: faltam os dados completos de cada disparo para verificar o desempate DSB.",
                    "Ίδια θέση: λείπουν πλήρη στοιχεία μεμονωμένων βολών για τον έλεγχο άρσης ισοβαθμίας DSB."
                }
            },
            {
                "Innen-Trefferzahl/Mouchen liegen außerhalb der erfassten Trefferzahl.",
                new string[]
                {
                    "Innen-Trefferzahl/Mouchen liegen außerhalb der erfassten Trefferzahl.",
                    "Количество внутренних или центральных попаданий выходит за пределы зарегистрированных попаданий.",
                    "The inner-hit or centre-hit count is outside the recorded hit count.",
                    "Het aantal binnentreffers of centrumtreffers valt buiten het aantal geregistreerde treffers.",
                    "Le nombre de touches intérieures ou de mouches dépasse les limites du nombre de touches enregistrées.",
                    "El número de impactos interiores o en el centro está fuera de los límites de los impactos registrados.",
                    "O número de acertos interiores ou no centro está fora dos limites dos acertos registados.",
                    "Το πλήθος των εσωτερικών ή κεντρικών χτυπημάτων βρίσκεται εκτός των ορίων των καταχωρισμένων επιτυχιών."
                }
            },
            {
                "Mouchen sind nur beim nationalen Armbrust-Scheibenprofil vorgesehen.",
                new string[]
                {
                    "Mouchen sind nur beim nationalen Armbrust-Scheibenprofil vorgesehen.",
                    "Центральные попадания предусмотрены только в национальном профиле стрельбы из арбалета по мишени.",
                    "Centre-hit counts are used only in the national crossbow target profile.",
                    "Centrumtreffers zijn alleen voorzien in het nationale kruisboogschijfprofiel.",
                    "Les mouches sont prévues uniquement dans le profil national d'arbalète sur cible.",
                    "Los impactos en el centro solo se contemplan en el perfil nacional de ballesta sobre diana.",
                    "Os acertos no centro só estão previstos no perfil nacional de besta em alvo.",
                    "Τα κεντρικά χτυπήματα προβλέπονται μόνο στο εθνικό προφίλ βαλλίστρας σε στόχο."
                }
            },
            {
                "Ohne vollständige Einzelerfassung sind Pfeilwerte und Gleichstandszähler nicht zulässig.",
                new string[]
                {
                    "Ohne vollständige Einzelerfassung sind Pfeilwerte und Gleichstandszähler nicht zulässig.",
                    "Без полного поштучного ввода значения стрел и счётчики для разрешения равенства недопустимы.",
                    "Arrow scores and tie-break counts are not permitted without complete individual entry.",
                    "Pijlscores en tellingen voor gelijke scores zijn niet toegestaan zonder volledige afzonderlijke invoer.",
                    "Les scores de flèches et les compteurs de départage ne sont pas autorisés sans saisie individuelle complète.",
                    "No se permiten puntuaciones de flechas ni contadores de desempate sin una entrada individual completa.",
                    "Não são permitidas pontuações de flechas nem contagens de desempate sem introdução individual completa.",
                    "Δεν επιτρέπονται βαθμολογίες βελών και μετρητές άρσης ισοβαθμίας χωρίς πλήρη μεμονωμένη καταχώριση."
                }
            },
            {
                "Passenwerte müssen ganze Punkte innerhalb der Profilgrenzen sein.",
                new string[]
                {
                    "Passenwerte müssen ganze Punkte innerhalb der Profilgrenzen sein.",
                    "Суммы серий должны быть целыми числами в пределах профиля.",
                    "End scores must be whole numbers within the profile limits.",
                    "Seriescores moeten gehele punten binnen de profielgrenzen zijn.",
                    "Les scores des volées doivent être des nombres entiers dans les limites du profil.",
                    "Las puntuaciones de las tandas deben ser números enteros dentro de los límites del perfil.",
                    "As pontuações das séries devem ser números inteiros dentro dos limites do perfil.",
                    "Οι βαθμολογίες των σειρών βολών πρέπει να είναι ακέραιοι εντός των ορίων του προφίλ."
                }
            },
            {
                "Pfeil-/Bolzenliste fehlt.",
                new string[]
                {
                    "Pfeil-/Bolzenliste fehlt.",
                    "Список стрел или арбалетных стрел отсутствует.",
                    "The arrow or bolt list is missing.",
                    "De lijst met pijlen of kruisboogpijlen ontbreekt.",
                    "La liste des flèches ou des traits est manquante.",
                    "Falta la lista de flechas o virotes.",
                    "Falta a lista de flechas ou virotes.",
                    "Λείπει η λίστα βελών τόξου ή βαλλίστρας."
                }
            },
            {
                "Pfeil-/Bolzenwerte und gespeicherte Passensummen stimmen nicht überein.",
                new string[]
                {
                    "Pfeil-/Bolzenwerte und gespeicherte Passensummen stimmen nicht überein.",
                    "Значения стрел или арбалетных стрел не совпадают с сохранёнными суммами серий.",
                    "The arrow or bolt scores do not match the stored end totals.",
                    "De scores van pijlen of kruisboogpijlen komen niet overeen met de opgeslagen serietotalen.",
                    "Les scores des flèches ou des traits ne correspondent pas aux totaux de volées enregistrés.",
                    "Las puntuaciones de flechas o virotes no coinciden con los totales de tandas guardados.",
                    "As pontuações de flechas ou virotes não correspondem aos totais de séries guardados.",
                    "Οι βαθμολογίες των βελών τόξου ή βαλλίστρας δεν συμφωνούν με τα αποθηκευμένα σύνολα σειρών."
                }
            },
            {
                "Priorität, Abstand oder Ergebnisnotiz überschreiten die Eingabegrenzen.",
                new string[]
                {
                    "Priorität, Abstand oder Ergebnisnotiz überschreiten die Eingabegrenzen.",
                    "Приоритет, расстояние или примечание к результату превышают ограничения ввода.",
                    "Priority, distance or the result note exceeds the input limits.",
                    "Prioriteit, afstand of resultaatnotitie overschrijdt de invoergrenzen.",
                    "La priorité, la distance ou la note du résultat dépasse les limites de saisie.",
                    "La prioridad, la distancia o la nota del resultado supera los límites de entrada.",
                    "A prioridade, a distância ou a nota do resultado excede os limites de introdução.",
                    "Η προτεραιότητα, η απόσταση ή η σημείωση αποτελέσματος υπερβαίνει τα όρια καταχώρισης."
                }
            },
            {
                "Separate Innen-Treffer/Mouchen sind für dieses Wertungsprofil nicht vorgesehen.",
                new string[]
                {
                    "Separate Innen-Treffer/Mouchen sind für dieses Wertungsprofil nicht vorgesehen.",
                    "Отдельный учёт внутренних или центральных попаданий не предусмотрен этим профилем подсчёта очков.",
                    "Separate inner-hit or centre-hit counts are not defined for this scoring profile.",
                    "Afzonderlijke binnentreffers of centrumtreffers zijn niet voorzien voor dit scoreprofiel.",
                    "Des compteurs séparés de touches intérieures ou de mouches ne sont pas prévus pour ce profil de calcul des scores.",
                    "Este perfil de puntuación no contempla contadores separados de impactos interiores o en el centro.",
                    "Este perfil de pontuação não prevê contagens separadas de acertos interiores ou no centro.",
                    "Δεν προβλέπονται χωριστοί μετρητές εσωτερικών ή κεντρικών χτυπημάτων για αυτό το προφίλ βαθμολόγησης."
                }
            },
            {
                "Wettkampf fehlt.",
                new string[]
                {
                    "Wettkampf fehlt.",
                    "Соревнование отсутствует.",
                    "Competition is missing.",
                    "Wedstrijd ontbreekt.",
                    "Compétition manquante.",
                    "Falta la competición.",
                    "Falta a competição.",
                    "Λείπει ο αγώνας."
                }
            },
            {
                "X ist in diesem Profil kein zulässiger Zehnerwert.",
                new string[]
                {
                    "X ist in diesem Profil kein zulässiger Zehnerwert.",
                    "В этом профиле X не является допустимым обозначением десятки.",
                    "X is not an allowed ten-point score in this profile.",
                    "X is in dit profiel geen toegestane tienpuntswaarde.",
                    "X n'est pas un score de dix points autorisé dans ce profil.",
                    "X no es un valor de diez puntos permitido en este perfil.",
                    "X não é um valor de dez pontos permitido neste perfil.",
                    "Το X δεν είναι επιτρεπόμενη βαθμολογία δέκα πόντων σε αυτό το προφίλ."
                }
            },
            {
                "X-Werte und separat erfasste Innen-Trefferzahl widersprechen sich.",
                new string[]
                {
                    "X-Werte und separat erfasste Innen-Trefferzahl widersprechen sich.",
                    "Значения X противоречат отдельно введённому количеству внутренних попаданий.",
                    "The X scores conflict with the separately entered inner-hit count.",
                    "De X-waarden zijn in tegenspraak met het afzonderlijk ingevoerde aantal binnentreffers.",
                    "Les valeurs X contredisent le nombre de touches intérieures saisi séparément.",
                    "Los valores X contradicen el número de impactos interiores introducido por separado.",
                    "Os valores X contradizem o número de acertos interiores introduzido separadamente.",
                    "Οι τιμές X διαφωνούν με το χωριστά καταχωρισμένο πλήθος εσωτερικών χτυπημάτων."
                }
            },
            {
                "Zulässig sind X, M oder eine ganze erlaubte Ringzahl ohne Zusatzzeichen.",
                new string[]
                {
                    "Zulässig sind X, M oder eine ganze erlaubte Ringzahl ohne Zusatzzeichen.",
                    "Допускаются X, M или разрешённое целое значение очков без дополнительных символов.",
                    "Use X, M or an allowed whole-number ring score without extra characters.",
                    "Toegestaan zijn X, M of een toegestane gehele ringwaarde zonder extra tekens.",
                    "Utilisez X, M ou un score entier autorisé, sans caractères supplémentaires.",
                    "Se permiten X, M o una puntuación entera válida sin caracteres adicionales.",
                    "São permitidos X, M ou uma pontuação inteira válida sem caracteres adicionais.",
                    "Επιτρέπονται X, M ή μια έγκυρη ακέραια βαθμολογία δακτυλίου χωρίς πρόσθετους χαρακτήρες."
                }
            }
        };
    }
}
