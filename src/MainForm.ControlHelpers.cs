/*
 * Builds and styles the WinForms controls that MainForm uses for its data-entry pages and result
 * grids, and attaches the German field help to them. Form pages come from MakeFormTable, which
 * gives a two-column table, and each AddRow call places a caption label in column 0 and an input
 * in column 1. GetFieldHelp is the one lookup that every caption, tooltip, inline label and the
 * overview dialog calls, and it is keyed by the exact caption text. Grids whose header text
 * carries a leading id are drawn by a custom header painter. TryLoadAppData loads a verified
 * backup and normalizes it before returning.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Group 1 is the id, either three two-digit blocks after "BW-" or one block with optional
        /// dotted parts. Group 2 is the rest of the header after whitespace. For example,
        /// "BW-01-05-10 Platz" gives "BW-01-05-10" and "Platz", and "BW-02.1.3 Name" gives
        /// "BW-02.1.3" and "Name".
        /// </summary>
        private const string NumberedHeaderPattern = "^((?:BW-\\d{2}-\\d{2}-\\d{2}|BW-\\d{2}(?:\\.\\d+)*))\\s+(.+)$";

        /// <summary>
        /// Makes a fixed-size table where each row is 40 px high and the label column width follows
        /// the table width. GrowStyle is FixedSize, so callers must pass the final row count:
        /// adding a control beyond it fails rather than growing the table.
        /// </summary>
        private TableLayoutPanel MakeFormTable(int rows)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
                Padding = new Padding(4),
                BackColor = Color.White,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                AutoScroll = true,
                Margin = new Padding(0)
            };
            // The start width of 190 px only holds until the first Resize, which recomputes it.
            // The second column takes all the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int rowIndex = 0; rowIndex < rows; rowIndex++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            }
            // The scroll height covers every 40 px row plus the 4 px padding top and bottom, plus
            // 8 px of slack. For 5 rows that is 200 + 8 + 8 = 216 px, so scrollbars appear once
            // the visible area is shorter than that.
            table.AutoScrollMinSize = new Size(0, rows * 40 + table.Padding.Vertical + 8);
            table.Resize += delegate
            {
                // The width is measured without a vertical scrollbar and a 12 px margin, and is
                // floored at 440 so very narrow tables still get a sensible label column.
                int availableWidth = Math.Max(440, table.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12);
                // The label column gets 31 % of that width, clamped to 150–285 px. A client width
                // of 1000 with a 17 px scrollbar gives 971 and 301, which clamps to 285. A width
                // of 600 gives 571 and 177. A width of 300 hits the 440 floor, giving 136, which
                // clamps to 150.
                int labelWidth = Math.Max(150, Math.Min(285, (int)(availableWidth * 0.31)));
                table.ColumnStyles[0].Width = labelWidth;
            };
            W5209ResponsiveLayout.Attach(table);
            return table;
        }

        /// <summary>
        /// Adds a row without a support id. The label then shows only the caption, and SetSupportId
        /// does nothing.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string label, Control control)
        {
            AddRow(table, row, "", label, control);
        }

        /// <summary>
        /// The label and the control go into the same row, label left and input right. SetSupportId
        /// runs after SetFieldHelp and uses the same tooltip, so when a support id is given its
        /// combined id-plus-help text is the tooltip that was set last.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string supportId, string label, Control control)
        {
            table.Controls.Add(NewRightLabel(supportId, label), 0, row);
            table.Controls.Add(control, 1, row);
            SetFieldHelp(control, label);
            SetSupportId(control, supportId, label);
        }

        private Label NewRightLabel(string text)
        {
            return NewRightLabel("", text);
        }

        /// <summary>
        /// The help text is looked up by the bare caption, without the support id. A caption with
        /// help gets a "[?]" marker, a help cursor, a tooltip, and a click that opens the help in a
        /// message box.
        /// </summary>
        private Label NewRightLabel(string supportId, string text)
        {
            string help = GetFieldHelp(text);
            Label label = new Label
            {
                Text = (string.IsNullOrWhiteSpace(supportId) ? "" : supportId + "  ") + text + (string.IsNullOrWhiteSpace(help) ? "" : "  [?]"),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 6, 0),
                AutoEllipsis = true,
                UseMnemonic = false,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 9f, text == "Ringe je Serie" ? FontStyle.Bold : FontStyle.Regular),
                Cursor = string.IsNullOrWhiteSpace(help) ? Cursors.Default : Cursors.Help
            };
            if (!string.IsNullOrWhiteSpace(help))
            {
                W500Localization.SetToolTip(fieldToolTip, label, help);
                // The click handler captures help and text from this call. Each label therefore
                // keeps the help it was built with, even if the label text is changed later.
                label.Click += delegate
                {
                    W500Localization.ShowMessage(help, text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                };
            }
            return label;
        }

        /// <summary>
        /// Maps an exact, case-sensitive caption to its help text, and returns an empty string for
        /// any other name. Callers treat a blank result as "no help", so a caption must match one
        /// of these cases character for character to get a tooltip or a "[?]" marker.
        /// </summary>
        private string GetFieldHelp(string fieldName)
        {
            switch (fieldName)
            {
                case "Austragungsort":
                    return "Vereinsheim oder Auswärts. Die Auswahl steuert, welche Schießstände und Entfernungen angeboten werden.";
                case "Gespeichert":
                    return "Hier einen bereits gespeicherten Wettkampf auswählen. Zum endgültigen Löschen rechts 'zum Löschen' markieren.";
                case "Bezeichnung":
                    return "Eindeutiger Name des Wettkampfs, zum Beispiel 'Vergleichsschießen Verein A - Verein B'.";
                case "Datum":
                    return "Datum, an dem der Wettkampf stattfindet oder stattgefunden hat.";
                case "Veranstalter":
                    return "Verein, der den Wettkampf ausrichtet.";
                case "Gastgeber":
                    return "Gastgebender Verein. In personalisierten Vereinsversionen ist dieses Feld fest vorgegeben.";
                case "Gastverein":
                    return "Teilnehmender Gastverein. Bei einem internen Wettkampf kann das Feld leer bleiben.";
                case "Gastvereine":
                    return "Bei aktivierter Mehrvereinsfunktion werden hier alle zusätzlichen Gastvereine verwaltet. Der Gastgeber wird separat geführt.";
                case "Schießstand / Ort":
                    return "Name oder Ort des verwendeten Schießstands.";
                case "Wettkampfleitung":
                    return "Name der Person, die für Durchführung und Auswertung verantwortlich ist.";
                case "Verband":
                    return "Sportverband auswählen. Dadurch werden die passenden Disziplinen angeboten.";
                case "Art":
                    return "Training, Wettkampf oder Meisterschaft. Nur bei Meisterschaft wird zusätzlich die Meisterschaftsstufe eingeblendet.";
                case "Meisterschaft":
                    return "Stufe der Meisterschaft, zum Beispiel Kreis-, Landes- oder Deutsche Meisterschaft.";
                case "Sportgeräteart":
                    return "Sportgeräteart der Disziplin. Die Auswahl beeinflusst Disziplinen und verfügbare Entfernungen.";
                case "Disziplin":
                    return "Offizielle Disziplin auswählen oder eine eigene Disziplin eintragen. Hinterlegte Profilwerte werden automatisch übernommen.";
                case "Entfernung":
                    return "Schussentfernung. Bei offiziellen Disziplinen wird sie automatisch vorbelegt, bleibt bei Bedarf aber änderbar.";
                case "Wertung":
                    return "Serien = Anzahl der Serien; Schuss = Schüsse je Serie; Max = maximaler Ringwert je Schuss.";
                case "Profil":
                    return "Kurzbeschreibung der gewählten Disziplin mit Entfernung, Zeiten, Anschlag, Ausrüstungsangaben und Ablauf.";
                case "Startnummer":
                    return "Optionale Startnummer des Schützen für Listen und Ausdrucke.";
                case "Vorname":
                    return "Vorname des teilnehmenden Schützen.";
                case "Nachname":
                    return "Nachname des teilnehmenden Schützen.";
                case "Verein":
                    return "Verein des Schützen. Bereits verwendete Vereine werden zur Auswahl gespeichert.";
                case "Ringe je Serie":
                    return "Für jede Serie die erreichte Ringsumme eintragen. Die Gesamtwertung wird automatisch berechnet.";
                case "Trefferlage zur Mitte (mm)":
                    return "Nur bei Ringgleichstand nötig. Der kleinere Abstand zur Scheibenmitte erhält die bessere Platzierung.";
                case "Bemerkung":
                    return "Optionale Notiz zum Schützen oder Ergebnis, zum Beispiel Besonderheiten oder Entscheidungen.";
                case "Serien":
                    return "Anzahl der zu wertenden Serien.";
                case "Schuss":
                    return "Anzahl der Schüsse pro Serie.";
                case "Max":
                    return "Maximal möglicher Ringwert pro Schuss.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Puts the help text on the input control itself, so hovering the field shows the same
        /// help as its caption. Null controls and captions without help are ignored.
        /// </summary>
        private void SetFieldHelp(Control control, string fieldName)
        {
            if (control == null)
            {
                return;
            }
            string help = GetFieldHelp(fieldName);
            if (string.IsNullOrWhiteSpace(help))
            {
                return;
            }
            W500Localization.SetToolTip(fieldToolTip, control, help);
        }

        /// <summary>
        /// Gives the control an accessible name such as "BW-01-03-20 Vorname", and a tooltip of the
        /// form "id - caption", with the help text on a second line when one exists. A blank
        /// support id leaves the control untouched, which keeps any tooltip from SetFieldHelp.
        /// </summary>
        private void SetSupportId(Control control, string supportId, string fieldName)
        {
            if (control == null || string.IsNullOrWhiteSpace(supportId))
            {
                return;
            }
            control.AccessibleName = supportId + " " + fieldName;
            string help = GetFieldHelp(fieldName);
            W500Localization.SetToolTip(fieldToolTip, control, supportId + " - " + fieldName + (string.IsNullOrWhiteSpace(help) ? "" : "\r\n" + help));
        }

        private Label NewInlineHelpLabel(string text)
        {
            return NewInlineHelpLabel("", text);
        }

        /// <summary>
        /// Builds a smaller, bold caption for inline use. When a support id is given it goes on its
        /// own line above the text. Unlike NewRightLabel, this label always shows "[?]" and the
        /// help cursor, but the tooltip and click help are added only when GetFieldHelp knows the
        /// text.
        /// </summary>
        private Label NewInlineHelpLabel(string supportId, string text)
        {
            string caption = string.IsNullOrWhiteSpace(supportId)
                ? text + " [?]"
                : supportId + Environment.NewLine + text + " [?]";
            Label label = new Label
            {
                Text = caption,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(15, 23, 42),
                Cursor = Cursors.Help,
                AutoEllipsis = true,
                Padding = new Padding(3, 0, 3, 0),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            };
            // Help is looked up by the plain text, not by the caption with the id and marker.
            string help = GetFieldHelp(text);
            if (!string.IsNullOrWhiteSpace(help))
            {
                W500Localization.SetToolTip(fieldToolTip, label, help);
                label.Click += delegate
                {
                    W500Localization.ShowMessage(help, text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                };
            }
            return label;
        }

        /// <summary>
        /// Shows a read-only list of every field id with its localized name and, where GetFieldHelp
        /// knows the name, its help text. Each entry is an id and a name separated by "|".
        /// </summary>
        private void ShowFieldHelpOverview()
        {
            string[] entries = new string[]
            {
                "BW-00-00-00|Kopfbereich und Hauptmenü",
                "BW-00-00-10|Vereinslogo links",
                "BW-00-00-20|Programmtitel und Versionsangabe",
                "BW-00-00-30|Hauptmenüs 2.0 bis 11.0",
                "BW-00-00-40|Schnellaktionen: Startseite, Neuer Wettkampf und Wettkampfdaten speichern",
                "BW-00-00-50|Eigenes rechtes Logo",
                "BW-00-00-81|Farbe",
                "BW-00-00-82|Sprache",
                "BW-01-01-10|Austragungsart",
                "BW-01-01-20|Gespeicherter Wettkampf",
                "BW-01-01-30|Bezeichnung",
                "BW-01-01-40|Datum",
                "BW-01-01-50|Gastgeber",
                "BW-01-01-60|Gastvereine",
                "BW-01-01-70|Schießstand / Ort",
                "BW-01-01-80|Wettkampfleitung",
                "BW-01-02-10|Verband",
                "BW-01-02-20|Veranstaltungsart",
                "BW-01-02-30|Meisterschaft",
                "BW-01-02-40|Sportgeräteart",
                "BW-01-02-50|Disziplin",
                "BW-01-02-60|Entfernung",
                "BW-01-02-70|Wertung",
                "BW-01-02-71|Serien",
                "BW-01-02-72|Schüsse je Serie",
                "BW-01-02-73|Max. Ringwert je Schuss",
                "BW-01-02-80|Disziplinprofil",
                "BW-01-02-81|Disziplinprofil vollständig anzeigen",
                "BW-01-03-10|Startnummer",
                "BW-01-03-20|Vorname",
                "BW-01-03-30|Nachname",
                "BW-01-03-40|Verein",
                "BW-01-03-50|Ringe je Serie",
                "BW-01-03-55|Gesamtringzahl",
                "BW-01-03-56|Berechnete Gesamtringzahl",
                "BW-01-03-57|Korrigierte Gesamtringzahl",
                "BW-01-03-58|Korrekturgrund",
                "BW-01-03-60|Trefferlage / Entscheidung",
                "BW-01-03-61|Trefferlage erfasst",
                "BW-01-03-62|Manuelle Priorität",
                "BW-01-03-70|Bemerkung",
                "BW-01-04-10|Teilnehmerliste: Startnummer",
                "BW-01-04-20|Teilnehmerliste: Schütze",
                "BW-01-04-30|Teilnehmerliste: Verein",
                "BW-01-04-40|Teilnehmerliste: Wertungsklasse",
                "BW-01-04-50|Teilnehmerliste: Ringe je Serie",
                "BW-01-04-60|Teilnehmerliste: Gesamt",
                "BW-01-04-70|Teilnehmerliste: Trefferlage",
                "BW-01-05-10|Rangliste: Platz",
                "BW-01-05-20|Rangliste: Schütze",
                "BW-01-05-30|Rangliste: Verein",
                "BW-01-05-40|Rangliste: Wertungsklasse",
                "BW-01-05-50|Rangliste: Ringe",
                "BW-01-05-60|Rangliste: Gleichstand / Entscheidung"
            };

            StringBuilder text = new StringBuilder();
            text.AppendLine(W500Localization.ProgramText("Feldkennungen und Feldhilfe") + " - BW-2.0.0.0");
            text.AppendLine();
            // This text promises that ids are never renumbered, and that new fields take free
            // numbers in between. Existing entries in the list must therefore keep their ids.
            text.AppendLine(W500Localization.ProgramText("Die Kennungen bleiben versionsübergreifend stabil. Neue Felder erhalten freie Zwischennummern; bestehende Kennungen werden nicht umnummeriert."));
            text.AppendLine();
            foreach (string entry in entries)
            {
                // The split is limited to two parts, so only the first "|" separates the id and
                // any later "|" stays in the name. An entry without "|" gets an empty name.
                string[] parts = entry.Split(new char[] { '|' }, 2);
                string supportId = parts[0];
                string fieldName = parts.Length > 1 ? parts[1] : "";
                string displayName = fieldName;
                // The list prefixes and the column names are localized separately, so each can
                // have its own translation. For example, "Rangliste: Platz" becomes the localized
                // "Rangliste", then ": ", then the localized "Platz".
                if (displayName.StartsWith("Teilnehmerliste: ", StringComparison.Ordinal))
                {
                    displayName = W500Localization.ProgramText("Teilnehmerliste") + ": " + W500Localization.ProgramText(displayName.Substring("Teilnehmerliste: ".Length));
                }
                else if (displayName.StartsWith("Rangliste: ", StringComparison.Ordinal))
                {
                    displayName = W500Localization.ProgramText("Rangliste") + ": " + W500Localization.ProgramText(displayName.Substring("Rangliste: ".Length));
                }
                else
                {
                    displayName = W500Localization.ProgramText(displayName);
                }
                text.AppendLine(supportId + "  " + displayName);
                // Both prefixes are removed before the lookup, so a column entry like
                // "Teilnehmerliste: Startnummer" shows the same help as the "Startnummer" field.
                // Names with no matching case, such as "Gesamtringzahl", get only their id line.
                string help = GetFieldHelp(fieldName.Replace("Teilnehmerliste: ", "").Replace("Rangliste: ", ""));
                if (!string.IsNullOrWhiteSpace(help))
                {
                    text.AppendLine(W500Localization.ProgramText(help));
                }
                text.AppendLine();
            }

            // The dialog is disposed when the using block ends, which also disposes the text box
            // it contains. Showing it is handed to W400ThemeManager.ShowDialogPrepared with this
            // form as the owner.
            using (Form dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Feldkennungen / Feldhilfe - ") + VersionText;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(820, 720);
                dialog.MinimumSize = new Size(680, 520);
                TextBox textBox = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Font = new Font("Consolas", 10f),
                    Text = text.ToString()
                };
                dialog.Controls.Add(textBox);
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// DropDownList limits the user to the items in the list. NewComboEditable differs only in
        /// DropDown, which also accepts typed values.
        /// </summary>
        private ComboBox NewCombo()
        {
            ComboBox combo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard,
                Font = new Font("Segoe UI", 9.5f)
            };
            ApplyInputFocusStyle(combo);
            return combo;
        }

        private ComboBox NewComboEditable()
        {
            ComboBox combo = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard,
                Font = new Font("Segoe UI", 9.5f)
            };
            ApplyInputFocusStyle(combo);
            return combo;
        }

        private TextBox NewText()
        {
            TextBox textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            ApplyInputFocusStyle(textBox);
            return textBox;
        }

        /// <summary>
        /// The object initializer assigns in order, so Minimum and Maximum are set before Value. A
        /// value outside min..max still makes the NumericUpDown Value setter throw
        /// ArgumentOutOfRangeException, so callers must pass a value inside the range.
        /// </summary>
        private NumericUpDown NewNumber(decimal min, decimal max, decimal value)
        {
            NumericUpDown number = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = min,
                Maximum = max,
                Value = value,
                TextAlign = HorizontalAlignment.Right,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            ApplyInputFocusStyle(number);
            return number;
        }

        /// <summary>
        /// Undoes the Fill docking from NewNumber. The control then stretches left to right in its
        /// cell but keeps its own height, with small margins.
        /// </summary>
        private static void PrepareInlineNumber(NumericUpDown number)
        {
            if (number == null)
            {
                return;
            }
            number.Dock = DockStyle.None;
            number.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            number.Margin = new Padding(3, 2, 3, 2);
        }

        /// <summary>
        /// Gives a light yellow background while the control has focus. This happens only when the
        /// control is enabled and the form's readOnlyMode flag is off. Leaving the control always
        /// resets it to white with black text, whatever the mode.
        /// </summary>
        private void ApplyInputFocusStyle(Control control)
        {
            control.Enter += delegate
            {
                if (control.Enabled && !readOnlyMode)
                {
                    control.BackColor = Color.FromArgb(255, 251, 220);
                    control.ForeColor = Color.Black;
                }
            };
            control.Leave += delegate
            {
                control.BackColor = Color.White;
                control.ForeColor = Color.Black;
            };
        }

        /// <summary>
        /// The primary style is white text on blue, and the other style is dark text on grey. The
        /// handler is attached unconditionally.
        /// </summary>
        private Button MakeButton(string text, EventHandler handler, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                Padding = new Padding(8, 2, 8, 2)
            };
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(203, 213, 225);
            button.ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42);
            button.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Header buttons are slightly smaller and at least 32 px tall, with left-aligned,
        /// ellipsized text and a "NO_NUMBER" tag. Unlike MakeButton, a null handler is allowed and
        /// simply not attached.
        /// </summary>
        private Button MakeHeaderButton(string text, EventHandler handler, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 32),
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(3, 2, 3, 4),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = "NO_NUMBER"
            };
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(203, 213, 225);
            button.ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42);
            button.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            if (handler != null)
            {
                button.Click += handler;
            }
            return button;
        }

        /// <summary>
        /// Adds a down-arrow to the caption and opens the given menu just below the button's lower
        /// edge.
        /// </summary>
        private Button MakeHeaderMenuButton(string text, ContextMenuStrip menu)
        {
            Button button = MakeHeaderButton(text + " ▼", null, false);
            button.Click += delegate
            {
                menu.Show(button, new Point(0, button.Height));
            };
            return button;
        }

        /// <summary>
        /// Builds a read-only, single-row-selection grid whose columns share the width by fill
        /// weight. EnableHeadersVisualStyles must be false for the header colors set below to take
        /// effect instead of the system theme.
        /// </summary>
        private DataGridView NewGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(148, 163, 184),
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 41, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            return grid;
        }

        /// <summary>
        /// Prepares a grid for two-line headers. Height is fixed at 54 px so the painter's id line
        /// (from 4 px) and title line (from 19 px) both fit. Each column whose current header text
        /// matches the pattern caches its id and title in Tag, which the painter falls back on.
        /// Columns added after this call get no cached tuple.
        /// </summary>
        private void ConfigureNumberedHeaderGrid(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 54;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                Match match = Regex.Match(column.HeaderText ?? string.Empty, NumberedHeaderPattern);
                if (match.Success)
                {
                    column.Tag = Tuple.Create(match.Groups[1].Value, match.Groups[2].Value.Trim());
                }
            }
            grid.CellPainting += NumberedGridHeaderCellPainting;
        }

        /// <summary>
        /// Sets fill weights for a ranking grid with at least six columns. Four narrow columns each
        /// get one sixth of the width minus 8 mm converted to pixels. The rest is split 36 % to
        /// ValueClass and 64 % to Decision. Example at 96 dpi and 600 px: reduction is 30.24, each
        /// narrow column 69.76, remaining 320.94, ValueClass 115.54 and Decision 205.40.
        /// </summary>
        private static void ConfigureRankingColumnWidths(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count < 6)
            {
                return;
            }
            // A grid that is not yet sized has no usable width, and the weights are left
            // unchanged.
            int width = grid.ClientSize.Width - 2;
            if (width <= 0)
            {
                return;
            }
            // DeviceDpiOrZero reports 0 when no dpi is available, and 96 dpi is then assumed.
            int dpi = grid.DeviceDpiOrZero() > 0 ? grid.DeviceDpiOrZero() : 96;
            float reduction = (float)(8d * dpi / 25.4);
            float evenShare = width / 6f;
            // Each narrow column keeps a weight of at least 48, and the remainder is kept at least
            // 1, so the weights stay positive on very small grids.
            float narrowWeight = Math.Max(48f, evenShare - reduction);
            float remaining = Math.Max(1f, width - 4f * narrowWeight);
            float valueClassWeight = remaining * 0.36f;
            float decisionWeight = remaining - valueClassWeight;
            foreach (string name in new string[] { "Place", "Name", "Club", "Total" })
            {
                if (grid.Columns.Contains(name))
                {
                    grid.Columns[name].FillWeight = narrowWeight;
                }
            }
            if (grid.Columns.Contains("ValueClass"))
            {
                grid.Columns["ValueClass"].FillWeight = valueClassWeight;
            }
            if (grid.Columns.Contains("Decision"))
            {
                grid.Columns["Decision"].FillWeight = decisionWeight;
            }
        }

        /// <summary>
        /// Draws header cells whose text or cached Tag yields an id and a title. Any other cell is
        /// left to default painting.
        /// </summary>
        private void NumberedGridHeaderCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // RowIndex -1 is the column header row, and ColumnIndex -1 is the top-left corner
            // cell, which is skipped.
            if (e.RowIndex != -1 || e.ColumnIndex < 0)
            {
                return;
            }
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.ColumnIndex >= grid.Columns.Count)
            {
                return;
            }
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            Tuple<string, string> header = null;
            // The current header text is parsed first, so renamed headers that still carry an id
            // are drawn from the new text. The Tag cached at configure time is used only when the
            // text no longer matches.
            Match match = Regex.Match(column.HeaderText ?? string.Empty, NumberedHeaderPattern);
            if (match.Success)
            {
                header = Tuple.Create(match.Groups[1].Value, match.Groups[2].Value.Trim());
            }
            if (header == null)
            {
                header = column.Tag as Tuple<string, string>;
            }
            if (header == null)
            {
                return;
            }

            // Only the background and the border are painted by the grid. Both text lines are
            // drawn here, and Handled then suppresses the default header text.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            Color textColor = e.CellStyle.ForeColor.IsEmpty ? grid.ColumnHeadersDefaultCellStyle.ForeColor : e.CellStyle.ForeColor;
            Rectangle bounds = e.CellBounds;
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            using (Font idFont = new Font("Segoe UI", 7.5f, FontStyle.Regular))
            using (Font titleFont = new Font("Segoe UI", 9.25f, FontStyle.Bold))
            {
                // With numbering on, the id goes in a 15 px line at the top in a small font, and
                // the bold title goes below it. With numbering off, only the title is drawn, over
                // nearly the full cell height. The widths never drop below 8 px.
                if (W5210ControlNumbering.Enabled)
                {
                    Rectangle idRect = new Rectangle(bounds.Left + 7, bounds.Top + 4, Math.Max(8, bounds.Width - 14), 15);
                    Rectangle titleRect = new Rectangle(bounds.Left + 7, bounds.Top + 19, Math.Max(8, bounds.Width - 14), Math.Max(18, bounds.Height - 22));
                    TextRenderer.DrawText(e.Graphics, header.Item1, idFont, idRect, textColor, flags);
                    TextRenderer.DrawText(e.Graphics, header.Item2, titleFont, titleRect, textColor, flags);
                }
                else
                {
                    Rectangle titleRect = new Rectangle(bounds.Left + 7, bounds.Top + 4, Math.Max(8, bounds.Width - 14), Math.Max(18, bounds.Height - 8));
                    TextRenderer.DrawText(e.Graphics, header.Item2, titleFont, titleRect, textColor, flags);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns false, with the error from W6100DataSafety, when the file does not pass its
        /// full-backup check. NormalizeLoadedData then runs only on data that loaded successfully.
        /// </summary>
        private bool TryLoadAppData(string path, out AppData loaded, out string error)
        {
            if (!W6100DataSafety.TryLoadVerifiedFullBackup(path, out loaded, out error))
            {
                return false;
            }
            NormalizeLoadedData(loaded);
            return true;
        }
    }
}
