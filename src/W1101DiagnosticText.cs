/*
 * Translates German diagnostic and status messages into seven other languages by exact,
 * case-sensitive lookup in a static table whose keys are the German wording itself. TryTranslate
 * starts a recursive core that tries three stages in order: the whole text as a key, then a known
 * German lead-in phrase followed by free text, then a known first paragraph followed by a blank
 * line and more text. The text after a lead-in is offered to the core again and then to
 * W1101Text.TryTranslateGerman and W1101NetworkText.TryTranslate, while text after a paragraph
 * break goes only back into the core. The only state is three private static readonly fields,
 * built once when the type is initialized and afterwards only read by the methods here. A true
 * result means some part of the text was recognized, not that it changed: for German or an
 * unrecognized language code the German wording comes back.
 */
using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>Dynamische Diagnosetexte sprachgebunden übersetzen.</summary>
    internal static class W1101DiagnosticText
    {
        /// <summary>
        /// Position in this array is the language index used throughout the core. Index 0, "de", is
        /// the source language and has no column in the translation arrays, so every other language
        /// at index i reads column i - 1 of an entry. For example, "el" at index 7 reads values[6]
        /// and "en" at index 2 reads values[1]. Codes are matched only after trimming and
        /// lower-casing, and only as these exact two-letter strings.
        /// </summary>
        private static readonly string[] Languages = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        /// <summary>
        /// Maps each exact German message to its seven translations, in the order ru, en, nl, fr,
        /// es, pt, el, which is Languages without its first element. The ordinal comparer makes
        /// lookups case-sensitive and culture-free, so trailing spaces, punctuation and spelling
        /// must match character for character, including keys written with "ue" or "ae" instead of
        /// umlauts. The collection initializer calls Add for each pair, so a duplicate key throws
        /// ArgumentException during type initialization and makes the whole class unusable through
        /// a TypeInitializationException. Every array needs all seven elements, or later languages
        /// index past its end.
        /// </summary>
        private static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "SMX-Korrektur", new[] { "Исправление SMX", "SMX correction", "SMX-correctie", "Correction SMX", "Corrección SMX", "Correção SMX", "Διόρθωση SMX" } },
            { "SMX-Rückpaket", new[] { "Ответный пакет SMX", "SMX return package", "SMX-retourpakket", "Paquet SMX de retour", "Paquete SMX de retorno", "Pacote SMX de retorno", "Πακέτο επιστροφής SMX" } },
            { "Externe Leistungsstatistik", new[] { "Статистика внешних результатов", "External performance statistics", "Externe prestatiestatistiek", "Statistiques des résultats extérieurs", "Estadísticas de rendimiento externo", "Estatísticas de desempenho externo", "Στατιστικά εξωτερικών επιδόσεων" } },
            { "Persönliche Leistungsstatistik", new[] { "Личная статистика результатов", "Personal performance statistics", "Persoonlijke prestatiestatistiek", "Statistiques personnelles des résultats", "Estadísticas personales de rendimiento", "Estatísticas pessoais de desempenho", "Προσωπικά στατιστικά επιδόσεων" } },
            { "Meisterschaftsebene/Turnierart", new[] { "Уровень чемпионата / тип турнира", "Championship level / tournament type", "Kampioenschapsniveau / toernooitype", "Niveau du championnat / type de tournoi", "Nivel del campeonato / tipo de torneo", "Nível do campeonato / tipo de torneio", "Επίπεδο πρωταθλήματος / τύπος τουρνουά" } },
            { "BM / externe Veranstaltung: ", new[] { "BM / внешнее мероприятие: ", "BM / external event: ", "BM / extern evenement: ", "BM / événement extérieur : ", "BM / evento externo: ", "BM / evento externo: ", "BM / εξωτερική διοργάνωση: " } },
            { "Ursprung: ", new[] { "Источник: ", "Origin: ", "Oorsprong: ", "Origine : ", "Origen: ", "Origem: ", "Προέλευση: " } },
            { "Eingabeart: ", new[] { "Режим ввода: ", "Input mode: ", "Invoerwijze: ", "Mode de saisie : ", "Modo de entrada: ", "Modo de introdução: ", "Τρόπος εισαγωγής: " } },
            { "Revision: ungültige Revision.", new[] { "Revision: недействительная редакция.", "Revision: invalid revision.", "Revision: ongeldige revisie.", "Revision : révision invalide.", "Revision: revisión no válida.", "Revision: revisão inválida.", "Revision: μη έγκυρη αναθεώρηση." } },
            { "BaseRevision: ungültige Revision.", new[] { "BaseRevision: недействительная исходная редакция.", "BaseRevision: invalid revision.", "BaseRevision: ongeldige revisie.", "BaseRevision : révision invalide.", "BaseRevision: revisión no válida.", "BaseRevision: revisão inválida.", "BaseRevision: μη έγκυρη αναθεώρηση." } },
            { "Eine dauerhafte Kennung fehlt oder ist ungültig.", new[] { "Постоянный идентификатор отсутствует или недействителен.", "A permanent identifier is missing or invalid.", "Een vaste identificatie ontbreekt of is ongeldig.", "Un identifiant permanent est absent ou invalide.", "Falta un identificador permanente o no es válido.", "Falta um identificador permanente ou é inválido.", "Ένα μόνιμο αναγνωριστικό λείπει ή είναι μη έγκυρο." } },
            { "Ungültige Inhaltsprüfsumme.", new[] { "Недействительная контрольная сумма содержимого.", "Invalid content checksum.", "Ongeldige inhoudscontrolesom.", "Somme de contrôle du contenu invalide.", "Suma de comprobación del contenido no válida.", "Soma de verificação do conteúdo inválida.", "Μη έγκυρο άθροισμα ελέγχου περιεχομένου." } },
            { "Ungültiger Änderungszeitpunkt.", new[] { "Недействительное время изменения.", "Invalid modification timestamp.", "Ongeldig wijzigingstijdstip.", "Horodatage de modification invalide.", "Fecha y hora de modificación no válidas.", "Data e hora de alteração inválidas.", "Μη έγκυρη χρονική σήμανση τροποποίησης." } },
            { "Ungültiger Zahlenwert.", new[] { "Недействительное числовое значение.", "Invalid numeric value.", "Ongeldige numerieke waarde.", "Valeur numérique invalide.", "Valor numérico no válido.", "Valor numérico inválido.", "Μη έγκυρη αριθμητική τιμή." } },
            { "Unbekannter oder fehlender SMX-Ergebnisinhalt.", new[] { "Содержимое результата SMX неизвестно или отсутствует.", "Unknown or missing SMX result content.", "Onbekende of ontbrekende SMX-resultaatinhoud.", "Contenu du résultat SMX inconnu ou absent.", "Contenido del resultado SMX desconocido o ausente.", "Conteúdo do resultado SMX desconhecido ou ausente.", "Άγνωστο ή ελλείπον περιεχόμενο αποτελέσματος SMX." } },
            { "Ergebnisart fehlt.", new[] { "Отсутствует тип результата.", "The result type is missing.", "Het resultaattype ontbreekt.", "Le type de résultat est absent.", "Falta el tipo de resultado.", "Falta o tipo de resultado.", "Λείπει ο τύπος αποτελέσματος." } },
            { "Ungültiges Ergebnisdatum.", new[] { "Недействительная дата результата.", "Invalid result date.", "Ongeldige resultaatdatum.", "Date de résultat invalide.", "Fecha de resultado no válida.", "Data do resultado inválida.", "Μη έγκυρη ημερομηνία αποτελέσματος." } },
            { "Der unveränderliche Regelsnapshot fehlt oder gehört zu einer anderen Disziplin.", new[] { "Неизменяемый снимок правил отсутствует или относится к другой дисциплине.", "The immutable rule snapshot is missing or belongs to another discipline.", "De onveranderlijke regelmomentopname ontbreekt of hoort bij een andere discipline.", "L’instantané immuable des règles est absent ou appartient à une autre discipline.", "La instantánea inmutable de reglas falta o pertenece a otra disciplina.", "O registo imutável das regras está ausente ou pertence a outra disciplina.", "Το αμετάβλητο στιγμιότυπο κανόνων λείπει ή ανήκει σε άλλο αγώνισμα." } },
            { "Ungültige Eingabeart oder Schusswerte.", new[] { "Недействительный режим ввода или значения выстрелов.", "Invalid input mode or shot values.", "Ongeldige invoerwijze of schotwaarden.", "Mode de saisie ou valeurs de tirs invalides.", "Modo de entrada o valores de disparos no válidos.", "Modo de introdução ou valores dos tiros inválidos.", "Μη έγκυρος τρόπος εισαγωγής ή τιμές βολών." } },
            { "Ungültiger Schusswert.", new[] { "Недействительное значение выстрела.", "Invalid shot value.", "Ongeldige schotwaarde.", "Valeur de tir invalide.", "Valor de disparo no válido.", "Valor de tiro inválido.", "Μη έγκυρη τιμή βολής." } },
            { "Ungültiges Gesamtergebnis.", new[] { "Недействительный общий результат.", "Invalid total result.", "Ongeldig totaalresultaat.", "Résultat total invalide.", "Resultado total no válido.", "Resultado total inválido.", "Μη έγκυρο συνολικό αποτέλεσμα." } },
            { "Veranstaltung, Veranstalter, Ort und Turnierart sind Pflicht.", new[] { "Мероприятие, организатор, место и тип турнира обязательны.", "Event, organizer, location and tournament type are required.", "Evenement, organisator, locatie en toernooitype zijn verplicht.", "L’événement, l’organisateur, le lieu et le type de tournoi sont obligatoires.", "Evento, organizador, lugar y tipo de torneo son obligatorios.", "Evento, organizador, local e tipo de torneio são obrigatórios.", "Διοργάνωση, διοργανωτής, τόπος και τύπος τουρνουά είναι υποχρεωτικά." } },
            { "Die Platzierung übersteigt die Teilnehmerzahl.", new[] { "Занятое место превышает число участников.", "The placement exceeds the number of participants.", "De plaats is hoger dan het aantal deelnemers.", "Le classement dépasse le nombre de participants.", "El puesto supera el número de participantes.", "A classificação excede o número de participantes.", "Η κατάταξη υπερβαίνει τον αριθμό συμμετεχόντων." } },
            { "Ungültiger Ergebnisstatus.", new[] { "Недействительный статус результата.", "Invalid result status.", "Ongeldige resultaatstatus.", "Statut du résultat invalide.", "Estado del resultado no válido.", "Estado do resultado inválido.", "Μη έγκυρη κατάσταση αποτελέσματος." } },
            { "Platzierung/Teilnehmerzahl müssen positive ganze Zahlen sein.", new[] { "Место и число участников должны быть положительными целыми числами.", "Placement and participant count must be positive whole numbers.", "Plaats en deelnemersaantal moeten positieve gehele getallen zijn.", "Classement et nombre de participants doivent être des entiers positifs.", "El puesto y el número de participantes deben ser enteros positivos.", "A classificação e o número de participantes devem ser inteiros positivos.", "Η κατάταξη και ο αριθμός συμμετεχόντων πρέπει να είναι θετικοί ακέραιοι." } },
            { "Die SMX-Erweiterung wird nicht unterstützt.", new[] { "Расширение SMX не поддерживается.", "The SMX extension is not supported.", "De SMX-uitbreiding wordt niet ondersteund.", "L’extension SMX n’est pas prise en charge.", "La extensión SMX no es compatible.", "A extensão SMX não é suportada.", "Η επέκταση SMX δεν υποστηρίζεται." } },
            { "Falsche Übertragungsrichtung.", new[] { "Неверное направление передачи.", "Incorrect transfer direction.", "Onjuiste overdrachtsrichting.", "Sens de transfert incorrect.", "Dirección de transferencia incorrecta.", "Direção de transferência incorreta.", "Λανθασμένη κατεύθυνση μεταφοράς." } },
            { "Die SHA-256-Prüfsumme des erweiterten SMX-Pakets stimmt nicht.", new[] { "Контрольная сумма SHA-256 расширенного пакета SMX не совпадает.", "The extended SMX package’s SHA-256 checksum does not match.", "De SHA-256-controlesom van het uitgebreide SMX-pakket klopt niet.", "La somme SHA-256 du paquet SMX étendu ne correspond pas.", "No coincide la suma SHA-256 del paquete SMX ampliado.", "A soma SHA-256 do pacote SMX alargado não coincide.", "Το άθροισμα SHA-256 του εκτεταμένου πακέτου SMX δεν συμφωνεί." } },
            { "Ungültiger Datensatz.", new[] { "Недействительная запись.", "Invalid record.", "Ongeldig record.", "Enregistrement invalide.", "Registro no válido.", "Registo inválido.", "Μη έγκυρη εγγραφή." } },
            { "Doppelte Datensatzkennung im Paket.", new[] { "Повторяющийся идентификатор записи в пакете.", "Duplicate record ID in the package.", "Dubbele record-ID in het pakket.", "Identifiant d’enregistrement en double dans le paquet.", "Identificador de registro duplicado en el paquete.", "Identificador de registo duplicado no pacote.", "Διπλό αναγνωριστικό εγγραφής στο πακέτο." } },
            { "Das Paket enthält Ergebnisse eines anderen Schützen oder einen unbekannten Ursprung.", new[] { "Пакет содержит результаты другого стрелка или неизвестный источник.", "The package contains another shooter’s results or an unknown origin.", "Het pakket bevat resultaten van een andere schutter of een onbekende oorsprong.", "Le paquet contient les résultats d’un autre tireur ou une origine inconnue.", "El paquete contiene resultados de otro tirador o un origen desconocido.", "O pacote contém resultados de outro atirador ou uma origem desconhecida.", "Το πακέτο περιέχει αποτελέσματα άλλου σκοπευτή ή άγνωστη προέλευση." } },
            { "Doppelter Ursprungsdatensatz im Paket.", new[] { "Повторяющаяся исходная запись в пакете.", "Duplicate origin record in the package.", "Dubbel bronrecord in het pakket.", "Enregistrement d’origine en double dans le paquet.", "Registro de origen duplicado en el paquete.", "Registo de origem duplicado no pacote.", "Διπλή αρχική εγγραφή στο πακέτο." } },
            { "Datensatz- und Ursprungskennung widersprechen sich.", new[] { "Идентификаторы записи и источника противоречат друг другу.", "The record ID and origin ID conflict.", "De record-ID en bron-ID spreken elkaar tegen.", "L’identifiant d’enregistrement et celui d’origine se contredisent.", "El identificador de registro y el de origen se contradicen.", "O identificador de registo e o de origem são contraditórios.", "Το αναγνωριστικό εγγραφής συγκρούεται με το αναγνωριστικό προέλευσης." } },
            { "Ein vorhandener Datensatz gehört zu einem anderen Ursprung.", new[] { "Существующая запись относится к другому источнику.", "An existing record belongs to another origin.", "Een bestaand record hoort bij een andere oorsprong.", "Un enregistrement existant appartient à une autre origine.", "Un registro existente pertenece a otro origen.", "Um registo existente pertence a outra origem.", "Μια υπάρχουσα εγγραφή ανήκει σε άλλη προέλευση." } },
            { "Die Inhaltsprüfsumme eines Ergebnisses stimmt nicht.", new[] { "Контрольная сумма содержимого результата не совпадает.", "A result’s content checksum does not match.", "De inhoudscontrolesom van een resultaat klopt niet.", "La somme de contrôle du contenu d’un résultat ne correspond pas.", "No coincide la suma de comprobación del contenido de un resultado.", "A soma de verificação do conteúdo de um resultado não coincide.", "Το άθροισμα ελέγχου περιεχομένου ενός αποτελέσματος δεν συμφωνεί." } },
            { "Ungültiger Ausgangsstand.", new[] { "Недействительная исходная версия.", "Invalid base version.", "Ongeldige basisversie.", "Version initiale invalide.", "Versión de origen no válida.", "Versão de base inválida.", "Μη έγκυρη αρχική έκδοση." } },
            { "Inhalt wurde ohne neue Revision geändert.", new[] { "Содержимое изменено без новой редакции.", "Content was changed without a new revision.", "De inhoud is zonder nieuwe revisie gewijzigd.", "Le contenu a été modifié sans nouvelle révision.", "Se cambió el contenido sin crear una nueva revisión.", "O conteúdo foi alterado sem nova revisão.", "Το περιεχόμενο άλλαξε χωρίς νέα αναθεώρηση." } },
            { "Rücknahmestatus und Inhalt widersprechen sich.", new[] { "Статус отзыва и содержимое противоречат друг другу.", "The withdrawal status and content conflict.", "De intrekkingsstatus en inhoud spreken elkaar tegen.", "Le statut de retrait et le contenu se contredisent.", "El estado de retirada y el contenido se contradicen.", "O estado de retirada e o conteúdo são contraditórios.", "Η κατάσταση απόσυρσης συγκρούεται με το περιεχόμενο." } },
            { "Eine Datensatzkennung wurde bereits für einen anderen Schützen verwendet.", new[] { "Идентификатор записи уже использован для другого стрелка.", "A record ID has already been used for another shooter.", "Een record-ID is al voor een andere schutter gebruikt.", "Un identifiant d’enregistrement a déjà été utilisé pour un autre tireur.", "Un identificador de registro ya se ha usado para otro tirador.", "Um identificador de registo já foi usado para outro atirador.", "Ένα αναγνωριστικό εγγραφής έχει ήδη χρησιμοποιηθεί για άλλον σκοπευτή." } },
            { "Eine Datensatzkennung gehört bereits zu einem anderen Schützen. Der Import wurde abgebrochen.", new[] { "Идентификатор записи уже принадлежит другому стрелку. Импорт отменён.", "A record ID already belongs to another shooter. The import was canceled.", "Een record-ID hoort al bij een andere schutter. De import is afgebroken.", "Un identifiant d’enregistrement appartient déjà à un autre tireur. L’import a été annulé.", "Un identificador de registro ya pertenece a otro tirador. Se canceló la importación.", "Um identificador de registo já pertence a outro atirador. A importação foi cancelada.", "Ένα αναγνωριστικό εγγραφής ανήκει ήδη σε άλλον σκοπευτή. Η εισαγωγή ακυρώθηκε." } },
            { "Bitte ausdrücklich Datensätze auswählen.", new[] { "Явно выберите записи.", "Please explicitly select records.", "Selecteer uitdrukkelijk records.", "Sélectionnez explicitement les enregistrements.", "Seleccione expresamente los registros.", "Selecione explicitamente os registos.", "Επιλέξτε ρητά τις εγγραφές." } },
            { "Das Rückpaket darf ausschließlich zugeordnete erweiterte Datensätze eines einzigen Schützen enthalten.", new[] { "Ответный пакет может содержать только сопоставленные расширенные записи одного стрелка.", "The return package may contain only mapped extended records for a single shooter.", "Het retourpakket mag uitsluitend gekoppelde uitgebreide records van één schutter bevatten.", "Le paquet de retour ne peut contenir que des enregistrements étendus associés à un seul tireur.", "El paquete de retorno solo puede contener registros ampliados asociados de un único tirador.", "O pacote de retorno só pode conter registos alargados associados de um único atirador.", "Το πακέτο επιστροφής επιτρέπεται να περιέχει μόνο αντιστοιχισμένες εκτεταμένες εγγραφές ενός σκοπευτή." } },
            { "Doppelte Ergebnis- oder Ursprungskennung.", new[] { "Повторяющийся идентификатор результата или источника.", "Duplicate result ID or origin ID.", "Dubbele resultaat-ID of bron-ID.", "Identifiant de résultat ou d’origine en double.", "Identificador de resultado o de origen duplicado.", "Identificador de resultado ou de origem duplicado.", "Διπλό αναγνωριστικό αποτελέσματος ή προέλευσης." } },
            { "Inhalt, Revision oder bestätigte Disziplinzuordnung stimmen nicht.", new[] { "Содержимое, редакция или подтверждённое сопоставление дисциплины не совпадают.", "Content, revision or confirmed discipline mapping does not match.", "Inhoud, revisie of bevestigde disciplinekoppeling klopt niet.", "Le contenu, la révision ou l’association confirmée de discipline ne correspond pas.", "No coinciden el contenido, la revisión o la asociación confirmada de disciplina.", "O conteúdo, a revisão ou a associação confirmada da disciplina não coincide.", "Το περιεχόμενο, η αναθεώρηση ή η επιβεβαιωμένη αντιστοίχιση αγωνίσματος δεν συμφωνούν." } },
            { "Noch nicht personalisiert", new[] { "Ещё не персонализировано", "Not yet personalized", "Nog niet gepersonaliseerd", "Pas encore personnalisé", "Aún sin personalizar", "Ainda não personalizado", "Δεν έχει εξατομικευτεί ακόμη" } },
            { "Lizenzumzug – Vollversion deaktiviert", new[] { "Перенос лицензии — полная версия деактивирована", "License transfer – full version deactivated", "Licentieoverdracht – volledige versie gedeactiveerd", "Transfert de licence – version complète désactivée", "Traslado de licencia: versión completa desactivada", "Transferência de licença – versão completa desativada", "Μεταφορά άδειας – πλήρης έκδοση απενεργοποιημένη" } },
            { "BW ist bereits geöffnet oder wird aktualisiert. Bitte BW schließen beziehungsweise die Installation abwarten.", new[] { "BW уже открыт или обновляется. Закройте BW или дождитесь завершения установки.", "BW is already open or being updated. Close BW or wait for the installation to finish.", "BW is al geopend of wordt bijgewerkt. Sluit BW of wacht tot de installatie klaar is.", "BW est déjà ouvert ou en cours de mise à jour. Fermez BW ou attendez la fin de l’installation.", "BW ya está abierto o se está actualizando. Cierre BW o espere a que termine la instalación.", "O BW já está aberto ou está a ser atualizado. Feche o BW ou aguarde o fim da instalação.", "Το BW είναι ήδη ανοικτό ή ενημερώνεται. Κλείστε το BW ή περιμένετε να ολοκληρωθεί η εγκατάσταση." } },
            { "Menü und Online-Updates", new[] { "Меню и онлайн-обновления", "Menu and online updates", "Menu en online-updates", "Menu et mises à jour en ligne", "Menú y actualizaciones en línea", "Menu e atualizações online", "Μενού και διαδικτυακές ενημερώσεις" } },
            { "Der BW-Datenpfad ist ungültig.", new[] { "Путь к данным BW недействителен.", "The BW data path is invalid.", "Het BW-gegevenspad is ongeldig.", "Le chemin des données BW est invalide.", "La ruta de datos BW no es válida.", "O caminho dos dados BW é inválido.", "Η διαδρομή δεδομένων BW είναι μη έγκυρη." } },
            { "Der BW-Kompatibilitätsnachweis ist ungültig.", new[] { "Сведения о совместимости BW недействительны.", "The BW compatibility record is invalid.", "Het BW-compatibiliteitsbewijs is ongeldig.", "Le justificatif de compatibilité BW est invalide.", "El registro de compatibilidad BW no es válido.", "O registo de compatibilidade BW é inválido.", "Η εγγραφή συμβατότητας BW είναι μη έγκυρη." } },
            { "Der BW-Kompatibilitätsnachweis ist unvollständig.", new[] { "Сведения о совместимости BW неполны.", "The BW compatibility record is incomplete.", "Het BW-compatibiliteitsbewijs is onvolledig.", "Le justificatif de compatibilité BW est incomplet.", "El registro de compatibilidad BW está incompleto.", "O registo de compatibilidade BW está incompleto.", "Η εγγραφή συμβατότητας BW είναι ελλιπής." } },
            { "Die BW-Rollendatei ist ungültig.", new[] { "Файл роли BW недействителен.", "The BW role file is invalid.", "Het BW-rolbestand is ongeldig.", "Le fichier de rôle BW est invalide.", "El archivo de rol BW no es válido.", "O ficheiro de função BW é inválido.", "Το αρχείο ρόλου BW είναι μη έγκυρο." } },
            { "Die gespeicherte BW-Arbeitsplatzzuordnung ist ungültig.", new[] { "Сохранённое назначение рабочего места BW недействительно.", "The saved BW workstation assignment is invalid.", "De opgeslagen BW-werkplektoewijzing is ongeldig.", "L’affectation enregistrée du poste BW est invalide.", "La asignación guardada del puesto BW no es válida.", "A atribuição guardada do posto BW é inválida.", "Η αποθηκευμένη αντιστοίχιση σταθμού BW είναι μη έγκυρη." } },
            { "Die Arbeitsplatzrolle ist ungültig.", new[] { "Роль рабочего места недействительна.", "The workstation role is invalid.", "De werkplekrol is ongeldig.", "Le rôle du poste est invalide.", "El rol del puesto no es válido.", "A função do posto é inválida.", "Ο ρόλος του σταθμού είναι μη έγκυρος." } },
            { "Widersprüchliche BW1-/BW2-Einstellungen. Bitte die Arbeitsplatzzuordnung prüfen.", new[] { "Противоречивые настройки BW1/BW2. Проверьте назначение рабочего места.", "Conflicting BW1/BW2 settings. Check the workstation assignment.", "Tegenstrijdige BW1-/BW2-instellingen. Controleer de werkplektoewijzing.", "Paramètres BW1/BW2 contradictoires. Vérifiez l’affectation du poste.", "Ajustes BW1/BW2 contradictorios. Compruebe la asignación del puesto.", "Definições BW1/BW2 contraditórias. Verifique a atribuição do posto.", "Αντικρουόμενες ρυθμίσεις BW1/BW2. Ελέγξτε την αντιστοίχιση σταθμού." } },
            { "Die BW-Geräteidentität wird gerade angelegt.", new[] { "Сейчас создаётся идентификатор устройства BW.", "The BW device identity is being created.", "De BW-apparaatidentiteit wordt aangemaakt.", "L’identité de l’appareil BW est en cours de création.", "Se está creando la identidad del dispositivo BW.", "A identidade do dispositivo BW está a ser criada.", "Δημιουργείται η ταυτότητα συσκευής BW." } },
            { "Die neue BW-Gerätekennung konnte nicht sicher zurückgelesen werden.", new[] { "Не удалось надёжно проверить запись нового идентификатора устройства BW.", "The new BW device ID could not be reliably read back.", "De nieuwe BW-apparaat-ID kon niet betrouwbaar worden teruggelezen.", "Le nouvel identifiant d’appareil BW n’a pas pu être relu de manière fiable.", "No se pudo verificar mediante lectura el nuevo identificador del dispositivo BW.", "Não foi possível confirmar por leitura o novo identificador do dispositivo BW.", "Δεν ήταν δυνατή η αξιόπιστη επανανάγνωση του νέου αναγνωριστικού συσκευής BW." } },
            { "Die BW-Installations-ID ist ungültig.", new[] { "Идентификатор установки BW недействителен.", "The BW installation ID is invalid.", "De BW-installatie-ID is ongeldig.", "L’identifiant d’installation BW est invalide.", "El identificador de instalación BW no es válido.", "O identificador de instalação BW é inválido.", "Το αναγνωριστικό εγκατάστασης BW είναι μη έγκυρο." } },
            { "Die Geräteidentität wurde bereits für eine andere BW-Installation geöffnet.", new[] { "Идентификатор устройства уже открыт для другой установки BW.", "The device identity has already been opened for another BW installation.", "De apparaatidentiteit is al voor een andere BW-installatie geopend.", "L’identité de l’appareil a déjà été ouverte pour une autre installation BW.", "La identidad del dispositivo ya se ha abierto para otra instalación BW.", "A identidade do dispositivo já foi aberta para outra instalação BW.", "Η ταυτότητα συσκευής έχει ήδη ανοιχτεί για άλλη εγκατάσταση BW." } },
            { "Geräteschlüssel und bestehende BW-Installations-ID widersprechen sich. Die Identität wurde nicht ersetzt.", new[] { "Ключ устройства не соответствует существующему идентификатору установки BW. Идентификатор не заменён.", "The device key conflicts with the existing BW installation ID. The identity was not replaced.", "De apparaatsleutel komt niet overeen met de bestaande BW-installatie-ID. De identiteit is niet vervangen.", "La clé de l’appareil contredit l’identifiant d’installation BW existant. L’identité n’a pas été remplacée.", "La clave del dispositivo contradice el identificador de instalación BW existente. No se ha sustituido la identidad.", "A chave do dispositivo contradiz o identificador de instalação BW existente. A identidade não foi substituída.", "Το κλειδί συσκευής συγκρούεται με το υπάρχον αναγνωριστικό εγκατάστασης BW. Η ταυτότητα δεν αντικαταστάθηκε." } },
            { "Die vorhandene BW1-INSTALLATIONS-ID.txt ist beschädigt; es wurde keine neue ID erzeugt.", new[] { "Существующий файл BW1-INSTALLATIONS-ID.txt повреждён; новый идентификатор не создан.", "The existing BW1-INSTALLATIONS-ID.txt is damaged; no new ID was created.", "Het bestaande bestand BW1-INSTALLATIONS-ID.txt is beschadigd; er is geen nieuwe ID gemaakt.", "Le fichier BW1-INSTALLATIONS-ID.txt existant est endommagé ; aucun nouvel identifiant n’a été créé.", "El archivo BW1-INSTALLATIONS-ID.txt existente está dañado; no se ha creado un identificador nuevo.", "O ficheiro BW1-INSTALLATIONS-ID.txt existente está danificado; não foi criado um novo identificador.", "Το υπάρχον BW1-INSTALLATIONS-ID.txt είναι κατεστραμμένο· δεν δημιουργήθηκε νέο αναγνωριστικό." } },
            { "Vor der Deaktivierung unbedingt deine Daten sichern! ", new[] { "Перед деактивацией обязательно сохраните резервную копию данных! ", "Make sure to back up your data before deactivation! ", "Maak vóór de deactivering beslist een back-up van uw gegevens! ", "Sauvegardez impérativement vos données avant la désactivation ! ", "¡Haga una copia de sus datos antes de desactivar! ", "Faça uma cópia dos dados antes da desativação! ", "Δημιουργήστε οπωσδήποτε αντίγραφο δεδομένων πριν την απενεργοποίηση! " } },
            { "Der ursprüngliche Demostart ist nicht sicher bekannt. Es wird keine neue Demofrist erzeugt.", new[] { "Исходная дата начала демоверсии достоверно неизвестна. Новый пробный срок не создаётся.", "The original demo start is not reliably known. No new trial period will be created.", "De oorspronkelijke demostart is niet betrouwbaar bekend. Er wordt geen nieuwe proefperiode gemaakt.", "La date initiale de la démo n’est pas connue avec certitude. Aucune nouvelle période d’essai ne sera créée.", "No se conoce con certeza el inicio original de la demo. No se creará un período nuevo.", "O início original da demonstração não é conhecido com segurança. Não será criado um novo período de teste.", "Η αρχική έναρξη της δοκιμής δεν είναι αξιόπιστα γνωστή. Δεν δημιουργείται νέα δοκιμαστική περίοδος." } },
            { "Die BW-Geräteidentität ist noch nicht geöffnet.", new[] { "Идентификатор устройства BW ещё не открыт.", "The BW device identity has not been opened yet.", "De BW-apparaatidentiteit is nog niet geopend.", "L’identité de l’appareil BW n’est pas encore ouverte.", "La identidad del dispositivo BW aún no se ha abierto.", "A identidade do dispositivo BW ainda não foi aberta.", "Η ταυτότητα συσκευής BW δεν έχει ανοίξει ακόμη." } },
            { "Ein anderer BW-Lizenzumzug läuft bereits.", new[] { "Уже выполняется другой перенос лицензии BW.", "Another BW license transfer is already running.", "Er is al een andere BW-licentieoverdracht bezig.", "Un autre transfert de licence BW est déjà en cours.", "Ya hay otro traslado de licencia BW en curso.", "Já está em curso outra transferência de licença BW.", "Εκτελείται ήδη άλλη μεταφορά άδειας BW." } },
            { "Diese ältere Installations-ID ist noch nicht an einen Geräteschlüssel gebunden. Bitte den Lizenzumzug mit dem Entwickler klären; die bisherige Vollversion bleibt aktiv.", new[] { "Этот старый идентификатор установки ещё не привязан к ключу устройства. Согласуйте перенос лицензии с разработчиком; существующая полная версия остаётся активной.", "This older installation ID is not yet bound to a device key. Arrange the license transfer with the developer; the existing full version remains active.", "Deze oudere installatie-ID is nog niet aan een apparaatsleutel gebonden. Bespreek de licentieoverdracht met de ontwikkelaar; de bestaande volledige versie blijft actief.", "Cet ancien identifiant d’installation n’est pas encore lié à une clé d’appareil. Organisez le transfert avec le développeur ; la version complète actuelle reste active.", "Este identificador de instalación antiguo aún no está vinculado a una clave de dispositivo. Consulte el traslado con el desarrollador; la versión completa existente sigue activa.", "Este identificador antigo ainda não está associado a uma chave de dispositivo. Combine a transferência com o programador; a versão completa existente continua ativa.", "Το παλαιότερο αναγνωριστικό εγκατάστασης δεν συνδέεται ακόμη με κλειδί συσκευής. Συνεννοηθείτε με τον δημιουργό για τη μεταφορά· η υπάρχουσα πλήρης έκδοση παραμένει ενεργή." } },
            { "Der automatische Lizenzumzug benötigt die gültige BW-LIZENZ-3 dieser BW1-Installation.", new[] { "Для автоматического переноса нужна действительная BW-LIZENZ-3 этой установки BW1.", "Automatic license transfer requires the valid BW-LIZENZ-3 of this BW1 installation.", "Automatische licentieoverdracht vereist de geldige BW-LIZENZ-3 van deze BW1-installatie.", "Le transfert automatique exige la BW-LIZENZ-3 valide de cette installation BW1.", "El traslado automático requiere la BW-LIZENZ-3 válida de esta instalación BW1.", "A transferência automática exige a BW-LIZENZ-3 válida desta instalação BW1.", "Η αυτόματη μεταφορά απαιτεί την έγκυρη BW-LIZENZ-3 αυτής της εγκατάστασης BW1." } },
            { "Der Umzugsnachweis passt nicht zur geprüften BW-Lizenz.", new[] { "Подтверждение переноса не соответствует проверенной лицензии BW.", "The transfer proof does not match the verified BW license.", "Het overdrachtsbewijs komt niet overeen met de geverifieerde BW-licentie.", "Le justificatif de transfert ne correspond pas à la licence BW vérifiée.", "El justificante de traslado no coincide con la licencia BW verificada.", "O comprovativo de transferência não corresponde à licença BW verificada.", "Το αποδεικτικό μεταφοράς δεν αντιστοιχεί στην επαληθευμένη άδεια BW." } },
            { "Unzulässige Journalgröße.", new[] { "Недопустимый размер журнала.", "Invalid journal size.", "Ongeldige journaalgrootte.", "Taille de journal non autorisée.", "Tamaño de registro no permitido.", "Tamanho de registo não permitido.", "Μη επιτρεπτό μέγεθος ημερολογίου." } },
            { "Der gespeicherte Deaktivierungsnachweis ist beschädigt oder widersprüchlich.", new[] { "Сохранённое подтверждение деактивации повреждено или противоречиво.", "The saved deactivation proof is damaged or inconsistent.", "Het opgeslagen deactiveringsbewijs is beschadigd of tegenstrijdig.", "Le justificatif de désactivation enregistré est endommagé ou incohérent.", "El justificante de desactivación guardado está dañado o es contradictorio.", "O comprovativo de desativação guardado está danificado ou é contraditório.", "Το αποθηκευμένο αποδεικτικό απενεργοποίησης είναι κατεστραμμένο ή ασυνεπές." } },
            { "Das lokale Lizenzumzugsjournal muss geklärt werden. Die Vollversion bleibt gesperrt. ", new[] { "Требуется проверка локального журнала переноса лицензии. Полная версия остаётся заблокированной. ", "The local license transfer journal needs investigation. The full version remains blocked. ", "Het lokale licentieoverdrachtsjournaal moet worden onderzocht. De volledige versie blijft geblokkeerd. ", "Le journal local de transfert de licence doit être vérifié. La version complète reste bloquée. ", "Debe revisarse el registro local del traslado de licencia. La versión completa sigue bloqueada. ", "É necessário verificar o registo local de transferência de licença. A versão completa continua bloqueada. ", "Το τοπικό ημερολόγιο μεταφοράς άδειας χρειάζεται έλεγχο. Η πλήρης έκδοση παραμένει αποκλεισμένη. " } },
            { "Ungültiger BW-Geräteschlüssel.", new[] { "Недействительный ключ устройства BW.", "Invalid BW device key.", "Ongeldige BW-apparaatsleutel.", "Clé d’appareil BW invalide.", "Clave de dispositivo BW no válida.", "Chave de dispositivo BW inválida.", "Μη έγκυρο κλειδί συσκευής BW." } },
            { "Unzulässiger BW-Geräteschlüssel.", new[] { "Недопустимый ключ устройства BW.", "Disallowed BW device key.", "Niet-toegestane BW-apparaatsleutel.", "Clé d’appareil BW non autorisée.", "Clave de dispositivo BW no permitida.", "Chave de dispositivo BW não permitida.", "Μη επιτρεπτό κλειδί συσκευής BW." } },
            { "BW-Datenordner fehlt.", new[] { "Отсутствует папка данных BW.", "The BW data folder is missing.", "De BW-gegevensmap ontbreekt.", "Le dossier des données BW est absent.", "Falta la carpeta de datos BW.", "Falta a pasta de dados BW.", "Λείπει ο φάκελος δεδομένων BW." } },
            { "Der RSA-2048-Modulus ist nicht kanonisch.", new[] { "Модуль RSA-2048 имеет неканонический формат.", "The RSA-2048 modulus is not canonical.", "De RSA-2048-modulus is niet canoniek.", "Le module RSA-2048 n’est pas canonique.", "El módulo RSA-2048 no es canónico.", "O módulo RSA-2048 não é canónico.", "Το μέτρο RSA-2048 δεν έχει κανονική μορφή." } },
            { "Diese lokale Installation ist deaktiviert.", new[] { "Эта локальная установка деактивирована.", "This local installation is deactivated.", "Deze lokale installatie is gedeactiveerd.", "Cette installation locale est désactivée.", "Esta instalación local está desactivada.", "Esta instalação local está desativada.", "Αυτή η τοπική εγκατάσταση είναι απενεργοποιημένη." } },
            { "Eine geerbte BW1-Freischaltung ist nur fuer BW2 zulaessig.", new[] { "Унаследованная активация BW1 допустима только для BW2.", "An inherited BW1 activation is only permitted for BW2.", "Een overgenomen BW1-activering is alleen toegestaan voor BW2.", "Une activation BW1 héritée n’est autorisée que pour BW2.", "Una activación heredada de BW1 solo está permitida para BW2.", "Uma ativação BW1 herdada só é permitida para BW2.", "Η κληρονομημένη ενεργοποίηση BW1 επιτρέπεται μόνο για BW2." } },
            { "Die BW-Freischaltung gehoert nicht zu der verbundenen BW1-Installation.", new[] { "Активация BW не относится к подключённой установке BW1.", "The BW activation does not belong to the connected BW1 installation.", "De BW-activering hoort niet bij de verbonden BW1-installatie.", "L’activation BW n’appartient pas à l’installation BW1 connectée.", "La activación BW no pertenece a la instalación BW1 conectada.", "A ativação BW não pertence à instalação BW1 ligada.", "Η ενεργοποίηση BW δεν ανήκει στη συνδεδεμένη εγκατάσταση BW1." } },
            { "Diese Installation wurde für einen Lizenzumzug deaktiviert. Bitte die neue Demo-Installation verwenden.", new[] { "Эта установка деактивирована для переноса лицензии. Используйте новую установку демоверсии.", "This installation was deactivated for a license transfer. Use the new demo installation.", "Deze installatie is voor een licentieoverdracht gedeactiveerd. Gebruik de nieuwe demo-installatie.", "Cette installation a été désactivée pour un transfert de licence. Utilisez la nouvelle installation de démonstration.", "Esta instalación se ha desactivado para trasladar la licencia. Use la nueva instalación de la demo.", "Esta instalação foi desativada para transferir a licença. Utilize a nova instalação de demonstração.", "Αυτή η εγκατάσταση απενεργοποιήθηκε για μεταφορά άδειας. Χρησιμοποιήστε τη νέα δοκιμαστική εγκατάσταση." } },
            { "Diese Installation wurde für einen Lizenzumzug deaktiviert.", new[] { "Эта установка деактивирована для переноса лицензии.", "This installation was deactivated for a license transfer.", "Deze installatie is voor een licentieoverdracht gedeactiveerd.", "Cette installation a été désactivée pour un transfert de licence.", "Esta instalación se ha desactivado para trasladar la licencia.", "Esta instalação foi desativada para transferir a licença.", "Αυτή η εγκατάσταση απενεργοποιήθηκε για μεταφορά άδειας." } },
            { "Die BW-Freischaltdatei wird ausschliesslich in BW1 eingelesen. BW2 erhaelt die Freischaltung automatisch von BW1.", new[] { "Файл активации BW загружается только в BW1. BW2 автоматически получает активацию от BW1.", "The BW activation file is imported only on BW1. BW2 receives activation automatically from BW1.", "Het BW-activeringsbestand wordt alleen op BW1 ingelezen. BW2 ontvangt de activering automatisch van BW1.", "Le fichier d’activation BW est importé uniquement sur BW1. BW2 reçoit automatiquement l’activation de BW1.", "El archivo de activación BW se importa solo en BW1. BW2 recibe la activación automáticamente de BW1.", "O ficheiro de ativação BW é importado apenas no BW1. O BW2 recebe a ativação automaticamente do BW1.", "Το αρχείο ενεργοποίησης BW εισάγεται μόνο στο BW1. Το BW2 λαμβάνει αυτόματα την ενεργοποίηση από το BW1." } },
            { "BW-LIZENZ-2/-4-Dateien werden nicht unterstützt. Neue BW-Freischaltungen bitte im LZM erstellen.", new[] { "Файлы BW-LIZENZ-2/-4 не поддерживаются. Создавайте новые активации BW в LZM.", "BW-LIZENZ-2/-4 files are not supported. Create new BW activations in LZM.", "BW-LIZENZ-2/-4-bestanden worden niet ondersteund. Maak nieuwe BW-activeringen in LZM.", "Les fichiers BW-LIZENZ-2/-4 ne sont pas pris en charge. Créez les nouvelles activations BW dans LZM.", "No se admiten archivos BW-LIZENZ-2/-4. Cree nuevas activaciones BW en LZM.", "Os ficheiros BW-LIZENZ-2/-4 não são suportados. Crie novas ativações BW no LZM.", "Τα αρχεία BW-LIZENZ-2/-4 δεν υποστηρίζονται. Δημιουργήστε νέες ενεργοποιήσεις BW στο LZM." } },
            { "Die BW1-Installations-ID konnte nicht geladen werden: ", new[] { "Не удалось загрузить идентификатор установки BW1: ", "The BW1 installation ID could not be loaded: ", "De BW1-installatie-ID kon niet worden geladen: ", "L’identifiant d’installation BW1 n’a pas pu être chargé : ", "No se pudo cargar el identificador de instalación BW1: ", "Não foi possível carregar o identificador de instalação BW1: ", "Δεν ήταν δυνατή η φόρτωση του αναγνωριστικού εγκατάστασης BW1: " } },
            { "Diese BW-Freischaltdatei gehoert zu einer anderen BW1-Installation.", new[] { "Этот файл активации BW относится к другой установке BW1.", "This BW activation file belongs to another BW1 installation.", "Dit BW-activeringsbestand hoort bij een andere BW1-installatie.", "Ce fichier d’activation BW appartient à une autre installation BW1.", "Este archivo de activación BW pertenece a otra instalación BW1.", "Este ficheiro de ativação BW pertence a outra instalação BW1.", "Αυτό το αρχείο ενεργοποίησης BW ανήκει σε άλλη εγκατάσταση BW1." } },
            { "Diese BW-Ausgabe nimmt keine BW-LIZENZ-3-Personalisierung an.", new[] { "Эта редакция BW не принимает персонализацию BW-LIZENZ-3.", "This BW edition does not accept BW-LIZENZ-3 personalization.", "Deze BW-editie accepteert geen BW-LIZENZ-3-personalisatie.", "Cette édition BW n’accepte pas la personnalisation BW-LIZENZ-3.", "Esta edición BW no acepta personalización BW-LIZENZ-3.", "Esta edição BW não aceita personalização BW-LIZENZ-3.", "Αυτή η έκδοση BW δεν δέχεται εξατομίκευση BW-LIZENZ-3." } },
            { "Die BW1-Installations-ID muss aus genau 32 kleinen Hexadezimalzeichen bestehen.", new[] { "Идентификатор установки BW1 должен содержать ровно 32 шестнадцатеричных символа в нижнем регистре.", "The BW1 installation ID must contain exactly 32 lowercase hexadecimal characters.", "De BW1-installatie-ID moet uit precies 32 hexadecimale tekens met kleine letters bestaan.", "L’identifiant d’installation BW1 doit contenir exactement 32 caractères hexadécimaux minuscules.", "El identificador de instalación BW1 debe contener exactamente 32 caracteres hexadecimales en minúsculas.", "O identificador de instalação BW1 deve conter exatamente 32 carateres hexadecimais em minúsculas.", "Το αναγνωριστικό εγκατάστασης BW1 πρέπει να περιέχει ακριβώς 32 πεζούς δεκαεξαδικούς χαρακτήρες." } },
            { "Die WLIZ muss die Vollversion eindeutig freischalten.", new[] { "WLIZ должна однозначно активировать полную версию.", "The WLIZ must explicitly activate the full version.", "De WLIZ moet de volledige versie ondubbelzinnig activeren.", "La WLIZ doit activer explicitement la version complète.", "La WLIZ debe activar expresamente la versión completa.", "A WLIZ deve ativar explicitamente a versão completa.", "Η WLIZ πρέπει να ενεργοποιεί ρητά την πλήρη έκδοση." } },
            { "Die Ausgabeart ist nicht kanonisch UTF-8/Base64-codiert.", new[] { "Тип редакции не имеет канонической кодировки UTF-8/Base64.", "The edition type is not canonically encoded as UTF-8/Base64.", "Het editietype is niet canoniek als UTF-8/Base64 gecodeerd.", "Le type d’édition n’est pas encodé canoniquement en UTF-8/Base64.", "El tipo de edición no está codificado canónicamente en UTF-8/Base64.", "O tipo de edição não está codificado canonicamente em UTF-8/Base64.", "Ο τύπος έκδοσης δεν είναι κανονικά κωδικοποιημένος σε UTF-8/Base64." } },
            { "Die Arbeitsplatzstufe muss kanonisch zwischen 0 und 10 liegen.", new[] { "Количество дополнительных рабочих мест должно иметь каноническое значение от 0 до 10.", "The workstation tier must be a canonical value between 0 and 10.", "Het werkplekniveau moet een canonieke waarde tussen 0 en 10 zijn.", "Le niveau de postes doit être une valeur canonique entre 0 et 10.", "El nivel de puestos debe ser un valor canónico entre 0 y 10.", "O nível de postos deve ser um valor canónico entre 0 e 10.", "Η βαθμίδα σταθμών πρέπει να είναι κανονική τιμή από 0 έως 10." } },
            { "Mehrere verschiedene alte BW-Personalisierungen müssen vor dem Update geklärt werden.", new[] { "Перед обновлением необходимо проверить несколько различных старых персонализаций BW.", "Multiple different old BW personalizations must be resolved before updating.", "Meerdere verschillende oude BW-personalisaties moeten vóór de update worden gecontroleerd.", "Plusieurs anciennes personnalisations BW différentes doivent être clarifiées avant la mise à jour.", "Deben aclararse varias personalizaciones antiguas de BW antes de actualizar.", "É necessário esclarecer várias personalizações antigas de BW antes da atualização.", "Πρέπει να διευκρινιστούν πολλαπλές διαφορετικές παλιές εξατομικεύσεις BW πριν την ενημέρωση." } }
        };
        /// <summary>
        /// Lead-in phrases that may be followed by variable text, such as an error detail appended
        /// after the colon. Each one must also be a key in Entries, because the prefix stage reads
        /// Entries[prefix] directly and would throw KeyNotFoundException otherwise. The trailing
        /// space or ": " is part of the key, so the translated lead-in keeps the spacing before the
        /// appended text. None of the three starts with another, so their order does not change
        /// which one matches. If one that is a leading part of another were added, the one listed
        /// first would win.
        /// </summary>
        private static readonly string[] Prefixes = { "Vor der Deaktivierung unbedingt deine Daten sichern! ", "Das lokale Lizenzumzugsjournal muss geklärt werden. Die Vollversion bleibt gesperrt. ", "Die BW1-Installations-ID konnte nicht geladen werden: " };

        /// <summary>
        /// Entry point for callers. Result is always assigned: it holds the translation, a partial
        /// translation, or the unchanged input text. The method returns false only when no stage
        /// recognized anything, or when the text is null or empty.
        /// </summary>
        internal static bool TryTranslate(string text, string language, out string result)
        {
            // Starts the nesting count at zero so the core's depth limit counts every prefix and
            // paragraph step taken from this one call.
            return TryTranslateCore(text, language, 0, out result);
        }

        /// <summary>
        /// Tries the stages in a fixed order and returns at the first that recognizes the text.
        /// Depth rises by one for each nested call on a lead-in remainder or a paragraph tail. Each
        /// call re-normalizes the raw language string on its own, so the nested calls receive the
        /// original argument rather than the computed index.
        /// </summary>
        private static bool TryTranslateCore(string text, string language, int depth, out string result)
        {
            // Set before any check so that every early return and the final false return hand back
            // the input unchanged. Callers can therefore always display result, whether or not the
            // call succeeded.
            result = text;
            // A null or empty text has nothing to look up. The depth check lets calls at depths 0
            // through 8 do work and stops the tenth. For example, with ten known paragraphs, the
            // call at depth 8 translates paragraph nine and passes paragraph ten to depth 9. That
            // call returns false, so paragraph ten stays German.
            if (string.IsNullOrEmpty(text) || depth > 8)
            {
                return false;
            }

            // A null language is treated as "de". Otherwise surrounding whitespace is trimmed and
            // the code is lower-cased with the invariant culture. For example, " EN " becomes "en"
            // at index 2. Regional forms such as "en-US" are not in the array, so IndexOf returns
            // -1 for them.
            int index = Array.IndexOf(Languages, (language ?? "de").Trim().ToLowerInvariant());
            // Any language not listed falls back to index 0, German. The stages then still report
            // success for known texts but leave the German wording in place.
            if (index < 0)
            {
                index = 0;
            }

            // This variable holds the matched translation array. The paragraph stage reuses it
            // further down for the first paragraph's lookup, after the whole-text lookup has
            // missed.
            string[] values;
            // The whole-text lookup runs first, so a complete known message is never split. This
            // also catches text that equals a lead-in key exactly, trailing space included, before
            // the prefix stage could see it.
            if (Entries.TryGetValue(text, out values))
            {
                // Only non-German indexes pick a translation. For German the result keeps the
                // original text set at the top.
                if (index > 0)
                {
                    // The shift by one skips the German position. For example, "Ungültiger
                    // Datensatz." with "fr" gives index 4 and reads values[3], "Enregistrement
                    // invalide.".
                    result = values[index - 1];
                }
                // Returns true for German too, because the text was recognized as a known message
                // even though the result did not change.
                return true;
            }

            // This stage runs only after the whole-text lookup missed. So a text starting with a
            // prefix is always longer than that prefix, and the remainder cut from it is never
            // empty. Only the first matching prefix is used; the loop returns inside its body.
            foreach (string prefix in Prefixes)
            {
                // The ordinal comparison is case-sensitive and exact, like the dictionary keys. A
                // lead-in with different capitalization or spacing skips this stage and may then
                // be tried as a paragraph head.
                if (!text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // The remainder is everything after the lead-in, with no trimming. Any separator
                // or later lead-ins inside it are left for the nested calls to handle.
                string rest = text.Substring(prefix.Length);
                string translatedRest;
                // The fallbacks run in order and short-circuit, so each later one is called only
                // when every earlier one returned false. The recursive call comes first, so a
                // remainder can itself be a known message, another lead-in, or a known paragraph
                // with more text after it. Only after that are the two other translators asked.
                if (!TryTranslateCore(rest, language, depth + 1, out translatedRest) &&
                    !W1101Text.TryTranslateGerman(rest, language, out translatedRest) &&
                    !W1101NetworkText.TryTranslate(rest, language, out translatedRest))
                {
                    // Runs only when all three attempts failed. It replaces whatever value the
                    // failed calls left in the out variable, so the untranslated German remainder
                    // is appended as it stood.
                    translatedRest = rest;
                }
                // Joins the lead-in in the target language with the remainder. For example, "Die
                // BW1-Installations-ID konnte nicht geladen werden: Ungültiger Datensatz." with
                // "nl" gives index 3. That yields "De BW1-installatie-ID kon niet worden geladen:
                // " followed by "Ongeldig record.". For German the original lead-in is kept.
                result = (index == 0 ? prefix : Entries[prefix][index - 1]) + translatedRest;
                // Reports success once the lead-in is recognized, even when the remainder stayed
                // German. The paragraph stage is then not tried for this text at this level.
                return true;
            }

            // The Windows blank line is tried first, then the Unix one. Each separator is searched
            // only at its first occurrence, and a fresh two-element array is allocated on every
            // call that reaches this stage. A text using "\r\n\r\n" never contains "\n\n" as a
            // substring, so the second try matters only for LF-only text or mixed line endings.
            foreach (string separator in new[] { "\r\n\r\n", "\n\n" })
            {
                // IndexOf returns -1 when the separator is absent. A text can also begin with one,
                // which gives position 0.
                int separatorIndex = text.IndexOf(separator, StringComparison.Ordinal);
                // Both -1 (absent) and 0 (separator at the very start, which would leave an empty
                // head) move on to the next separator kind.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                // The first paragraph is everything before the first separator found. It must
                // equal a whole key; a head that is itself a lead-in plus free text is not
                // recognized here.
                string head = text.Substring(0, separatorIndex);
                // If the head is unknown, the other separator kind is tried next. A later
                // occurrence of the same separator is never tried, so a text whose first paragraph
                // is unknown returns false even if later paragraphs are known.
                if (!Entries.TryGetValue(head, out values))
                {
                    continue;
                }

                // The tail starts right after the separator. It is empty when the text ends with
                // the separator.
                string tail = text.Substring(separatorIndex + separator.Length);
                string translatedTail;
                // The tail goes back only into the core, not to the two external translators used
                // for lead-in remainders. It may split again on its own first blank line, which is
                // how a chain of known paragraphs is translated one per depth level. An empty tail
                // makes the nested call return false.
                if (!TryTranslateCore(tail, language, depth + 1, out translatedTail))
                {
                    // An untranslated tail, including an empty one, is appended exactly as it was.
                    translatedTail = tail;
                }
                // The separator is put back unchanged, so line endings survive translation. For
                // example, "Ungültiger Datensatz.\n\nUngültiger Schusswert." with "fr" becomes
                // "Enregistrement invalide.\n\nValeur de tir invalide.".
                result = (index == 0 ? head : values[index - 1]) + separator + translatedTail;
                // Recognizing the first paragraph alone is enough to return true, whatever
                // happened to the tail.
                return true;
            }

            // Nothing matched at this level. Result still holds the input text from the start of
            // the method, and callers higher up keep their piece unchanged.
            return false;
        }
    }
}
