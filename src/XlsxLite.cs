/*
 * Writes a registration workbook in the Office Open XML format by building each XML part by hand
 * into a zip, and reads a returned workbook back into a RegistrationImportFile. When writing, four
 * SheetBuilder instances collect inline-string rows, and every part name, relationship id and
 * content-type override is numbered from the order of one sheet list. When reading, ReadWorkbook
 * turns workbook.xml, its relationships and the shared-string table into a grid of cell texts per
 * sheet name. ReadRegistrationTemplate then picks sheets by name, takes the info labels and the
 * date, and ToRows keys member and start rows by header text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZenneRia
{
    /// <summary>
    /// Minimal Office Open XML workbook for the Excel registration (2.3/2.4). The template is a
    /// real .xlsx zip with the sheets "Meldung", "Schützen", "Starts" and "Hinweise". Reading
    /// accepts what a spreadsheet program saves back: shared strings, inline strings, numbers and
    /// booleans, with cells located by their A1 references.
    /// </summary>
    internal static class XlsxLite
    {
        /// <summary>
        /// These sheet names are used both when writing and when looking sheets up on reading.
        /// Renaming one also changes the name a returned file must carry, and a file written under
        /// the old name is then no longer found.
        /// </summary>
        public const string InfoSheet = "Meldung";
        public const string MemberSheet = "Schützen";
        public const string StartSheet = "Starts";
        public const string HintSheet = "Hinweise";

        /// <summary>
        /// Column headers of the member sheet, in sheet order. ImportExcelRegistration reads the
        /// rows by these exact names.
        /// </summary>
        public static readonly string[] MemberColumns = new[]
        {
            "Melde-ID", "Vorname", "Nachname", "Geburtsdatum", "Geschlecht", "Mitgliedsnummer",
            "Verbandsnummer", "Landesverbandsnummer", "E-Mail", "Telefon", "Aktiv", "Bemerkung"
        };

        /// <summary>
        /// Written with the same width rule as MemberColumns: 40 for "Bemerkung" and 20 otherwise.
        /// On reading, ToRows keys each value by header text without regard to case, so reordered
        /// columns still give the same keys, while a renamed header produces a different key.
        /// </summary>
        public static readonly string[] StartColumns = new[]
        {
            "Melde-ID", "Disziplin", "Ausführung", "Visierung", "Mannschaft", "Bemerkung"
        };

        /// <summary>
        /// Elements are matched by namespace as well as local name. A workbook whose parts use
        /// another namespace therefore yields no sheets, and the read fails on the missing member
        /// sheet.
        /// </summary>
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Needed only in BuildContentTypes, where the [Content_Types].xml root and its entries
        /// live in this namespace.
        /// </summary>
        private const string ContentTypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        /// <summary>
        /// M qualifies spreadsheet elements, R the r:id attribute on sheet entries, and P the
        /// relationship elements of .rels parts.
        /// </summary>
        private static readonly XNamespace M = MainNs;
        private static readonly XNamespace R = RelNs;
        private static readonly XNamespace P = PackageRelNs;

        // Style indexes of styles.xml below: 0 normal, 1 bold header, 2 text-formatted input cell.
        private const int StyleHeader = 1;
        /// <summary>
        /// These numbers are positions in the cellXfs list built by BuildStyles, so reordering that
        /// list changes which style a cell gets. Index 0 is the default, and Column and Row add no
        /// style attribute for it.
        /// </summary>
        private const int StyleText = 2;

        /// <summary>
        /// TryParseExact tries these patterns in this order. The first is the pattern the writer
        /// uses, so an unchanged template reads its own date back. The others accept dates without
        /// leading zeros, ISO order, and two-digit years, which the invariant calendar expands to a
        /// full year.
        /// </summary>
        private static readonly string[] InfoDateFormats = { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd.MM.yy" };

        /// <summary>
        /// Writes the template for one guest club. The input columns are formatted as text, so a
        /// typed "6.20" or "0012" stays exactly as typed instead of becoming a number.
        /// </summary>
        public static void WriteRegistrationTemplate(string path, string competition, DateTime date, string host, string guest, string version)
        {
            // A null, empty or blank path is rejected before any sheet is built or any file is
            // touched.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Zieldatei fehlt.", "path");
            // The list order fixes each sheet's number: entry i becomes worksheets/sheet{i+1}.xml
            // and relationship rId{i+1}. The member sheet's place at index 1 is what activeTab in
            // BuildWorkbook points at.
            var sheets = new List<KeyValuePair<string, XDocument>>();

            // Info rows are read back by label through InfoValue, which takes the cell to the
            // right of a matching column-A label.
            var info = new SheetBuilder();
            // Column A holds labels without a style; column B, where the values sit, uses the text
            // format.
            info.Column(1, 26, 0).Column(2, 60, StyleText);
            // The (string, int) overload writes one bold cell, A1.
            info.Row("BW-Teilnehmermeldung", StyleHeader);
            // An empty row still takes a row number, which leaves a visible gap.
            info.Row();
            // Two strings select the params overload: label in column A, value in column B, as
            // InfoValue expects. Null values become empty cells.
            info.Row("Wettkampf", competition ?? "");
            // DateTime.MinValue is written as an empty cell, and such a template returned
            // unchanged fails the date check in ReadRegistrationTemplate. The dots in the pattern
            // are literal, so the output matches the first entry of InfoDateFormats in any
            // culture.
            info.Row("Datum", date == DateTime.MinValue ? "" : date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
            info.Row("Ausrichter", host ?? "");
            info.Row("Gastverein", guest ?? "");
            // A null version leaves only the fixed prefix followed by a space.
            info.Row("Erstellt mit", "MILELOR " + (version ?? ""));
            info.Row();
            // Instruction rows have a single cell, so InfoValue, which needs at least two cells,
            // never takes them for labels.
            info.Row("Bitte im Blatt \"Schützen\" je Schütze eine Zeile mit eindeutiger Melde-ID ausfüllen und im Blatt \"Starts\" je Start eine Zeile mit derselben Melde-ID.");
            info.Row("Spaltenüberschriften und Blattnamen nicht ändern. Die Datei anschließend als .xlsx speichern und an den Ausrichter zurückgeben.");
            sheets.Add(new KeyValuePair<string, XDocument>(InfoSheet, info.Build()));

            var members = new SheetBuilder();
            // Every member column is text-formatted so that identifiers keep leading zeros.
            // "Bemerkung" is made twice as wide as the others.
            for (int i = 0; i < MemberColumns.Length; i++) members.Column(i + 1, MemberColumns[i] == "Bemerkung" ? 40 : 20, StyleText);
            // This is the first non-empty row of the sheet, which is the row ToRows later takes as
            // the header.
            members.Row(StyleHeader, MemberColumns);
            sheets.Add(new KeyValuePair<string, XDocument>(MemberSheet, members.Build()));

            var starts = new SheetBuilder();
            for (int i = 0; i < StartColumns.Length; i++) starts.Column(i + 1, StartColumns[i] == "Bemerkung" ? 40 : 20, StyleText);
            starts.Row(StyleHeader, StartColumns);
            sheets.Add(new KeyValuePair<string, XDocument>(StartSheet, starts.Build()));

            var hints = new SheetBuilder();
            // ReadRegistrationTemplate never looks at the hints sheet, so neither column gets the
            // text style.
            hints.Column(1, 24, 0).Column(2, 110, 0);
            hints.Row(StyleHeader, "Spalte", "Hinweis");
            hints.Row("Melde-ID", "Frei wählbare, in dieser Datei eindeutige Kennung je Schütze, z. B. 1, 2, 3. Sie verbindet die Blätter Schützen und Starts.");
            hints.Row("Vorname / Nachname", "Pflichtangaben.");
            // Four hint texts come from BW0300UiText.T at the moment the template is written; the
            // rest are fixed here.
            hints.Row("Geburtsdatum", BW0300UiText.T("xlsxBirth"));
            hints.Row("Aktiv", "Ja oder Nein; leer lässt den gespeicherten Wert unverändert.");
            hints.Row("Disziplin", BW0300UiText.T("xlsxDiscipline"));
            hints.Row("Ausführung", BW0300UiText.T("xlsxEquipment"));
            hints.Row("Visierung", BW0300UiText.T("xlsxSight"));
            hints.Row("Mannschaft", BW0300UiText.T("xlsxTeam"));
            sheets.Add(new KeyValuePair<string, XDocument>(HintSheet, hints.Build()));

            // GetFullPath comes first so a bare file name still yields a directory.
            // CreateDirectory does nothing when the folder already exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Written to a temporary file first, so a failure never leaves a half-written
            // workbook under the chosen name.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails rather than overwriting if the temporary name already exists,
                // and the random suffix makes that unlikely. The zip and the stream are both
                // disposed at the end of this block, which writes the zip's central directory and
                // releases the file before it is moved.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // One override per sheet, counted from the same list the loop below writes, so
                    // every written sheet part has a content type.
                    WritePart(zip, "[Content_Types].xml", BuildContentTypes(sheets.Count));
                    // The package-level relationship that leads a reader from the root to
                    // xl/workbook.xml.
                    WritePart(zip, "_rels/.rels", new XDocument(new XElement(P + "Relationships",
                        Relationship("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml"))));
                    // Sheet names in list order become sheetId and r:id 1 to n.
                    WritePart(zip, "xl/workbook.xml", BuildWorkbook(sheets.Select(x => x.Key).ToList()));
                    WritePart(zip, "xl/_rels/workbook.xml.rels", BuildWorkbookRelationships(sheets.Count));
                    // Written every time, because Column and Row refer to styles 1 and 2.
                    WritePart(zip, "xl/styles.xml", BuildStyles());
                    // These part names must match the targets produced by
                    // BuildWorkbookRelationships.
                    for (int i = 0; i < sheets.Count; i++) WritePart(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", sheets[i].Value);
                }
                // File.Move does not overwrite an existing file, so an older workbook under the
                // target name is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            finally
            {
                // After a successful move the temporary file is gone and this does nothing; after
                // a failure it removes the partial file.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Reads a filled template. Member and start rows are keyed by the header texts of their
        /// sheet; rows without any value are skipped. Throws InvalidDataException when the file is
        /// not a registration workbook.
        /// </summary>
        public static RegistrationImportFile ReadRegistrationTemplate(string path)
        {
            Dictionary<string, List<List<string>>> sheets;
            // FileShare.ReadWrite lets the file be read while another program still holds it open.
            // A file that is not a zip makes ZipArchive throw InvalidDataException, the same type
            // this method throws for its own checks. All parsing happens inside these using
            // blocks, since entries cannot be opened once the archive is disposed.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                sheets = ReadWorkbook(zip);

            // The info sheet is optional here. If it is missing, InfoValue returns "" for every
            // label, the empty date text then fails both parses below, and the call still throws,
            // naming the date.
            List<List<string>> info = FindSheet(sheets, InfoSheet);
            List<List<string>> members = FindSheet(sheets, MemberSheet);
            List<List<string>> starts = FindSheet(sheets, StartSheet);
            if (members == null) throw new InvalidDataException("Das Blatt \"" + MemberSheet + "\" fehlt in der Meldedatei.");
            if (starts == null) throw new InvalidDataException("Das Blatt \"" + StartSheet + "\" fehlt in der Meldedatei.");

            RegistrationImportFile result = new RegistrationImportFile();
            // Missing labels leave CompetitionName and GuestClub as empty strings, not null.
            result.CompetitionName = InfoValue(info, "Wettkampf");
            result.GuestClub = InfoValue(info, "Gastverein");
            string dateText = InfoValue(info, "Datum");
            DateTime date;
            double serial;
            // The serial branch covers a date cell that a spreadsheet program turned into a
            // number. The bounds reject 0, negatives and values such as 123456. A fraction such as
            // 45000.75 keeps only the day because of .Date.
            if (DateTime.TryParseExact(dateText, InfoDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
                result.CompetitionDate = date.Date;
            else if (double.TryParse(dateText, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 1 && serial < 100000)
                result.CompetitionDate = DateTime.FromOADate(serial).Date; // a spreadsheet program stored the date as a day number
            else
                throw new InvalidDataException("Das Wettkampfdatum im Blatt \"" + InfoSheet + "\" fehlt oder ist ungültig.");
            // Both sheets go through the same header-keyed conversion; a sheet with only a header
            // row gives an empty list.
            result.MemberRows = ToRows(members);
            result.StartRows = ToRows(starts);
            return result;
        }

        private static List<List<string>> FindSheet(Dictionary<string, List<List<string>>> sheets, string name)
        {
            List<List<string>> rows;
            // Exact lookup first; the dictionary from ReadWorkbook already ignores case.
            if (sheets.TryGetValue(name, out rows)) return rows;
            // A program that changed the normalization of "ü" still names the same sheet.
            var match = sheets.FirstOrDefault(x => string.Equals(x.Key.Trim().Normalize(NormalizationForm.FormC), name, StringComparison.CurrentCultureIgnoreCase));
            // With no match, FirstOrDefault gives a default pair whose Value is null, which the
            // caller treats as a missing sheet. The key is normalized to composed form, so
            // "Schützen" stored as u plus a combining diaeresis still matches.
            return match.Value;
        }

        /// <summary>
        /// The value beside the label in column A; "" when the sheet or label is missing.
        /// </summary>
        private static string InfoValue(List<List<string>> info, string label)
        {
            // A null info sheet, meaning FindSheet did not find it, reads as empty for every
            // label.
            if (info == null) return "";
            foreach (List<string> row in info)
            {
                // The first row whose column A equals the label, trimmed and compared without
                // case, wins. A matching row needs a second cell. ReadSheet pads only up to the
                // last cell present, so a label with nothing written beside it is skipped and the
                // result is "".
                if (row.Count > 1 && string.Equals((row[0] ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase))
                    return (row[1] ?? "").Trim();
            }
            return "";
        }

        /// <summary>
        /// The first non-empty row is the header. Columns without a header are ignored, and a
        /// repeated header keeps its first column.
        /// </summary>
        private static List<Dictionary<string, string>> ToRows(List<List<string>> sheet)
        {
            var result = new List<Dictionary<string, string>>();
            // Example: rows [], ["Melde-ID","Vorname"], ["1"] give header index 1 and one
            // dictionary {Melde-ID: "1", Vorname: ""}. A sheet with no non-empty cell gives an
            // empty list.
            int headerIndex = sheet.FindIndex(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell)));
            if (headerIndex < 0) return result;
            // Headers are trimmed, so " Vorname " is keyed as "Vorname".
            List<string> header = sheet[headerIndex].Select(x => (x ?? "").Trim()).ToList();
            for (int r = headerIndex + 1; r < sheet.Count; r++)
            {
                List<string> cells = sheet[r];
                // Blank rows anywhere below the header are dropped, so the result keeps no link to
                // sheet row numbers.
                if (!cells.Any(cell => !string.IsNullOrWhiteSpace(cell))) continue;
                // Case-insensitive keys let callers look up "melde-id" as well, and they make
                // "Vorname" and "VORNAME" count as the same header.
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < header.Count; c++)
                {
                    // Empty header cells and repeated headers are skipped, so the first column
                    // with a given name supplies the value. Cells beyond the header's width are
                    // never read.
                    if (header[c].Length == 0 || row.ContainsKey(header[c])) continue;
                    // A short row gets "" for its missing trailing columns.
                    row[header[c]] = c < cells.Count ? (cells[c] ?? "").Trim() : "";
                }
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Sheet name to rows of cell texts. Sheets are found through workbook.xml and its
        /// relationships, so renamed or reordered part files are read correctly.
        /// </summary>
        private static Dictionary<string, List<List<string>>> ReadWorkbook(ZipArchive zip)
        {
            // Without workbook.xml the zip is not treated as a workbook.
            XDocument workbook = LoadPart(zip, "xl/workbook.xml");
            if (workbook == null) throw new InvalidDataException("Die Datei ist keine Excel-Arbeitsmappe (.xlsx).");
            // Relationships are optional; without them, each sheet falls back to the numbered part
            // name below.
            XDocument relations = LoadPart(zip, "xl/_rels/workbook.xml.rels");
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            if (relations != null)
            {
                // A missing Id or Target becomes "", and a repeated Id keeps the last Target.
                foreach (XElement rel in relations.Root.Elements(P + "Relationship"))
                    targets[(string)rel.Attribute("Id") ?? ""] = (string)rel.Attribute("Target") ?? "";
            }
            // Read once and used for every sheet, since "s" cells in any sheet index into the same
            // table.
            List<string> shared = ReadSharedStrings(zip, targets);

            // Sheet names are keyed without regard to case, which FindSheet relies on for its
            // first lookup.
            var result = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
            // position counts every sheet entry, including skipped ones, so the fallback for the
            // third entry is sheet3.xml.
            int position = 0;
            foreach (XElement sheet in workbook.Root.Descendants(M + "sheet"))
            {
                position++;
                string name = ((string)sheet.Attribute("name") ?? "").Trim();
                string id = (string)sheet.Attribute(R + "id") ?? "";
                string target;
                // For r:id "rId2" with Target "worksheets/sheet2.xml", the part is
                // xl/worksheets/sheet2.xml.
                string partName = targets.TryGetValue(id, out target) ? ResolvePartName(target) : "xl/worksheets/sheet" + position + ".xml";
                XDocument part = LoadPart(zip, partName);
                // A sheet whose part is missing is left out, and a name repeated without regard to
                // case keeps its first sheet.
                if (part == null || result.ContainsKey(name)) continue;
                result[name] = ReadSheet(part, shared);
            }
            return result;
        }

        private static List<string> ReadSharedStrings(ZipArchive zip, Dictionary<string, string> targets)
        {
            var result = new List<string>();
            // This default name is replaced when a relationship target ends in sharedStrings.xml;
            // with several such targets, the last one is used.
            string partName = "xl/sharedStrings.xml";
            // The relationship target is used when present; Excel and LibreOffice both name the
            // part sharedStrings.xml, which is the fallback.
            foreach (var target in targets.Values)
                if (target.EndsWith("sharedStrings.xml", StringComparison.OrdinalIgnoreCase)) partName = ResolvePartName(target);
            XDocument part = LoadPart(zip, partName);
            // Without this part, every "s" cell reads as "", because CellText's index check then
            // always fails. A template written by this class uses inline strings only and has no
            // such part.
            if (part == null) return result;
            // The list index is the number an "s" cell stores, so the order must follow the si
            // elements.
            foreach (XElement item in part.Root.Elements(M + "si")) result.Add(StringItemText(item));
            return result;
        }

        /// <summary>
        /// Text of a shared or inline string item: a plain t, or the runs of rich text joined.
        /// Phonetic hints (rPh) are not part of the text.
        /// </summary>
        private static string StringItemText(XElement item)
        {
            // An inline-string cell without an is element arrives here as null.
            if (item == null) return "";
            var text = new StringBuilder();
            // Descendants covers both a plain si/t and the r/t runs of rich text: runs "Ab" and
            // "c" give "Abc".
            foreach (XElement t in item.Descendants(M + "t"))
            {
                if (t.Ancestors(M + "rPh").Any()) continue;
                text.Append(t.Value);
            }
            return text.ToString();
        }

        private static List<List<string>> ReadSheet(XDocument part, List<string> shared)
        {
            var rows = new List<List<string>>();
            // A sheet part without sheetData gives an empty grid.
            XElement data = part.Root.Element(M + "sheetData");
            if (data == null) return rows;
            // Row numbers in the XML start at 1; nextRow supplies one when a row has no usable r
            // attribute.
            int nextRow = 1;
            foreach (XElement rowElement in data.Elements(M + "row"))
            {
                int rowNumber;
                // NumberStyles.None accepts digits only, so "+3" or " 3" count as missing.
                // Example: r=1, then r=4, then a row without r give indices 0, 3 and 4, with empty
                // lists for rows 2 and 3.
                if (!int.TryParse((string)rowElement.Attribute("r"), NumberStyles.None, CultureInfo.InvariantCulture, out rowNumber) || rowNumber < 1)
                    rowNumber = nextRow;
                nextRow = rowNumber + 1;
                // Rows missing from the XML are empty rows.
                while (rows.Count < rowNumber) rows.Add(new List<string>());
                // A repeated or backward row number writes into the existing list, so a later cell
                // overwrites an earlier one in the same column.
                List<string> cells = rows[rowNumber - 1];
                int nextColumn = 0;
                foreach (XElement cell in rowElement.Elements(M + "c"))
                {
                    int column = ColumnIndex((string)cell.Attribute("r"));
                    // Cells without a reference follow the previous one: A1, an unreferenced cell,
                    // then D1 fill columns 0, 1 and 3, with "" at column 2.
                    if (column < 0) column = nextColumn;
                    nextColumn = column + 1;
                    while (cells.Count <= column) cells.Add("");
                    cells[column] = CellText(cell, shared);
                }
            }
            return rows;
        }

        private static string CellText(XElement cell, List<string> shared)
        {
            // A cell without a t attribute is a number, as the spreadsheet format defines.
            string type = (string)cell.Attribute("t") ?? "n";
            string value = (string)cell.Element(M + "v") ?? "";
            switch (type)
            {
                case "s":
                    int index;
                    // The stored value is a 0-based index into the shared-string list; a
                    // non-numeric or out-of-range index yields "".
                    return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < shared.Count ? shared[index] : "";
                case "inlineStr":
                    return StringItemText(cell.Element(M + "is"));
                case "b":
                    // Any value other than "1", including an empty one, gives "Nein". These are
                    // the words the template's hints ask for in the Aktiv column.
                    return value.Trim() == "1" ? "Ja" : "Nein";
                case "e":
                    // Error cells, such as a failed formula, are read as empty.
                    return "";
                // The raw v text comes back without the cell's display format, so a number keeps
                // its stored invariant form and a formula cell gives its cached result.
                default:
                    // Numbers, formula strings (str) and ISO dates (d) are taken as stored.
                    return value;
            }
        }

        /// <summary>
        /// "A1" gives 0, "B7" gives 1, "AA3" gives 26; -1 for a missing or malformed reference.
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            // Only the leading letters count, so the row digits after them are ignored.
            if (string.IsNullOrEmpty(reference)) return -1;
            int column = 0, i = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++)
                column = column * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            // i == 0 means the reference started without a letter, as in "7".
            return i == 0 ? -1 : column - 1;
        }

        private static string ColumnName(int index)
        {
            string name = "";
            // Inverse of ColumnIndex: index 26 starts with n = 27, giving 'A' from (27-1)%26 = 0;
            // then n = 1 gives another 'A', so the result is "AA". Index 0 gives "A".
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>
        /// Relationship targets are relative to xl/ unless they start with "/".
        /// </summary>
        private static string ResolvePartName(string target)
        {
            // Backslashes become slashes before the path is split.
            string t = (target ?? "").Replace('\\', '/');
            // A leading slash means a path from the package root, which zip entry names carry
            // without the slash: "/xl/sharedStrings.xml" gives "xl/sharedStrings.xml".
            if (t.StartsWith("/", StringComparison.Ordinal)) return t.TrimStart('/');
            // Relative targets start from xl/, the folder of workbook.xml: "worksheets/sheet1.xml"
            // gives "xl/worksheets/sheet1.xml", and "../x.xml" gives "x.xml".
            var parts = new List<string> { "xl" };
            foreach (string segment in t.Split('/'))
            {
                // ".." removes one folder but never goes above the root; "." and empty segments
                // are dropped.
                if (segment == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (segment.Length > 0 && segment != ".") parts.Add(segment);
            }
            return string.Join("/", parts);
        }

        private static XDocument LoadPart(ZipArchive zip, string name)
        {
            // Exact entry name first, then a match that ignores case and tolerates a leading slash
            // in the stored entry name. Null means the part is absent.
            ZipArchiveEntry entry = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(x => string.Equals(x.FullName.TrimStart('/'), name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            // No DTDs and no resolver: the parts come from a file another club filled in.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // With DtdProcessing.Prohibit, a part containing a DOCTYPE makes XmlReader throw
            // XmlException, as malformed XML does, so such a file fails with XmlException rather
            // than InvalidDataException.
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
                return XDocument.Load(reader);
        }

        private static void WritePart(ZipArchive zip, string name, XDocument document)
        {
            // In Create mode only one entry stream may be open at a time; the using blocks close
            // this one before the next WritePart call.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            // UTF-8 without a byte order mark, matching the UTF-8 declaration of every document
            // built here.
            using (Stream stream = entry.Open())
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                document.Save(writer);
        }

        private static XElement Relationship(string id, string type, string target)
        {
            // Used for both the package .rels and the workbook relationships, which share the
            // package relationship namespace.
            return new XElement(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target));
        }

        private static XDocument BuildContentTypes(int sheetCount)
        {
            XNamespace ct = ContentTypesNs;
            // Default entries cover every .rels and .xml part by extension; Override entries give
            // the workbook, the styles and each sheet their specific spreadsheet types. Part names
            // here begin with "/", unlike zip entry names.
            var root = new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));
            // Sheet overrides run from 1 to sheetCount, the same numbering as the parts written in
            // WriteRegistrationTemplate.
            for (int i = 1; i <= sheetCount; i++)
                root.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + i + ".xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
        }

        private static XDocument BuildWorkbook(List<string> names)
        {
            var sheets = new XElement(M + "sheets");
            // For the four sheets: names in list order, sheetId 1 to 4 and r:id rId1 to rId4,
            // matching BuildWorkbookRelationships.
            for (int i = 0; i < names.Count; i++)
                sheets.Add(new XElement(M + "sheet", new XAttribute("name", names[i]), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", "rId" + (i + 1))));
            // activeTab is a 0-based position in this list, so 1 selects the second entry; moving
            // the member sheet in the list would change which sheet opens.
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(M + "workbook", new XAttribute(XNamespace.Xmlns + "r", RelNs),
                    // The member sheet opens first, since that is where the guest club starts typing.
                    new XElement(M + "bookViews", new XElement(M + "workbookView", new XAttribute("activeTab", 1))),
                    sheets));
        }

        private static XDocument BuildWorkbookRelationships(int sheetCount)
        {
            var root = new XElement(P + "Relationships");
            // Targets are relative to xl/, the same rule ResolvePartName applies when reading.
            for (int i = 1; i <= sheetCount; i++)
                root.Add(Relationship("rId" + i, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet" + i + ".xml"));
            // Styles take the id after the last sheet: with four sheets, rId5.
            root.Add(Relationship("rId" + (sheetCount + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml"));
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
        }

        /// <summary>
        /// Every count attribute equals its number of children. cellXfs positions 0, 1 and 2 are
        /// the normal, bold-font and text-format styles that StyleHeader and StyleText refer to.
        /// </summary>
        private static XDocument BuildStyles()
        {
            // numFmtId 49 is the built-in text format "@".
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(M + "styleSheet",
                    new XElement(M + "fonts", new XAttribute("count", 2),
                        new XElement(M + "font", new XElement(M + "sz", new XAttribute("val", 11)), new XElement(M + "name", new XAttribute("val", "Calibri"))),
                        new XElement(M + "font", new XElement(M + "b"), new XElement(M + "sz", new XAttribute("val", 11)), new XElement(M + "name", new XAttribute("val", "Calibri")))),
                    new XElement(M + "fills", new XAttribute("count", 2),
                        new XElement(M + "fill", new XElement(M + "patternFill", new XAttribute("patternType", "none"))),
                        new XElement(M + "fill", new XElement(M + "patternFill", new XAttribute("patternType", "gray125")))),
                    new XElement(M + "borders", new XAttribute("count", 1),
                        new XElement(M + "border", new XElement(M + "left"), new XElement(M + "right"), new XElement(M + "top"), new XElement(M + "bottom"), new XElement(M + "diagonal"))),
                    new XElement(M + "cellStyleXfs", new XAttribute("count", 1),
                        new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                    new XElement(M + "cellXfs", new XAttribute("count", 3),
                        new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0)),
                        new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 1), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0), new XAttribute("applyFont", 1)),
                        new XElement(M + "xf", new XAttribute("numFmtId", 49), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", 1))),
                    new XElement(M + "cellStyles", new XAttribute("count", 1),
                        new XElement(M + "cellStyle", new XAttribute("name", "Standard"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))));
        }

        /// <summary>
        /// Collects rows of inline-string cells and column widths/styles for one worksheet.
        /// </summary>
        private sealed class SheetBuilder
        {
            /// <summary>
            /// Filled by Column; Build adds it to the sheet only when it has entries.
            /// </summary>
            private readonly XElement columns = new XElement(M + "cols");
            /// <summary>
            /// Rows in insertion order; their numbers come from rowCount.
            /// </summary>
            private readonly XElement data = new XElement(M + "sheetData");
            /// <summary>
            /// Last row number used; the next Row call writes rowCount + 1, starting at 1.
            /// </summary>
            private int rowCount;

            public SheetBuilder Column(int number, double width, int style)
            {
                // min and max are equal, so each call sets exactly one column. The width is
                // written with the invariant culture, so 26.5 becomes "26.5" and not "26,5" under
                // a German culture.
                var col = new XElement(M + "col", new XAttribute("min", number), new XAttribute("max", number),
                    new XAttribute("width", width.ToString(CultureInfo.InvariantCulture)), new XAttribute("customWidth", 1));
                // The column style is what empty cells in that column use, so typed input gets the
                // text format.
                if (style > 0) col.Add(new XAttribute("style", style));
                columns.Add(col);
                // Returns the builder so Column calls can be chained.
                return this;
            }

            /// <summary>
            /// Every cell in such a row is unstyled.
            /// </summary>
            public void Row(params string[] values) { Row(0, values); }

            public void Row(string value, int style) { Row(style, new[] { value }); }

            public void Row(int style, params string[] values)
            {
                rowCount++;
                var row = new XElement(M + "row", new XAttribute("r", rowCount));
                for (int i = 0; i < values.Length; i++)
                {
                    // References follow value position, so the third value of row 2 is "C2".
                    // Inline strings keep each cell's text inside the sheet, so no shared-string
                    // part has to be written.
                    var cell = new XElement(M + "c", new XAttribute("r", ColumnName(i) + rowCount), new XAttribute("t", "inlineStr"));
                    // The style goes on every cell of the row, not on the column.
                    if (style > 0) cell.Add(new XAttribute("s", style));
                    // A null value becomes an empty text element.
                    var text = new XElement(M + "t", values[i] ?? "");
                    // Leading or trailing blanks would otherwise be dropped by the reader.
                    if ((values[i] ?? "") != (values[i] ?? "").Trim()) text.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
                    cell.Add(new XElement(M + "is", text));
                    row.Add(cell);
                }
                data.Add(row);
            }

            public XDocument Build()
            {
                // Header row frozen, so the column names stay visible while scrolling.
                var view = new XElement(M + "sheetViews", new XElement(M + "sheetView", new XAttribute("workbookViewId", 0),
                    new XElement(M + "pane", new XAttribute("ySplit", 1), new XAttribute("topLeftCell", "A2"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen"))));
                // The worksheet schema orders sheetViews before cols and sheetData, which is the
                // order built here. Every sheet, including the info sheet, gets the frozen first
                // row.
                var root = new XElement(M + "worksheet", new XAttribute(XNamespace.Xmlns + "r", RelNs), view);
                // An empty cols element is not allowed, so it is added only when Column was
                // called.
                if (columns.HasElements) root.Add(columns);
                root.Add(data);
                return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
            }
        }
    }
}
