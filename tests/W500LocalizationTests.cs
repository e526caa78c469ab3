/*
 * Language and theme are process-wide state, and these tests check how changing them reaches the
 * program. The language tests show that SetLanguage raises LanguageChanged, that lookups take
 * German text as the key and hand it back as German through Canonical, and that Apply rewrites an
 * open form's texts and combo items. The theme test checks that SetTheme recolours a form that is
 * already shown while keeping colours a control set itself. Every test resets language index 0 and
 * theme 0 in its finally block, and the collection runs apart from the others so no other test
 * sees a half-switched state.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// Language and theme are process-wide, so these tests run alone and restore German and the
    /// first theme afterwards.
    /// </summary>
    [CollectionDefinition("W500 global UI state", DisableParallelization = true)]
    public class W500GlobalUiState { }

    [Collection("W500 global UI state")]
    public class W500LocalizationTests
    {
        [Fact]
        public void SwitchingLanguageChangesProgramTextsAndFallsBackToGerman()
        {
            // Counts LanguageChanged events. The calls run 2, then 1, then 99 (held at the last
            // index), then the current index again, which gives 3. Index 4 is used below, so the
            // last index is not 1, and the fourth call must raise nothing when the index does not
            // change.
            int raised = 0;
            System.EventHandler handler = delegate { raised++; };
            W500Localization.LanguageChanged += handler;
            try
            {
                // Index 2 is English, with language code "en" and document suffix "EN".
                W500Localization.SetLanguage(2);
                Assert.Equal(1, raised);
                Assert.Equal("en", W500Localization.CurrentLanguage);
                Assert.Equal("EN", W500Localization.CurrentDocumentSuffix);
                // First-commit callers read the language themselves.
                Assert.Equal("Save", W1101Text.T("Save"));
                Assert.Equal("Intro", BW1131StartupOptions.Text(BW1131StartupOption.OpenWinLuxOptionsWindow));
                // German text as key, with control number and trailing colon kept.
                Assert.Equal("BW-00.90 Close", W500Localization.T("BW-00.90 Schließen"));
                // The trailing colon is kept: "Schließen:" is looked up as "Schließen" and comes
                // back as "Close:".
                Assert.Equal("Close:", W500Localization.ProgramText("Schließen:"));
                // Nothing holds this text: German stays.
                Assert.Equal("Kein Tisch kennt diesen Satz.", W500Localization.ProgramText("Kein Tisch kennt diesen Satz."));
                // Only the value after the label is translated here, so "Sportgeräteart:" stays
                // German while "Blankbogen" becomes "Barebow".
                Assert.Equal("Sportgeräteart: Barebow", W500Localization.ProfileSummaryText("Sportgeräteart: Blankbogen"));

                W500Localization.SetLanguage(1);
                Assert.Equal("Действительно завершить работу?", W500Localization.ProgramText("Wirklich beenden?"));
                // Canonical maps translated text back to its German key, so values shown in one
                // language can still be stored in German.
                Assert.Equal("Wirklich beenden?", W500Localization.Canonical("Действительно завершить работу?"));

                // An index past the end is held at the last language, LanguageCount - 1.
                W500Localization.SetLanguage(99);
                Assert.Equal(W500Localization.LanguageCount - 1, W500Localization.CurrentIndex);
                W500Localization.SetLanguage(W500Localization.CurrentIndex);
                Assert.Equal(3, raised);
            }
            finally
            {
                W500Localization.LanguageChanged -= handler;
                // The handler is removed first, so that resetting to German for the other tests no
                // longer touches the counter.
                W500Localization.SetLanguage(0);
            }
        }

        [Fact]
        public void ApplySwitchesAFormBetweenLanguagesAndCanonicalReadsComboValuesBack()
        {
            using (Form form = new Form { Text = "Schließen" })
            {
                // The control number prefix "BW-01.80 " stays as it is, and only the text after it
                // is translated.
                Label label = new Label { Text = "BW-01.80 Speichern" };
                // The tag NO_LOCALIZE;NO_NUMBER makes Apply leave this label alone in every
                // language.
                Label fixedLabel = new Label { Text = "Speichern", Tag = "NO_LOCALIZE;NO_NUMBER" };
                ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(new object[] { "Abbrechen", "Speichern" });
                // The selection is checked after the items are replaced, so the index, not the
                // text, must survive Apply.
                combo.SelectedIndex = 1;
                form.Controls.AddRange(new Control[] { label, fixedLabel, combo });
                try
                {
                    // Index 4 is French.
                    W500Localization.SetLanguage(4);
                    W500Localization.Apply(form);
                    Assert.Equal("Fermer", form.Text);
                    Assert.Equal("BW-01.80 Enregistrer", label.Text);
                    Assert.Equal("Speichern", fixedLabel.Text);
                    Assert.Equal(1, combo.SelectedIndex);
                    Assert.Equal("Enregistrer", combo.Text);
                    // What the program stores is the German value.
                    Assert.Equal("Speichern", W500Localization.Canonical(combo.Text));

                    // Text set by code after the first pass becomes the new source.
                    label.Text = "Abbrechen";
                    // Going from French straight to English gives "Close" and not a translation of
                    // "Fermer", so Apply works from the German source it recorded and not from the
                    // text currently shown.
                    W500Localization.SetLanguage(2);
                    W500Localization.Apply(form);
                    Assert.Equal("Close", form.Text);
                    Assert.Equal("Cancel", label.Text);
                    Assert.Equal("Save", combo.Text);

                    W500Localization.SetLanguage(0);
                    W500Localization.Apply(form);
                    Assert.Equal("Schließen", form.Text);
                    Assert.Equal("Abbrechen", label.Text);
                    // Back in German, the combo items themselves hold the German strings again,
                    // not just the shown text.
                    Assert.Equal("Speichern", combo.Items[1]);
                }
                finally
                {
                    W500Localization.SetLanguage(0);
                }
            }
        }

        [Fact]
        public void ThemeChangeReachesAnOpenFormAndKeepsColoursSetOnPurpose()
        {
            // Manual placement and no taskbar entry let the form be shown briefly during the test.
            using (Form form = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(300, 200) })
            {
                Panel panel = new Panel { Dock = DockStyle.Fill };
                Button button = new Button { Text = "OK" };
                // An explicit ForeColor counts as a colour set on purpose, and neither theme may
                // overwrite it.
                Label custom = new Label { Text = "x", ForeColor = Color.FromArgb(1, 2, 3) };
                panel.Controls.AddRange(new Control[] { button, custom });
                form.Controls.Add(panel);
                try
                {
                    // The first theme is set before Show, so the switch to index 3 happens while
                    // the form is open and has to reach it.
                    W400ThemeManager.SetTheme(0);
                    form.Show();
                    W400ThemeManager.SetTheme(3);
                    W400ThemeManager.ThemeDefinition dark = W400ThemeManager.DefinitionAt(3);
                    Assert.Equal("Anthrazit", W400ThemeManager.Current.Name);
                    Assert.Equal(dark.Background.ToArgb(), form.BackColor.ToArgb());
                    Assert.Equal(dark.Background.ToArgb(), panel.BackColor.ToArgb());
                    // Buttons take SurfaceAlt as background and the theme's Text colour as
                    // foreground, while the form and the docked panel take Background.
                    Assert.Equal(dark.SurfaceAlt.ToArgb(), button.BackColor.ToArgb());
                    Assert.Equal(dark.Text.ToArgb(), button.ForeColor.ToArgb());
                    Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), custom.ForeColor.ToArgb());

                    // Back to the first theme: every role follows, the own colour still stays.
                    W400ThemeManager.SetTheme(0);
                    W400ThemeManager.ThemeDefinition green = W400ThemeManager.DefinitionAt(0);
                    Assert.Equal(green.Background.ToArgb(), form.BackColor.ToArgb());
                    Assert.Equal(green.SurfaceAlt.ToArgb(), button.BackColor.ToArgb());
                    Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), custom.ForeColor.ToArgb());
                }
                finally
                {
                    // The theme is restored before the form closes, so the restore goes through
                    // the same open-form path as the switch.
                    W400ThemeManager.SetTheme(0);
                    form.Close();
                }
            }
        }
    }
}
