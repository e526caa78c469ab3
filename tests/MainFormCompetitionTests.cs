/*
 * Drives MainForm through reflection the way its buttons do, on a single-station setup: it starts
 * a competition with the smallest scored DSB catalogue profile and enters participants with series
 * values. It then checks the ranking and shared places, the refusal of an out-of-range series, and
 * the casebook entry written when a saved result is corrected. Call and Get reach private members
 * by name. WithDialogs runs each action under a UI timer that records every modal dialog's title
 * and message, then either lets a callback fill the dialog in or closes it. NewForm has to run
 * before anything else so that the multi-user state exists when MainForm is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// Competition screen through MainForm as the buttons call it: a new competition with a
    /// catalogue discipline, participants with series, the ranking, the series limit and the KRH
    /// log entry for a correction after saving. Modal dialogs (message boxes, the KRH correction
    /// dialog) are answered by a bounded UI timer.
    /// </summary>
    [Collection("MainForm")]
    public class MainFormCompetitionTests
    {
        /// <summary>
        /// Only instance members of any visibility are matched; static members of MainForm are not
        /// found through this mask.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        internal static object Call(MainForm form, string name, params object[] args)
        {
            // Matches by name and argument count, so two overloads with the same count make Single
            // throw. An invocation failure rethrows the form's own exception with its original
            // stack, so the tests see that exception instead of TargetInvocationException.
            MethodInfo method = typeof(MainForm).GetMethods(Any).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return method.Invoke(form, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// A missing field name gives a null FieldInfo and so a NullReferenceException, and a wrong
        /// T gives an InvalidCastException.
        /// </summary>
        internal static T Get<T>(MainForm form, string field) { return (T)typeof(MainForm).GetField(field, Any).GetValue(form); }

        /// <summary>
        /// Raises SelectionChangeCommitted, as a user's choice in the list does.
        /// </summary>
        private static void Choose(ComboBox combo, string text)
        {
            // The assertion catches text the combo did not accept, for example a value that
            // matches none of its items when the list allows only its own entries.
            combo.Text = text;
            Assert.Equal(text, combo.Text);
            // Setting Text in code does not raise SelectionChangeCommitted, so the protected
            // handler is invoked directly to run the form's reaction to a user choice.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", Any).Invoke(combo, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Answers every modal form other than the main form while an action runs: answer returns
        /// true when it handled the form, otherwise the form is closed. Gives up after 20 s.
        /// </summary>
        internal static List<string> WithDialogs(MainForm form, Action action, Func<Form, bool> answer)
        {
            var seen = new List<string>();
            var watch = Stopwatch.StartNew();
            // A Windows Forms timer ticks on the UI thread, and a modal dialog runs its own
            // message loop, so ticks keep firing while action is blocked inside ShowDialog.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The list is copied first because closing a form changes
                    // Application.OpenForms. With a null form, as in NewForm, every visible modal
                    // form is handled.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => x != form && x.Visible && x.Modal).ToList())
                    {
                        string text = open.Text + DialogMessage(open);
                        // A dialog that stays open over several ticks is recorded once, because
                        // only a change from the last recorded text adds an entry.
                        if (seen.Count == 0 || seen[seen.Count - 1] != text) seen.Add(text);
                        // No callback, a callback that returns false, or more than 20 s since the
                        // start all close the dialog, so a forgotten message box cannot hang the
                        // test.
                        if (watch.Elapsed > TimeSpan.FromSeconds(20) || answer == null || !answer(open)) open.Close();
                    }
                };
                timer.Start();
                action();
                timer.Stop();
            }
            return seen;
        }

        /// <summary>
        /// The message of a message box (Mono keeps it in a private field of its form), for the
        /// assertion output.
        /// </summary>
        private static string DialogMessage(Form open)
        {
            FieldInfo field = open.GetType().GetField("msgbox_text", Any);
            // Forms without that field, such as the correction dialog, add nothing, and the
            // recorded entry is just the window title.
            return field == null ? "" : ": " + field.GetValue(open);
        }

        /// <summary>
        /// Single station, as chosen in the network settings: a fresh installation is configured
        /// as server, and without the dashboard starting that role MainForm refuses to load data.
        /// </summary>
        internal static MainForm NewForm()
        {
            string subfolder = W1703EditionConfig.DataSubfolder;
            // Both data files come from the edition's data subfolder, so the form loads the same
            // files the edition would use.
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(subfolder), W1703DataSeparation.SharedFile(subfolder));
            string message;
            // On failure the message returned by SetServerEnabled becomes the assertion text.
            Assert.True(W6100MultiUser.SetServerEnabled(false, out message), message);
            MainForm form = null;
            List<string> dialogs = WithDialogs(null, () => form = new MainForm(), null);
            // Any dialog during construction, such as a refusal to load data, fails the test and
            // lists every title and message seen.
            Assert.True(dialogs.Count == 0, string.Join(Environment.NewLine, dialogs));
            return form;
        }

        /// <summary>
        /// Walks the control tree depth-first, yielding each parent before its children.
        /// </summary>
        internal static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>
        /// New competition in 2027 with the smallest scored DSB catalogue profile, chosen through
        /// the federation, weapon type and discipline combos.
        /// </summary>
        internal static DisciplineProfile StartCatalogueCompetition(MainForm form)
        {
            Call(form, "NewCompetition", false);
            // Keeps selectable DSB profiles that have numeric scoring and a single distance, then
            // takes the one with the fewest shots overall, with Code breaking ties. First throws
            // if no such profile exists.
            DisciplineProfile profile = Get<Dictionary<string, DisciplineProfile>>(form, "disciplines").Values
                .Where(x => x.Selectable && x.Federation == "DSB" && x.HasNumericScoring && string.IsNullOrEmpty(x.Distance) == false && !x.Distance.Contains("/"))
                .OrderBy(x => x.SeriesCount * x.ShotsPerSeries).ThenBy(x => x.Code).First();
            Get<DateTimePicker>(form, "dtCompetition").Value = new DateTime(2027, 3, 6);
            Get<TextBox>(form, "txtCompetitionName").Text = "Frühjahrspokal 2027";
            Get<TextBox>(form, "txtDirector").Text = "Anna Richter";
            Get<ComboBox>(form, "cmbHostClub").Text = "BSV Nordheide";
            Choose(Get<ComboBox>(form, "cmbFederation"), "DSB");
            Choose(Get<ComboBox>(form, "cmbWeaponType"), profile.WeaponType);
            Choose(Get<ComboBox>(form, "cmbDiscipline"), profile.SelectionText);
            // Choosing the discipline has to fill in the series count and the distance from the
            // profile, and these two checks prove that the combo chain reached it.
            Assert.Equal(profile.SeriesCount, (int)Get<NumericUpDown>(form, "numSeriesCount").Value);
            Assert.Equal(profile.Distance, Get<ComboBox>(form, "cmbDistance").Text);
            return profile;
        }

        private static void EnterParticipant(MainForm form, string start, string first, string last, IEnumerable<decimal> series)
        {
            Get<TextBox>(form, "txtStartNumber").Text = start;
            Get<TextBox>(form, "txtFirstName").Text = first;
            Get<TextBox>(form, "txtLastName").Text = last;
            Get<ComboBox>(form, "cmbParticipantClub").Text = "BSV Nordheide";
            List<decimal> values = series.ToList();
            List<TextBox> inputs = Get<List<TextBox>>(form, "seriesValueInputs");
            Assert.Equal(values.Count, inputs.Count);
            // Values are written with the invariant culture, so a fractional maximum appears with
            // a dot. The assertion above requires exactly one value per series input.
            for (int i = 0; i < inputs.Count; i++) inputs[i].Text = values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The highest value one series can take, for example 10 shots at 10.9 give 109.
        /// </summary>
        private static decimal SeriesMaximum(DisciplineProfile p) { return p.ShotsPerSeries * p.MaxPerShot; }

        [Fact]
        public void NewCatalogueCompetitionRanksParticipantsByTotalAndMarksTies()
        {
            using (var form = NewForm())
            {
                DisciplineProfile profile = StartCatalogueCompetition(form);
                decimal max = SeriesMaximum(profile);
                List<string> dialogs = WithDialogs(form, delegate
                {
                    // Lena scores one below the maximum in every series and Jonas scores the
                    // maximum, so Jonas must rank first with SeriesCount × max.
                    EnterParticipant(form, "1", "Lena", "Albers", Enumerable.Repeat(max - 1, profile.SeriesCount));
                    Call(form, "AddParticipant");
                    EnterParticipant(form, "2", "Jonas", "Brandt", Enumerable.Repeat(max, profile.SeriesCount));
                    Call(form, "AddParticipant");
                }, null);
                Assert.Empty(dialogs);

                CompetitionRecord current = Get<CompetitionRecord>(form, "current");
                Assert.Equal(profile.Code, current.DisciplineCode);
                Assert.Equal(profile.BowRuleKey, current.BowRuleKey);
                List<RankedRow> ranking = (List<RankedRow>)Call(form, "BuildRanking");
                Assert.Equal(new[] { "2", "1" }, ranking.Select(x => x.StartNumber));
                Assert.Equal(new[] { 1, 2 }, ranking.Select(x => x.Place));
                Assert.Equal(profile.SeriesCount * max, ranking[0].Total);

                // A third archer with the same total shares place 1; the next place is 3.
                WithDialogs(form, delegate
                {
                    EnterParticipant(form, "3", "Mia", "Claasen", Enumerable.Repeat(max, profile.SeriesCount));
                    Call(form, "AddParticipant");
                }, null);
                ranking = (List<RankedRow>)Call(form, "BuildRanking");
                // Equal totals share a place and the following place is skipped, which gives 1, 1,
                // 3 and not 1, 1, 2.
                Assert.Equal(new[] { 1, 1, 3 }, ranking.Select(x => x.Place));
                // The order inside the tie is not checked, so the start numbers are sorted before
                // comparing.
                Assert.Equal(new[] { "2", "3" }, ranking.Take(2).Select(x => x.StartNumber).OrderBy(x => x));
                Assert.Contains(BW0300UiText.T("tie"), ranking[0].Decision);
                Assert.DoesNotContain(BW0300UiText.T("tie"), ranking[2].Decision);

                // The next new competition starts without this discipline's profile summary.
                Call(form, "NewCompetition", false);
                // ProfileSummary must be reset by NewCompetition and not kept from the previous
                // discipline.
                Assert.Equal("", Get<CompetitionRecord>(form, "current").ProfileSummary);
            }
        }

        [Fact]
        public void SeriesValueAboveDisciplineMaximumIsRefused()
        {
            using (var form = NewForm())
            {
                DisciplineProfile profile = StartCatalogueCompetition(form);
                decimal max = SeriesMaximum(profile);
                List<decimal> series = Enumerable.Repeat(max, profile.SeriesCount).ToList();
                // Only the first series exceeds the limit by one, so the expected message names
                // series 1 and the range up to max.
                series[0] = max + 1;
                List<string> dialogs = WithDialogs(form, delegate
                {
                    EnterParticipant(form, "7", "Paul", "Dreyer", series);
                    Call(form, "AddParticipant");
                }, null);
                // Assert.Single also requires that exactly one dialog appeared.
                Assert.Contains("Serie 1 muss zwischen 0 und " + max.ToString("0.##"), Assert.Single(dialogs));
                // The refused entry must not have added a participant.
                Assert.Empty(Get<CompetitionRecord>(form, "current").Participants);
            }
        }

        [Fact]
        public void CorrectionAfterSavingWritesKrhCorrectionEntry()
        {
            using (var form = NewForm())
            {
                DisciplineProfile profile = StartCatalogueCompetition(form);
                decimal max = SeriesMaximum(profile);
                WithDialogs(form, delegate
                {
                    EnterParticipant(form, "1", "Lena", "Albers", Enumerable.Repeat(max - 1, profile.SeriesCount));
                    Call(form, "AddParticipant");
                    Call(form, "SaveCurrentCompetition");
                }, null);
                CompetitionRecord saved = Get<CompetitionRecord>(form, "current");
                ParticipantResult lena = saved.Participants.Single();
                // The count before correcting allows an exact check of one new entry, whatever
                // saving wrote itself.
                int before = saved.KrhCasebook.Entries.Count;

                Call(form, "W1805LoadParticipantToFields", lena);
                // Raises series 1 from max − 1 to max, so the change comes after saving and needs
                // a recorded reason.
                Get<List<TextBox>>(form, "seriesValueInputs")[0].Text = max.ToString(System.Globalization.CultureInfo.InvariantCulture);
                List<string> dialogs = WithDialogs(form, () => Call(form, "UpdateParticipant"), dialog =>
                {
                    // Only the correction dialog is filled in (reason text, confirmation and
                    // save); any other dialog is closed by WithDialogs and would make the
                    // assertion below fail.
                    if (dialog.Text != BW0300KrhText.T("correctionTitle")) return false;
                    List<Control> controls = All(dialog).ToList();
                    controls.OfType<TextBox>().First(x => x.Multiline).Text = "Schreibfehler auf dem Trefferzettel, Serie 1";
                    controls.OfType<CheckBox>().Single(x => x.Text == BW0300KrhText.T("confirmDecision")).Checked = true;
                    controls.OfType<Button>().Single(x => x.Text == BW0300KrhText.T("save")).PerformClick();
                    return true;
                });
                // The correction dialog must be the only dialog shown during the update.
                Assert.Equal(new[] { BW0300KrhText.T("correctionTitle") }, dialogs);

                CompetitionRecord corrected = Get<CompetitionRecord>(form, "current");
                Assert.Equal(before + 1, corrected.KrhCasebook.Entries.Count);
                BW0300KrhEntry entry = corrected.KrhCasebook.Entries.Last();
                Assert.Equal(BW0300KrhKind.Correction, entry.Kind);
                Assert.Equal(lena.Id, entry.ParticipantId);
                // The actor is the director entered in StartCatalogueCompetition.
                Assert.Equal("Anna Richter", entry.Actor);
                Assert.True(entry.Confirmed);
                ParticipantResult after = corrected.Participants.Single();
                // Series 1 gains one point and the rest stay at max − 1. With 3 series and max
                // 100, 300 − 3 + 1 = 298.
                Assert.Equal(profile.SeriesCount * max - profile.SeriesCount + 1, after.Total);
                // The casebook's detail view shows the new value decoded: total and series.
                string shown = (string)Call(form, "KrhEntryText", entry);
                // The detail text has to show the invariant-culture total and series list of the
                // corrected participant.
                Assert.Contains(BW0300KrhText.T("total") + ": " + after.CalculatedTotal.ToString(CultureInfo.InvariantCulture), shown);
                Assert.Contains(BW0300KrhText.T("seriesValues") + ": " + string.Join(",", after.SeriesValues.Select(x => x.ToString(CultureInfo.InvariantCulture))), shown);
                // The whole casebook, now holding the new correction entry, is finally checked by
                // the casebook's own validation.
                BW0300KrhCore.ValidateCasebook(corrected);
            }
        }
    }
}
