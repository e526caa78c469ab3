/*
 * Shows or hides navigation controls for optional areas according to an ini file in the data
 * folder, and offers a dialog that edits this file and an online update flag. Controls join
 * through RegisterNavigation, which records their route in a weak table and a weak-reference list
 * and sets Visible from the file at once. Show reads the file, presents one check box per optional
 * route, writes the file on Save and then pushes the new visibility to every registered control
 * that is still alive. Registration never keeps a control alive, so closed forms drop out without
 * being unregistered. The file holds a "Hidden=" comma list and an "OnlineUpdates=" value of 1 or
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W1101: optional menus and the wish for online updates. Menus for the optional areas can be
    /// hidden; hiding changes no data or activation, and the basic areas (editing, backup, help,
    /// settings) are never hidden. The choice is stored per data folder in oberflaeche-w1101.ini.
    /// </summary>
    internal static class W1101UiSettings
    {
        /// <summary>
        /// The file name is joined to the data folder chosen in SettingsFile, so each data folder
        /// keeps its own choice.
        /// </summary>
        private const string FileName = "oberflaeche-w1101.ini";

        /// <summary>The optional areas, in the order of the settings page (W1101Text "Route." keys).</summary>
        private static readonly string[] OptionalRoutes = { "mobile", "external", "development", "catalog", "free-disciplines", "invitations", "certificates", "club-directory" };

        /// <summary>
        /// The route is wrapped in a class because ConditionalWeakTable needs a reference type as
        /// its value.
        /// </summary>
        private sealed class Registration
        {
            /// <summary>
            /// Holds the route as given, with null turned into "". IsVisible compares it
            /// case-insensitively.
            /// </summary>
            public string Route;
        }

        /// <summary>
        /// Gate guards only the Registered list. Routes is used outside the lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Weak references let registered controls be collected. Dead entries are pruned on every
        /// registration and every apply, so the list does not grow with closed forms.
        /// </summary>
        private static readonly List<WeakReference> Registered = new List<WeakReference>();
        /// <summary>
        /// Maps a control to its route without keeping the control alive. The entry disappears
        /// together with the control.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Registration> Routes = new ConditionalWeakTable<Control, Registration>();

        /// <summary>A button with the W1101Text label for key, in the current language.</summary>
        internal static Button NewButton(string key)
        {
            // The label is taken from W1101Text once at creation. AutoSize with a 120 × 36 minimum
            // lets longer translations widen the button.
            return new Button
            {
                Text = W1101Text.T(key), AutoSize = true, MinimumSize = new Size(120, 36),
                Margin = new Padding(5), Padding = new Padding(8, 2, 8, 2), Tag = "NO_LOCALIZE"
            };
        }

        /// <summary>
        /// Shows or hides a navigation control by the stored choice for its route and keeps it
        /// following later changes. Routes that are not optional always stay visible.
        /// </summary>
        internal static void RegisterNavigation(Control control, string route)
        {
            // Null or disposed controls are ignored, so nothing is stored for them.
            if (control == null || control.IsDisposed) return;
            // ConditionalWeakTable.Add throws on a key it already holds. Removing the key first
            // lets a control be registered again with a new route.
            Routes.Remove(control);
            Routes.Add(control, new Registration { Route = route ?? "" });
            lock (Gate)
            {
                Registered.RemoveAll(x => !x.IsAlive);
                Registered.Add(new WeakReference(control));
            }
            // The file is read again on every registration with no cache, so a control shows the
            // choice stored at the time of the call.
            control.Visible = IsVisible(route, ReadHidden(SettingsFile));
        }

        private static bool IsVisible(string route, ICollection<string> hidden)
        {
            // A route is hidden only when it is both optional and listed. For example, "catalog"
            // with Hidden {"Catalog"} is hidden, while "help" stays visible even if the file lists
            // it.
            return !OptionalRoutes.Contains(route, StringComparer.OrdinalIgnoreCase) || !hidden.Contains(route, StringComparer.OrdinalIgnoreCase);
        }

        private static string SettingsFile
        {
            get
            {
                // An empty DataDirectory falls back to the data root from W1703DataSeparation.
                string folder = string.IsNullOrEmpty(W500Localization.DataDirectory)
                    ? W1703DataSeparation.DataRoot(W400Edition.DataSubfolder) : W500Localization.DataDirectory;
                return Path.Combine(folder, FileName);
            }
        }

        private static HashSet<string> ReadHidden(string file)
        {
            HashSet<string> hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every Hidden line counts, and later lines add to earlier ones. For example, "Hidden=
            // mobile, ,catalog" gives {mobile, catalog}.
            foreach (KeyValuePair<string, string> pair in Read(file))
                if (pair.Key.Equals("Hidden", StringComparison.OrdinalIgnoreCase))
                    foreach (string route in pair.Value.Split(','))
                        if (route.Trim().Length > 0) hidden.Add(route.Trim());
            return hidden;
        }

        private static bool ReadOnlineUpdates(string file)
        {
            // Only the value "1" after trimming turns updates on. "true", "yes" or a missing key
            // all count as off.
            return Read(file).Any(x => x.Key.Equals("OnlineUpdates", StringComparison.OrdinalIgnoreCase) && x.Value.Trim() == "1");
        }

        /// <summary>A missing or unreadable file gives the defaults: all menus shown, updates off.</summary>
        private static List<KeyValuePair<string, string>> Read(string file)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            // Only I/O and access errors are caught. ReadAllLines then adds nothing, so the caller
            // gets the defaults: all menus shown and updates off.
            try
            {
                if (!File.Exists(file)) return result;
                foreach (string line in File.ReadAllLines(file))
                {
                    // Lines without "=" or starting with "=" are skipped. Keys are trimmed but
                    // values are not, so each reader trims its own value.
                    int eq = line.IndexOf('=');
                    if (eq > 0) result.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1)));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>Writes the choice through a temporary file, so a failed write keeps the old one.</summary>
        private static void Write(string file, IEnumerable<string> hidden, bool onlineUpdates)
        {
            // Creates the folder on the first save so that writing the temporary file can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + ".tmp";
            File.WriteAllText(temp,
                "Hidden=" + string.Join(",", hidden.ToArray()) + Environment.NewLine +
                "OnlineUpdates=" + (onlineUpdates ? "1" : "0") + Environment.NewLine, new UTF8Encoding(false));
            // File.Move does not overwrite an existing target, so the old file is deleted first. A
            // failure while writing the temporary file leaves the old file untouched.
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }

        private static void ApplyToRegistered(ICollection<string> hidden)
        {
            List<Control> controls;
            // The live controls are copied under the lock, and Visible is set outside it, so the
            // lock is not held during UI work.
            lock (Gate)
            {
                Registered.RemoveAll(x => !x.IsAlive);
                controls = Registered.Select(x => x.Target as Control).Where(x => x != null && !x.IsDisposed).ToList();
            }
            foreach (Control control in controls)
            {
                Registration registration;
                // Controls without a Routes entry are skipped.
                if (Routes.TryGetValue(control, out registration)) control.Visible = IsVisible(registration.Route, hidden);
            }
        }

        /// <summary>
        /// The settings page: one check box per optional menu, the online update wish, and Save,
        /// Cancel, Restore defaults and Show all. Saving applies the choice to every registered
        /// menu at once.
        /// </summary>
        internal static void Show(IWin32Window owner)
        {
            // The path and the current values are read once. Save writes to this path, and the
            // remembered updates value lets Save detect a switch from off to on.
            string file = SettingsFile;
            HashSet<string> hidden = ReadHidden(file);
            bool updates = ReadOnlineUpdates(file);
            using (Form form = new Form
            {
                Text = W1101Text.T("UiSettings"), StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(720, 560), MinimumSize = new Size(560, 460),
                AutoScaleMode = AutoScaleMode.Dpi, MinimizeBox = false, MaximizeBox = false, Tag = "NO_LOCALIZE"
            })
            {
                // The four rows are the hint, the scrolling list that takes the remaining height,
                // the online box and a fixed 56-pixel button row.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
                root.Controls.Add(new Label { Text = W1101Text.T("NavigationHint"), AutoSize = true, MaximumSize = new Size(680, 0), Margin = new Padding(3, 3, 3, 12) }, 0, 0);
                FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
                List<CheckBox> boxes = new List<CheckBox>();
                foreach (string route in OptionalRoutes)
                {
                    // Tag carries the route key that Save reads back. A checked box means the menu
                    // is shown.
                    CheckBox box = new CheckBox { Text = W1101Text.T("Route." + route), Tag = route, AutoSize = true, Checked = !hidden.Contains(route), Margin = new Padding(3, 4, 3, 4) };
                    boxes.Add(box);
                    list.Controls.Add(box);
                }
                root.Controls.Add(list, 0, 1);
                CheckBox online = new CheckBox { Text = W1101Text.T("OnlineUpdates"), AutoSize = true, Checked = updates, Margin = new Padding(3, 12, 3, 6) };
                root.Controls.Add(online, 0, 2);
                // RightToLeft places the first added button, Cancel, at the far right.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                Button cancel = NewButton("Cancel");
                cancel.DialogResult = DialogResult.Cancel;
                Button save = NewButton("Save");
                Button defaults = NewButton("Defaults");
                Button showAll = NewButton("ShowAll");
                // Show all only checks the menu boxes, while Defaults also clears the online box.
                // Neither button saves until Save is pressed.
                showAll.Click += delegate { foreach (CheckBox box in boxes) box.Checked = true; };
                defaults.Click += delegate { foreach (CheckBox box in boxes) box.Checked = true; online.Checked = false; };
                save.Click += delegate
                {
                    // The hidden list comes from the unchecked boxes in OptionalRoutes order.
                    List<string> newHidden = boxes.Where(x => !x.Checked).Select(x => (string)x.Tag).ToList();
                    try
                    {
                        Write(file, newHidden, online.Checked);
                    }
                    catch (Exception ex)
                    {
                        // If writing fails, the dialog stays open and no control changes.
                        MessageBox.Show(form, W1101Text.T("SaveFailed") + Environment.NewLine + Environment.NewLine + ex.Message,
                            W1101Text.T("UiSettings"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Visibility is applied only after the file was written successfully.
                    ApplyToRegistered(newHidden);
                    // The notice appears only when updates go from off to on, not when they stay
                    // on.
                    if (online.Checked && !updates)
                        MessageBox.Show(form, W1101Text.T("UpdatesPrepared"), W1101Text.T("UiSettings"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting DialogResult closes the modal dialog.
                    form.DialogResult = DialogResult.OK;
                };
                buttons.Controls.AddRange(new Control[] { cancel, save, defaults, showAll });
                root.Controls.Add(buttons, 0, 3);
                form.Controls.Add(root);
                // Escape triggers Cancel, whose DialogResult closes the dialog without saving.
                form.CancelButton = cancel;
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }
    }
}
