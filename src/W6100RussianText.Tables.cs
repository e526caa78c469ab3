/*
 * Holds the Russian translation tables of W6100RussianText as static readonly fields and turns
 * them into sorted lookup arrays when the type initialises. Two whole-text dictionaries,
 * ProgramExactOverrides and Exact, and one term dictionary, Fragments, are all keyed by German
 * text with ordinal comparison. They feed OrderedExact and OrderedFragments, which put the longest
 * key first and break ties ordinally, so the order does not depend on how a dictionary enumerates.
 * CanonicalExact is filled by BuildCanonicalExact during the same initialisation. A derived field
 * placed above its source would read a still-null static field and make the type initialiser
 * throw, so the fields must keep their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneRia
{
    /// <summary>
    /// Russian program texts for W500Localization, keyed by the German text. Exact holds whole
    /// texts, ProgramExactOverrides program wordings that take precedence over Exact, Fragments
    /// single terms that are replaced as whole words inside longer texts. The ordered lists and
    /// CanonicalExact are derived from them. The fields are declared in this order on purpose:
    /// static initialisers run in textual order, and CanonicalExact reads the two tables above it.
    /// </summary>
    internal static partial class W6100RussianText
    {
        /// <summary>
        /// OrderedExact concatenates this table before Exact and keeps only the first pair of each
        /// key group, so on an equal key this entry replaces Exact's. For example, if "Status" were
        /// added here with another wording, OrderedExact would keep that wording and drop Exact's
        /// "Статус". Keys compare ordinally, so case, umlauts and spacing must match the German
        /// text exactly. A key written twice in this initialiser makes Add throw during type
        /// initialisation, and the whole class then becomes unusable.
        /// </summary>
        static readonly Dictionary<string, string> ProgramExactOverrides = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Bitte eingeben", "Введите" },
            { "Farbe", "Цвет" },
            { "Sprache", "Язык" },
            { "Layout", "Макет" },
            { "Standard", "Стандарт" },
            { "Kompakt", "Компактно" },
            { "Arbeitsablauf", "Рабочий процесс" },
            { "Farbe und Sprache", "Цвет и язык" },
            { "SERVER AKTIV", "СЕРВЕР АКТИВЕН" }
        };

        /// <summary>
        /// Entries here give way to ProgramExactOverrides on an equal key. OrderedExact also drops
        /// any pair with an empty key or a null value. Trailing characters belong to the key:
        /// "Bogensport-Manager Wettkampf - " matches only with its final space, and "Aktuell im
        /// System angemeldet:" only with its colon. In OrderedExact, "Wettkampfleitung fehlt." (23
        /// characters) sorts ahead of "Wettkampfleitung" (16), so the longer text is replaced
        /// before the shorter one inside it.
        /// </summary>
        static readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Wettkampfmanager für Bogen- und Armbrustschützen", "Менеджер соревнований для лучников и арбалетчиков" },
            { "Bogen- und Armbrustsport", "Стрельба из лука и арбалета" },
            { "Wettkampf anlegen und bearbeiten", "Создание и редактирование соревнования" },
            { "BW-01 und BW-02: Grunddaten, Disziplin und Wertung", "BW-01 и BW-02: основные данные, дисциплина и подсчёт очков" },
            { "Mitglieder, Starts und Meldungen", "Участники, старты и заявки" },
            { "Mitglieder, Mannschaften, BW-zu-BW-Nennungen und Excel-Meldungen", "Участники, команды, заявки BW–BW и заявки Excel" },
            { "Ergebnisse und Auswertungen", "Результаты и анализ" },
            { "BW-03 bis BW-05, Leistungszentrum und Mitgliedervergleich", "BW-03–BW-05, центр результатов и сравнение участников" },
            { "Katalogzentrum", "Центр каталогов" },
            { "Verbände, Disziplinen, freie Einträge, Ergänzungen und Prüfung", "Федерации, дисциплины, свободные записи, дополнения и проверка" },
            { "M-Daten, Import und Export", "Данные M, импорт и экспорт" },
            { "SMX-Import, importierte M-Daten und CSV-Export", "Импорт SMX, импортированные данные M и экспорт CSV" },
            { "Wettkampf abschließen und sichern", "Завершение и сохранение соревнования" },
            { "Abschlussprüfung, Status, Sicherung und Wiederherstellung", "Итоговая проверка, статус, резервное копирование и восстановление" },
            { "Druck, PDF und CSV", "Печать, PDF и CSV" },
            { "Ranglisten ausgeben und Daten exportieren", "Вывод протоколов и экспорт данных" },
            { "Einladungen und Vereinskommunikation", "Приглашения и связь с клубами" },
            { "Vereine auswählen, Einladungen erstellen, optional versenden und Rückmeldungen führen", "Выбор клубов, создание приглашений, отправка по желанию и учёт ответов" },
            { "Verwaltung", "Администрирование" },
            { "Vereine, Logos, Einstellungen, Module und Datenverwaltung", "Клубы, логотипы, настройки, модули и управление данными" },
            { "Urkunden erstellen", "Создание грамот" },
            { "Urkunden, Vorlagen, Texte, Logos und Seriendruck", "Грамоты, шаблоны, тексты, логотипы и серийная печать" },
            { "Hilfe und Dokumentation", "Справка и документация" },
            { "Flyer, Feldhilfe, Historie, Updates und Rechtliches", "Буклеты, подсказки к полям, история, обновления и правовая информация" },
            { "Wirklich beenden?", "Действительно завершить работу?" },
            { "Programm beenden", "Завершение программы" },
            { "Logo auswählen", "Выбрать логотип" },
            { "Logo entfernen", "Удалить логотип" },
            { "Rechtes Logo verwalten", "Управление правым логотипом" },
            { "Interne Build-ID", "Внутренний идентификатор сборки" },
            { "Lizenzstatus", "Статус лицензии" },
            { "Laufzeit aktiv", "Срок действия активен" },
            { "Laufzeit abgelaufen – Nur-Lesen", "Срок действия истёк – только чтение" },
            { "Dauerhafte Vollversion", "Постоянная полная версия" },
            { "Ergebnis speichern", "Сохранить результат" },
            { "Felder leeren", "Очистить поля" },
            { "Eingabefelder geleert.", "Поля ввода очищены." },
            { "Letzte Eingabe rückgängig", "Отменить последний ввод" },
            { "Serienwerte", "Значения серий" },
            { "Wettkampfleitung", "Руководство соревнованием" },
            { "Wettkampfleitung fehlt.", "Не указано руководство соревнованием." },
            { "Details anzeigen", "Показать подробности" },
            { "Entfernung", "Дистанция" },
            { "Disziplin", "Дисциплина" },
            { "Anschlag", "Положение" },
            { "Ausrüstung", "Снаряжение" },
            { "Zeitregel", "Правило времени" },
            { "Schüsse", "Выстрелы" },
            { "Status", "Статус" },
            { "Auswärts", "На выезде" },
            { "Vereinsheim", "Клубный тир" },
            { "Gastverein", "Гостевой клуб" },
            { "Gastvereine", "Гостевые клубы" },
            { "Teilnahmebescheinigung", "Свидетельство об участии" },
            { "Urkunde", "Грамота" },
            { "Dokument", "Документ" },
            { "Das externe Dokument wurde nicht gefunden.", "Внешний документ не найден." },
            { "Das externe Dokument konnte nicht geöffnet werden.", "Не удалось открыть внешний документ." },
            { "Datenübernahme abgebrochen", "Перенос данных прерван" },
            { "Eingabe prüfen", "Проверьте ввод" },
            { "Lesemodus", "Режим чтения" },
            { "Ja", "Да" },
            { "Nein", "Нет" },
            { "Männlich", "Мужской" },
            { "Weiblich", "Женский" },
            { "Offene Wertung", "Открытый зачёт" },
            { "Bogensport-Manager Wettkampf - ", "Менеджер соревнований по стрельбе из лука - " },
            { "Am Server angemeldet", "Подключено к серверу" },
            { "Aktuell im System angemeldet:", "Сейчас в системе:" }
        };

        /// <summary>
        /// Terms replaced as whole words inside texts that are not held as a whole.
        /// </summary>
        static readonly Dictionary<string, string> Fragments = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Serie", "Серия" },
            { "Schuss", "Выстрел" },
            { "Ringe", "Очки" },
            { "Platz", "Место" },
            { "Mannschaft", "Команда" },
            { "Verein", "Клуб" },
            { "Klasse", "Класс" },
            { "Wettkampf", "Соревнование" },
            { "Schütze", "Стрелок" },
            { "Schützen", "Стрелки" },
            { "Datum", "Дата" },
            { "Ergebnis", "Результат" },
            { "Gesamt", "Итого" }
        };

        /// <summary>
        /// Longest German text first, so a longer text is replaced before a shorter one contained
        /// in it.
        /// </summary>
        static readonly KeyValuePair<string, string>[] OrderedExact = ProgramExactOverrides.Concat(Exact)
            .Where(x => x.Key.Length > 0 && x.Value != null)
            .GroupBy(x => x.Key, StringComparer.Ordinal).Select(x => x.First())
            .OrderByDescending(x => x.Key.Length).ThenBy(x => x.Key, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Sorts like OrderedExact but without the filter and the de-duplication step, because a
        /// dictionary already holds each key once. "Schützen" (8 characters) comes before "Schütze"
        /// (7), so the plural is tried first. Among the five-letter terms the ordinal tie-break
        /// gives Datum, Platz, Ringe, Serie, which keeps the sequence fixed from run to run.
        /// </summary>
        static readonly KeyValuePair<string, string>[] OrderedFragments = Fragments
            .OrderByDescending(x => x.Key.Length).ThenBy(x => x.Key, StringComparer.Ordinal).ToArray();

        /// <summary>Russian text back to its German key, for W500Localization.Canonical.</summary>
        static readonly Dictionary<string, string> CanonicalExact = BuildCanonicalExact();
    }
}
