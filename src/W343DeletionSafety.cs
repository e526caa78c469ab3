/*
 * Asks the user to confirm a permanent deletion in a modal dialog and reports whether it was
 * confirmed. Confirm stacks a warning, a read-only details box listing the object and its
 * dependents, a prompt and an input field. Each change to the field re-runs IsConfirmed to enable
 * or disable the delete button. Pressing that button checks the word again, sets the dialog result
 * to OK and closes the form, and only an OK result makes Confirm return true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W343 Löschsicherung: every final deletion passes through one dialog that names the object
    /// and its dependent records. The delete button is enabled only while the confirmation word is
    /// typed exactly, so Enter or a stray click cannot delete anything.
    /// </summary>
    internal static class W343DeletionSafety
    {
        /// <summary>
        /// IsConfirmed compares the typed text against this word, and the prompt label quotes it
        /// literally, so changing it here means changing that text too.
        /// </summary>
        public const string ConfirmationWord = "LÖSCHEN";

        /// <summary>
        /// Returns true only when the user typed the confirmation word and pressed the delete
        /// button. Closing, cancelling or Escape return false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string deletedObject, string dependents)
        {
            using (Form form = new Form())
            {
                // A blank or null title falls back to the default caption.
                form.Text = string.IsNullOrWhiteSpace(title) ? "Endgültig löschen" : title;
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.Size = new Size(620, 380);
                form.MinimumSize = new Size(520, 340);
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;

                // Five stacked rows hold the warning, details, prompt, input and buttons; only the
                // details row is sized by percent, so it takes whatever height the fixed 56, 30,
                // 36 and 52 pixel rows leave.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                Label warning = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.DarkRed,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Text = W500Localization.ProgramText("Dieser Vorgang löscht endgültig und kann nicht rückgängig gemacht werden.")
                };
                // A null deletedObject shows as an empty line, and the dependents block with its
                // blank separator line is added only when dependents has visible text.
                TextBox details = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = W500Localization.ProgramText("Zu löschen:") + "\r\n" + (deletedObject ?? "") +
                           (string.IsNullOrWhiteSpace(dependents) ? "" : "\r\n\r\n" + dependents)
                };
                Label prompt = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = W500Localization.ProgramText("Zur Bestätigung bitte LÖSCHEN eintragen:")
                };
                TextBox confirmation = new TextBox { Dock = DockStyle.Fill };

                // Right-to-left flow puts the first added button, cancel, at the right edge and
                // delete to its left.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                Button cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), Width = 150, Height = 38, DialogResult = DialogResult.Cancel };
                // Starts disabled, so the dialog can only be confirmed after the TextChanged
                // handler has seen the word.
                Button delete = new Button { Text = W500Localization.ProgramText("Endgültig löschen"), Width = 190, Height = 38, Enabled = false, ForeColor = Color.DarkRed };
                // The word is compared after trimming and ignoring case, so "löschen " also counts.
                confirmation.TextChanged += delegate { delete.Enabled = IsConfirmed(confirmation.Text); };
                delete.Click += delegate
                {
                    // Checked again at click time, so the result rests on the text actually
                    // present and not only on the button state.
                    if (!IsConfirmed(confirmation.Text)) return;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(delete);

                layout.Controls.Add(warning, 0, 0);
                layout.Controls.Add(details, 0, 1);
                layout.Controls.Add(prompt, 0, 2);
                layout.Controls.Add(confirmation, 0, 3);
                layout.Controls.Add(buttons, 0, 4);
                form.Controls.Add(layout);
                // Only Escape is bound; there is deliberately no accept button.
                form.CancelButton = cancel;
                // Focus goes to the input once the form is visible, so typing starts there rather
                // than on a button.
                form.Shown += delegate { confirmation.Focus(); };
                // Any other result, such as closing the window, counts as not confirmed.
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK;
            }
        }

        internal static bool IsConfirmed(string typed)
        {
            // A null input becomes empty and fails; " Löschen" passes after trimming.
            return string.Equals((typed ?? "").Trim(), ConfirmationWord, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
