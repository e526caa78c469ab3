/*
 * Shows a dialog that lists maintenance actions as rows of a two-column table, each a button with
 * a description beside it, below a label naming the data folder. The actions arrive as delegates
 * from the caller, and only opening the data folder is implemented here. AddAction wraps each
 * delegate in a click handler that reports exceptions in a message box. AddRow appends one
 * fixed-height table row per call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// 9.5 Datenverwaltung: one button per maintenance action. Each button runs the action
    /// MainForm passed in; the actions bring their own confirmations, backups and messages, so
    /// this form only offers them and shows where the data lives.
    /// </summary>
    internal class W3DataManagementForm : Form
    {
        /// <summary>
        /// Used by OpenDataDirectory; the constructor replaces null with an empty string, so it is
        /// never null.
        /// </summary>
        private readonly string dataDirectory;

        public W3DataManagementForm(Action backup, Action restore, Action createDemo, Action deleteDemo, Action reset, Action uninstall, string dataDirectory)
        {
            this.dataDirectory = dataDirectory ?? "";
            Text = "9.5 " + W500Localization.ProgramText("Datenverwaltung");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 640);
            MinimumSize = new Size(620, 560);
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;

            // The first column holds the buttons at a fixed 290 pixels, and the descriptions take
            // the remaining width.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Label folder = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = W500Localization.ProgramText("Datenordner: ") + this.dataDirectory
            };
            // The folder label has no partner control, so AddRow spans it across both columns.
            AddRow(layout, folder, null);
            AddAction(layout, "Datensicherung erstellen", "Sichert den gesamten Datenbestand in eine Sicherungsdatei.", backup);
            AddAction(layout, "Datensicherung wiederherstellen", "Spielt eine vorhandene Sicherung zurück. Vorher wird der aktuelle Stand gesichert.", restore);
            AddAction(layout, "Demodaten anlegen", "Legt eindeutig gekennzeichnete Demo-Vereine, -Schützen und einen Demo-Wettkampf an.", createDemo);
            AddAction(layout, "Demodaten löschen", "Entfernt ausschließlich die gekennzeichneten Demodaten. Echte Daten bleiben erhalten.", deleteDemo);
            AddAction(layout, "Gesamten Datenbestand zurücksetzen", "Löscht alle Wettkämpfe, Schützen und Stammdaten nach Notfallsicherung.", reset);
            // This is the one action defined in this class; a null action from the caller instead
            // yields a disabled button.
            AddAction(layout, "Datenordner öffnen", "Zeigt den Datenordner im Dateimanager.", OpenDataDirectory);
            AddAction(layout, "BW deinstallieren", "Öffnet die Deinstallation. Der Datenordner bleibt erhalten.", uninstall);

            // A final percent-sized row soaks up the spare height, so the 54-pixel action rows
            // stay packed at the top.
            layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button back = new Button { Text = "← " + W500Localization.ProgramText("Zurück"), Width = 180, Height = 40 };
            back.Click += (a, b) => Close();
            bottom.Controls.Add(back);
            // Escape clicks the back button and so closes the form.
            CancelButton = back;

            Controls.Add(layout);
            Controls.Add(bottom);
        }

        /// <summary>
        /// RowCount doubles as the next free row index: the first call fills row 0 and raises
        /// RowCount to 1, and each later call appends one row below.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, Control left, Control right)
        {
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.Controls.Add(left, 0, row);
            if (right != null) layout.Controls.Add(right, 1, row);
            else layout.SetColumnSpan(left, 2);
        }

        private void AddAction(TableLayoutPanel layout, string caption, string description, Action action)
        {
            // The button is enabled only when a delegate was passed, which also keeps the click
            // handler from invoking null.
            Button button = new Button
            {
                Text = W500Localization.ProgramText(caption),
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 6, 10, 6),
                Enabled = action != null
            };
            // An action that fails unexpectedly is reported here instead of closing the form.
            button.Click += delegate
            {
                try { action(); }
                catch (Exception ex)
                {
                    // The caption doubles as the message box title, so the user sees which action
                    // failed.
                    W500Localization.ShowMessage(ex.Message, W500Localization.ProgramText(caption), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            Label text = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = W500Localization.ProgramText(description) };
            AddRow(layout, button, text);
        }

        private void OpenDataDirectory()
        {
            // A blank path or a folder that does not exist gets a warning that shows the path, and
            // no shell call is made.
            if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory))
            {
                W500Localization.ShowMessage(W500Localization.ProgramText("Der Datenordner wurde nicht gefunden.") + "\r\n\r\n" + dataDirectory, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // UseShellExecute lets the shell open the folder path, which shows it in the file
            // manager as the action text says.
            Process.Start(new ProcessStartInfo(dataDirectory) { UseShellExecute = true });
        }
    }
}
