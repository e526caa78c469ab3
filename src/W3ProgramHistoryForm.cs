/*
 * Builds a window that lists program versions as an expandable tree, newest first. The constructor
 * passes fixed version data to AddVersion. AddVersion filters the texts through
 * ContainsForbiddenHistoryText, localizes what remains with W500Localization.ProgramText and hangs
 * category branches under each version node via AddCategory. AddHistoryTreeControls then places
 * the finished tree and a header label on the form. Filtering always checks the raw strings before
 * they are localized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneRia
{
    internal class W3ProgramHistoryForm : Form
    {
        public W3ProgramHistoryForm()
        {
            Text = W500Localization.ProgramText("Programm-Historie (Fortschritte) – MILELOR");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 690);
            MinimumSize = new Size(760, 560);

            TreeView tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.Font = new Font("Segoe UI", 10);
            tree.HideSelection = false;

            // Root nodes appear in call order, so versions must be added newest first to match the
            // header hint. The item texts come from BW0300UiText.T lookups and are localized a
            // second time in AddCategory.
            AddVersion(tree, "MILELOR 1.1.3.0", "12.09.2026", "",
                       BW0300UiText.T("history1113"),
                       new string[] { BW0300UiText.T("history1113Splash"), BW0300UiText.T("historyDemo") },
                       new string[] { BW0300UiText.T("history1113Independent") },
                       new string[] { BW0300UiText.T("historyWindows"), BW0300UiText.T("history1113Documents") });

            AddVersion(tree, "MILELOR 0.3.0.1", "12.09.2026", "",
                       BW0300UiText.T("history0301"),
                       new string[] { BW0300UiText.T("history0301Cases"), BW0300UiText.T("history0301Catalog"), BW0300UiText.T("historyDemo") },
                       new string[] { BW0300UiText.T("history0301Neutral"), BW0300UiText.T("ageclass_pending") },
                       new string[] { BW0300UiText.T("historyWindows"), BW0300UiText.T("historyMigration") });

            AddVersion(tree, "MILELOR 0.3.0.0", "12.09.2026", "",
                       BW0300UiText.T("history0300"),
                       new string[] { BW0300UiText.T("historyCatalog"), BW0300UiText.T("historyDemo") },
                       new string[] { BW0300UiText.T("scope"), BW0300UiText.T("ageclass_pending") },
                       new string[] { BW0300UiText.T("historyWindows"), BW0300UiText.T("historyMigration") });

            // The empty date and time are dropped from the root caption, and the two empty arrays
            // produce no categories, so this version shows only its Technik branch.
            AddVersion(tree, "MILELOR 0.2.0.0", "", "",
                       BW0300UiText.T("history0200"),
                       new string[0],
                       new string[0],
                       new string[] { BW0300UiText.T("historyMigration") });

            AddHistoryTreeControls(tree);
        }

        private void AddHistoryTreeControls(TreeView tree)
        {
            Label lblTop = new Label();
            lblTop.Dock = DockStyle.Top;
            lblTop.Height = 48;
            lblTop.Text = W500Localization.ProgramText("Jede Version lässt sich über das Dreieck aufklappen. Neueste Version zuerst.");
            lblTop.Padding = new Padding(10, 10, 10, 10);
            lblTop.BackColor = Color.FromArgb(241, 245, 249);
            // Adding the fill-docked tree before the top-docked label makes WinForms dock the
            // label first, so the tree takes only the space below it. In the reverse order the
            // label would cover the top of the tree.
            Controls.Add(tree);
            Controls.Add(lblTop);
        }

        /// <summary>
        /// Adds one root node for a version unless its time or summary text is filtered out. In
        /// that case the whole version, categories included, is skipped. Version and date are
        /// neither filtered nor localized.
        /// </summary>
        private void AddVersion(TreeView tree, string version, string date, string time,
                                string summary, string[] newItems, string[] changed, string[] technical)
        {
            if (ContainsForbiddenHistoryText(time) || ContainsForbiddenHistoryText(summary))
            {
                return;
            }

            string loadedTime = W500Localization.ProgramText(time);
            string loadedSummary = W500Localization.ProgramText(summary);

            // The caption is the version, then " · date" and " · time" only when they are not
            // blank, then a line break and the summary. For example, version "V" with blank date
            // and time and summary "S" gives "V\r\nS".
            TreeNode root = new TreeNode(version +
                                         (string.IsNullOrWhiteSpace(date) ? "" : " · " + date) +
                                         (string.IsNullOrWhiteSpace(loadedTime) ? "" : " · " + loadedTime) +
                                         "\r\n" + loadedSummary);
            AddCategory(root, "Neu", newItems);
            AddCategory(root, "Geändert / Sicherheit", changed);
            AddCategory(root, "Technik", technical);
            tree.Nodes.Add(root);
        }

        /// <summary>
        /// Adds a titled child under root that holds the localized items passing the filter; a null
        /// or empty array adds nothing.
        /// </summary>
        private void AddCategory(TreeNode root, string title, string[] items)
        {
            if (items == null || items.Length == 0)
            {
                return;
            }

            TreeNode node = new TreeNode(W500Localization.ProgramText(title));
            foreach (string item in items)
            {
                if (!ContainsForbiddenHistoryText(item))
                {
                    node.Nodes.Add(new TreeNode(W500Localization.ProgramText(item)));
                }
            }

            // A category whose items were all filtered out is left off rather than shown empty.
            if (node.Nodes.Count > 0)
            {
                root.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Returns true when the text, lower-cased with the invariant culture, contains any of the
        /// three phrases. Null, empty or whitespace text never counts as forbidden, so blank times
        /// and summaries pass.
        /// </summary>
        private static bool ContainsForbiddenHistoryText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.ToLowerInvariant();
            return normalized.Contains("abgebroch") ||
                   normalized.Contains("verworfen") ||
                   normalized.Contains("nicht installieren");
        }
    }
}
