/*
 * Builds the tab page for entering and printing one certificate by hand, together with the helpers
 * behind it: club-location lookup, discipline text, logo path resolution, body texts stored per
 * document type, and a dialog that edits place-range text rules. The page fills its fields from
 * `current` and `data`, and its handlers read the controls only when a button is clicked. Preview
 * and print wrap the field values in one CertificatePrintItem and pass it to
 * CreateCertificateDocument, which draws one page per item. Body texts live in four
 * `data.Settings` fields chosen by the canonical document type; each accessor creates default
 * settings if needed and calls Normalize first, and changes are written through SaveData.
 */
using System;
using System.Linq;

namespace ZenneRia
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns a page whose controls are captured by the handler closures, so preview and print
        /// always use the values on screen at click time. When `current` is null, the fields start
        /// empty and the date is today's. The back button closes `owner`, and `owner` is also the
        /// parent for the image pickers and the print dialogs.
        /// </summary>
        private System.Windows.Forms.TabPage BuildManualCertificatePage( System.Windows.Forms.Form owner )
        {
            var page = new System.Windows.Forms.TabPage( "MILELOR-10-02-00 Einzelurkunde manuell" );
            var outer = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true };

            // Rows 0–12 have fixed heights and row 13, the body text, takes all remaining height.
            // Together that makes the 14 rows declared here.
            var table = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 2, RowCount = 14, Padding = new System.Windows.Forms.Padding( 14 ) };
            table.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 210 ) );
            table.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Percent, 100 ) );
            // Rows 10 and 11 hold the image pickers and are 52 px high. All other fixed rows are
            // 42 px, so the 13 fixed rows total 11 × 42 + 2 × 52 = 566 px.
            for ( int r = 0; r < 13; r++ ) table.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, ( r == 10 || r == 11 ) ? 52 : 42 ) );
            table.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 100 ) );

            var type = NewCombo();
            type.Items.AddRange( new object[] { "Urkunde", "Teilnahmebescheinigung", "Siegerurkunde", "Mannschaftsurkunde" } );
            type.SelectedIndex = 0;
            var recipient = NewText();
            var club = NewText();
            club.Text = current == null ? "" : current.HostClub;
            var clubLocation = NewText();
            // The club location is looked up once from the club directory. The handler below
            // overwrites it only when the lookup finds a city, so a location typed by hand
            // survives while the club name is edited to one that is not in the directory.
            clubLocation.Text = GetClubLocation( club.Text );
            club.TextChanged += delegate
            {
                string location = GetClubLocation( club.Text );
                if ( !string.IsNullOrWhiteSpace( location ) ) clubLocation.Text = location;
            };
            var competition = NewText();
            competition.Text = current == null ? "" : current.Name;
            var discipline = NewText();
            discipline.Text = GetCurrentCertificateDisciplineText();
            var result = NewText();
            var place = NewText();
            var location = NewText();
            location.Text = current == null ? "" : current.Location;
            var date = NewText();
            // The date is kept as display text in dd.MM.yyyy form and is printed exactly as typed;
            // it is never parsed back.
            date.Text = current == null ? DateTime.Today.ToString( "dd.MM.yyyy" ) : current.Date.ToString( "dd.MM.yyyy" );
            var leftImage = NewText();
            var rightImage = NewText();
            // The paths are loaded before the persistence handlers are attached, so filling the
            // boxes here does not write the selection back to the settings.
            LoadCertificateLogoPaths( leftImage, rightImage );
            AttachCertificateLogoPersistence( leftImage, rightImage );
            var signer = NewText();
            // A placeholder director is shown as a localized prompt. At print time, any signer
            // text that IsDirectorPlaceholder accepts is printed as an empty signer.
            signer.Text = current == null ? "" : ( IsDirectorPlaceholder( current.Director ) ? W500Localization.ProgramText( "Bitte eingeben" ) : current.Director );
            // The body starts with the saved "Urkunde" text, which matches SelectedIndex 0 above.
            var body = new System.Windows.Forms.TextBox { Dock = System.Windows.Forms.DockStyle.Fill, Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Text = GetSavedCertificateBodyText( "Urkunde" ) };
            // Changing the document type replaces the body with that type's saved or default text,
            // and any unsaved edits in the box are lost.
            type.SelectedIndexChanged += delegate { body.Text = GetSavedCertificateBodyText( W500Localization.Canonical( type.Text ) ); };

            AddRow( table, 0, "MILELOR-10-02-10 Dokumentart", type );
            AddRow( table, 1, "MILELOR-10-02-11 Name / Empfänger", recipient );
            AddRow( table, 2, "MILELOR-10-02-12 Veranstalter / Verein", club );
            AddRow( table, 3, "MILELOR-10-02-13 Vereinsort", clubLocation );
            AddRow( table, 4, "MILELOR-10-02-14 Wettkampf", competition );
            AddRow( table, 5, "MILELOR-10-02-15 Disziplin", discipline );
            AddRow( table, 6, "MILELOR-10-02-16 Ergebnis", result );
            AddRow( table, 7, "MILELOR-10-02-17 Platz", place );
            AddRow( table, 8, "MILELOR-10-02-18 Ort der Urkunde", location );
            AddRow( table, 9, "MILELOR-10-02-19 Datum", date );
            // Rows 10 and 11 are added by hand instead of through AddRow, because the right cell
            // holds an image picker. The picker is given the editable flag of its side.
            table.Controls.Add( NewRightLabel( "MILELOR-10-02-20 Grafik links" ), 0, 10 );
            table.Controls.Add( BuildImagePicker( leftImage, owner, CertificateLeftLogoEditable, "MILELOR-10-02-21" ), 1, 10 );
            table.Controls.Add( NewRightLabel( "MILELOR-10-02-22 Grafik rechts" ), 0, 11 );
            table.Controls.Add( BuildImagePicker( rightImage, owner, CertificateRightLogoEditable, "MILELOR-10-02-23" ), 1, 11 );
            AddRow( table, 12, "MILELOR-10-02-24 Unterzeichner", signer );
            table.Controls.Add( NewRightLabel( "MILELOR-10-02-25 Urkundentext" ), 0, 13 );
            table.Controls.Add( body, 1, 13 );

            // With RightToLeft flow the first control added sits at the far right, so Print
            // appears rightmost.
            var bottom = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 70, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Padding = new System.Windows.Forms.Padding( 10, 6, 10, 6 ) };
            var back = MakeButton( "← Zurück", null, false );
            var print = MakeButton( "Drucken / PDF", null, true );
            var preview = MakeButton( "Vorschau", null, false );
            var saveBody = MakeButton( "Text speichern", null, true );
            var resetBody = MakeButton( "Standardtext wiederherstellen", null, false );
            // SetCertificateNumber prefixes text that was already set, so it must run exactly once
            // per button, after MakeButton.
            SetCertificateNumber( back, "MILELOR-10-02-90" );
            SetCertificateNumber( print, "MILELOR-10-02-83" );
            SetCertificateNumber( preview, "MILELOR-10-02-82" );
            SetCertificateNumber( saveBody, "MILELOR-10-02-81" );
            SetCertificateNumber( resetBody, "MILELOR-10-02-80" );
            back.Click += delegate { owner.Close(); };
            saveBody.Click += delegate
            {
                // This check comes before SaveCertificateTextSettings, which checks read-only mode
                // again. Returning here stops the success message below from appearing after the
                // inner call has refused to save.
                if ( readOnlyMode ) { W500Localization.ShowMessage( "Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information ); return; }
                // Passing null rules leaves the stored place-range rules as they are.
                SaveCertificateTextSettings( type.Text, body.Text, null );
                W500Localization.ShowMessage( "Der individuelle Urkundentext wurde dauerhaft gespeichert.", "Urkundentext gespeichert", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
            };
            resetBody.Click += delegate
            {
                if ( readOnlyMode ) { W500Localization.ShowMessage( "Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information ); return; }
                // Resetting stores an empty text, so the reload on the next line falls through to
                // DefaultCertificateBodyText.
                ResetCertificateTextSettings( type.Text, false );
                body.Text = GetSavedCertificateBodyText( W500Localization.Canonical( type.Text ) );
                W500Localization.ShowMessage( "Der Standardtext wurde wiederhergestellt.", "Standardtext", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
            };

            // Each call builds a new document from the current field values. BodyText is not set
            // on the item, so the page uses the body box text. ParticipantClub and ValueClass are
            // blank on a manual certificate.
            Func<System.Drawing.Printing.PrintDocument> createDocument = () =>
            {
                var item = new CertificatePrintItem
                {
                    Recipient = recipient.Text.Trim(),
                    Club = club.Text.Trim(),
                    ClubLocation = clubLocation.Text.Trim(),
                    ParticipantClub = "",
                    Competition = competition.Text.Trim(),
                    Discipline = discipline.Text.Trim(),
                    ValueClass = "",
                    Result = result.Text.Trim(),
                    Place = place.Text.Trim(),
                    Location = location.Text.Trim(),
                    DateText = date.Text.Trim()
                };
                string currentSigner = IsDirectorPlaceholder( signer.Text ) ? "" : signer.Text.Trim();
                return CreateCertificateDocument( new System.Collections.Generic.List<CertificatePrintItem> { item }, type.Text, leftImage.Text, rightImage.Text, currentSigner, body.Text );
            };

            preview.Click += delegate
            {
                // The document is disposed once the preview call returns.
                using ( var doc = createDocument() )
                    ShowPrintPreviewWithConfiguredPrinter( doc, owner, 1100, 850 );
            };

            print.Click += delegate
            {
                using ( var doc = createDocument() )
                    PrintWithConfiguredPrinter( doc, owner );
            };

            bottom.Controls.Add( print );
            bottom.Controls.Add( preview );
            bottom.Controls.Add( saveBody );
            bottom.Controls.Add( resetBody );
            // The flow break after resetBody moves the back button onto a new line.
            bottom.SetFlowBreak( resetBody, true );
            bottom.Controls.Add( back );

            // Docking is laid out from the last-added control backwards. Adding the Fill table
            // before the Bottom panel lets the panel take its strip first and the table fill what
            // remains.
            outer.Controls.Add( table );
            outer.Controls.Add( bottom );
            W5209ResponsiveLayout.BindWrappedFlowHeight( bottom, 70 );
            page.Controls.Add( outer );
            return page;
        }

        /// <summary>
        /// Expects a table with at least four columns. Each label goes into column 0 or 2 and its
        /// control into the next column.
        /// </summary>
        private void AddRowFourColumns( System.Windows.Forms.TableLayoutPanel table, int row, string leftLabel, System.Windows.Forms.Control leftControl, string rightLabel, System.Windows.Forms.Control rightControl )
        {
            table.Controls.Add( NewRightLabel( leftLabel ), 0, row );
            table.Controls.Add( leftControl, 1, row );
            table.Controls.Add( NewRightLabel( rightLabel ), 2, row );
            table.Controls.Add( rightControl, 3, row );
        }

        /// <summary>
        /// Same layout as AddRowFourColumns, but each label carries a support id, and each control
        /// also gets field help and that support id.
        /// </summary>
        private void AddCompactPairRow( System.Windows.Forms.TableLayoutPanel table, int row, string leftSupportId, string leftLabel, System.Windows.Forms.Control leftControl, string rightSupportId, string rightLabel, System.Windows.Forms.Control rightControl )
        {
            table.Controls.Add( NewRightLabel( leftSupportId, leftLabel ), 0, row );
            table.Controls.Add( leftControl, 1, row );
            table.Controls.Add( NewRightLabel( rightSupportId, rightLabel ), 2, row );
            table.Controls.Add( rightControl, 3, row );
            SetFieldHelp( leftControl, leftLabel );
            SetSupportId( leftControl, leftSupportId, leftLabel );
            SetFieldHelp( rightControl, rightLabel );
            SetSupportId( rightControl, rightSupportId, rightLabel );
        }

        /// <summary>
        /// The control spans columns 1–3, so one field fills the width of a four-column row.
        /// </summary>
        private void AddCompactWideRow( System.Windows.Forms.TableLayoutPanel table, int row, string supportId, string label, System.Windows.Forms.Control control )
        {
            table.Controls.Add( NewRightLabel( supportId, label ), 0, row );
            table.Controls.Add( control, 1, row );
            table.SetColumnSpan( control, 3 );
            SetFieldHelp( control, label );
            SetSupportId( control, supportId, label );
        }


        /// <summary>
        /// Prefixes the number to the current text, for example "Vorschau" becomes
        /// "MILELOR-10-02-82 Vorschau". Calling it twice would prefix twice. Null controls and
        /// blank numbers are ignored.
        /// </summary>
        private void SetCertificateNumber( System.Windows.Forms.Control control, string number )
        {
            if ( control == null || string.IsNullOrWhiteSpace( number ) ) return;
            string plainText = control.Text ?? string.Empty;
            control.Text = number + " " + plainText;
            // The accessible name leaves out the trailing space when there is no text. For
            // example, an empty text gives "MILELOR-10-02-82" instead of "MILELOR-10-02-82 ".
            control.AccessibleName = number + (string.IsNullOrWhiteSpace( plainText ) ? string.Empty : " " + plainText);
            control.Tag = "W5210-TwoLineNumber";
        }
        /// <summary>
        /// Matches the trimmed name against trimmed directory names, ignoring case, and takes the
        /// first match. For example, " tsv  " matches an entry "TSV". A blank name, a missing
        /// directory, no match or a blank city all give "".
        /// </summary>
        private string GetClubLocation( string clubName )
        {
            string name = ( clubName ?? "" ).Trim();
            if ( name.Length == 0 ) return "";
            if ( data != null && data.ClubDirectory != null )
            {
                var club = System.Linq.Enumerable.FirstOrDefault( data.ClubDirectory, delegate ( ClubDirectoryRecord x )
                {
                    return x != null && string.Equals( ( x.Name ?? "" ).Trim(), name, StringComparison.OrdinalIgnoreCase );
                } );
                if ( club != null )
                {
                    string city = ( club.City ?? "" ).Trim();
                    if ( !string.IsNullOrWhiteSpace( city ) ) return city;
                }
            }
            return "";
        }

        /// <summary>
        /// A code and a name are joined with an en dash: code "A1" and name "X" give "A1 – X". If
        /// only one of them is non-blank, that one is returned alone. With no current competition
        /// the result is "".
        /// </summary>
        private string GetCurrentCertificateDisciplineText()
        {
            if ( current == null ) return "";
            string code = ( current.DisciplineCode ?? "" ).Trim();
            string name = ( current.DisciplineName ?? "" ).Trim();
            if ( code.Length > 0 && name.Length > 0 ) return code + " – " + name;
            return code.Length > 0 ? code : name;
        }

        /// <summary>
        /// Null items are dropped. The document name gets " – Serienausgabe" for more than one
        /// item, " – " plus the recipient for exactly one item, and nothing for none. `pageIndex`
        /// is shared by both handlers through the closure.
        /// </summary>
        private System.Drawing.Printing.PrintDocument CreateCertificateDocument( System.Collections.Generic.List<CertificatePrintItem> items, string documentType, string leftPath, string rightPath, string signer, string body )
        {
            var printableItems = items == null ? new System.Collections.Generic.List<CertificatePrintItem>() : items.Where( x => x != null ).ToList();
            int pageIndex = 0;
            var doc = new System.Drawing.Printing.PrintDocument
            {
                DocumentName = documentType + ( printableItems.Count > 1 ? " – Serienausgabe" : printableItems.Count == 1 ? " – " + printableItems[0].Recipient : "" ),
                DefaultPageSettings =
                {
                    Landscape = false,
                    Margins = new System.Drawing.Printing.Margins( 35, 35, 35, 35 )
                }
            };
            // Resetting on BeginPrint lets the same document be printed again, for example from
            // the preview, starting at the first item instead of past the end.
            doc.BeginPrint += delegate { pageIndex = 0; };
            doc.PrintPage += delegate ( object sender, System.Drawing.Printing.PrintPageEventArgs e )
            {
                // With an empty item list, the first PrintPage call ends here, so the single page
                // that gets printed is blank.
                if ( pageIndex >= printableItems.Count )
                {
                    e.HasMorePages = false;
                    return;
                }

                W6320DemoOutput.DrawWatermark( e.Graphics, e.MarginBounds );
                var item = printableItems[ pageIndex ];
                // A non-blank text on the item itself wins over the document-wide body.
                string currentBody = string.IsNullOrWhiteSpace( item.BodyText ) ? body : item.BodyText;
                DrawCertificatePage( e.Graphics, e.MarginBounds, documentType, item.Recipient, item.Club, item.ClubLocation, item.ParticipantClub, item.Competition, item.Discipline, item.Result, item.Place, item.Location, item.DateText, leftPath, rightPath, signer, currentBody, item.ValueClass );
                pageIndex++;
                // With 3 items, the pages after index 0 and 1 set HasMorePages to true, and the
                // page after index 2 sets it to false.
                e.HasMorePages = pageIndex < printableItems.Count;
            };
            return doc;
        }

        private string GetBundledLogoPath( string fileName )
        {
            // A null file name becomes "", which yields the application base directory itself.
            return System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, fileName ?? "" );
        }

        /// <summary>
        /// A saved path is used only if that file exists. Otherwise the bundled file next to the
        /// program is used if it exists, and otherwise "". For example, a saved path to a deleted
        /// file falls back to the bundled logo.
        /// </summary>
        private string ResolveCertificateLogoPath( string savedPath, string fallbackFileName )
        {
            string p = ( savedPath ?? "" ).Trim();
            if ( p.Length > 0 && System.IO.File.Exists( p ) ) return p;
            string fallback = GetBundledLogoPath( fallbackFileName );
            return System.IO.File.Exists( fallback ) ? fallback : "";
        }

        /// <summary>
        /// For a side that is not editable, the saved path is ignored and only the bundled file can
        /// be chosen. The box for that side is made read-only to match.
        /// </summary>
        private void LoadCertificateLogoPaths( System.Windows.Forms.TextBox leftImage, System.Windows.Forms.TextBox rightImage )
        {
            if ( leftImage == null || rightImage == null ) return;
            if ( data.Settings == null ) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string rightFile = RightLogoFile;
            // The right file name is read into `rightFile` once, while the left one is read
            // inline; both are then resolved the same way.
            string left = CertificateLeftLogoEditable ? data.Settings.CertificateLeftLogoPath : "";
            string right = CertificateRightLogoEditable ? data.Settings.CertificateRightLogoPath : "";
            leftImage.Text = ResolveCertificateLogoPath( left, LeftLogoFile );
            rightImage.Text = ResolveCertificateLogoPath( right, rightFile );
            leftImage.ReadOnly = !CertificateLeftLogoEditable;
            rightImage.ReadOnly = !CertificateRightLogoEditable;
        }

        /// <summary>
        /// Handlers are attached only for editable sides. The flag passed to
        /// PersistCertificateLogoSelection is true for left and false for right.
        /// </summary>
        private void AttachCertificateLogoPersistence( System.Windows.Forms.TextBox leftImage, System.Windows.Forms.TextBox rightImage )
        {
            if ( leftImage == null || rightImage == null ) return;
            if ( CertificateLeftLogoEditable ) leftImage.TextChanged += delegate { PersistCertificateLogoSelection( leftImage, true ); };
            if ( CertificateRightLogoEditable ) rightImage.TextChanged += delegate { PersistCertificateLogoSelection( rightImage, false ); };
        }

        /// <summary>
        /// `rules` must not be null, because OrderBy is called on it. The list is replaced in place
        /// only when OK passes all checks, and the method then returns true. Cancel or closing the
        /// dialog leaves the list untouched and returns false.
        /// </summary>
        private bool EditCertificateTextRules( System.Windows.Forms.IWin32Window owner, System.Collections.Generic.List<CertificateTextRule> rules )
        {
            using ( var dialog = new System.Windows.Forms.Form() )
            {
                dialog.Text = W500Localization.ProgramText( "Individuelle Urkundentexte nach Platzierungsbereich" );
                dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                dialog.Size = new System.Drawing.Size( 920, 560 );
                dialog.MinimumSize = new System.Drawing.Size( 760, 460 );
                var root = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new System.Windows.Forms.Padding( 12 ) };
                root.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 58 ) );
                root.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 100 ) );
                root.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 52 ) );
                root.Controls.Add( new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Fill, Text = "Für frei definierbare Bereiche können unterschiedliche Texte verwendet werden, z. B. 1–3, 4–10 und 11–20. Nicht erfasste Plätze verwenden den allgemeinen Urkundentext.", TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.FromArgb( 51, 65, 85 ) }, 0, 0 );
                var grid = new System.Windows.Forms.DataGridView { Dock = System.Windows.Forms.DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersVisible = false, AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.Color.White, SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect };
                grid.Columns.Add( new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "From", HeaderText = "Von Platz", FillWeight = 24, MinimumWidth = 80 } );
                grid.Columns.Add( new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "To", HeaderText = "Bis Platz", FillWeight = 24, MinimumWidth = 80 } );
                grid.Columns.Add( new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "Text", HeaderText = "Individueller Text", FillWeight = 152, MinimumWidth = 420 } );
                // Existing rules are shown sorted by FromPlace.
                foreach ( var rule in rules.OrderBy( x => x.FromPlace ) ) grid.Rows.Add( rule.FromPlace, rule.ToPlace, rule.Text );
                root.Controls.Add( grid, 0, 1 );
                var bottom = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, WrapContents = false, Padding = new System.Windows.Forms.Padding( 0, 8, 0, 0 ) };
                var cancel = MakeButton( "Abbrechen", null, false );
                var ok = MakeButton( "Bereiche übernehmen", null, true );
                var example = MakeButton( "Beispiel 1–3 / 4–10", null, false );
                example.Click += delegate
                {
                    // The example replaces every row, including rules that were typed but not yet
                    // accepted.
                    grid.Rows.Clear();
                    grid.Rows.Add( 1, 3, "Für die hervorragende sportliche Leistung wird diese Urkunde verliehen." );
                    grid.Rows.Add( 4, 10, "Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen." );
                };
                cancel.Click += delegate { dialog.DialogResult = System.Windows.Forms.DialogResult.Cancel; dialog.Close(); };
                ok.Click += delegate
                {
                    var list = new System.Collections.Generic.List<CertificateTextRule>();
                    foreach ( System.Windows.Forms.DataGridViewRow row in grid.Rows )
                    {
                        if ( row.IsNewRow ) continue;
                        // Convert.ToString turns an empty cell into "", so Trim does not fail on
                        // cells that were never filled.
                        string fromText = Convert.ToString( row.Cells[ "From" ].Value ).Trim();
                        string toText = Convert.ToString( row.Cells[ "To" ].Value ).Trim();
                        string bodyText = Convert.ToString( row.Cells[ "Text" ].Value ).Trim();
                        // A row with all three cells blank is skipped instead of rejected.
                        if ( fromText.Length == 0 && toText.Length == 0 && bodyText.Length == 0 ) continue;
                        int from, to;
                        // One bad row rejects the whole set. The message is shown and the dialog
                        // stays open, with the rules unchanged. Places below 1 and an empty text
                        // are also refused.
                        if ( !int.TryParse( fromText, out from ) || !int.TryParse( toText, out to ) || from < 1 || to < 1 || bodyText.Length == 0 )
                        {
                            W500Localization.ShowMessage( "Jede Zeile benötigt einen gültigen Von-Platz, Bis-Platz und einen Text.", "Ungültige Bereichsangabe", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning );
                            return;
                        }
                        // A reversed range is swapped, so From 10, To 4 is stored as 4–10.
                        if ( from > to ) { int tmp = from; from = to; to = tmp; }
                        list.Add( new CertificateTextRule { FromPlace = from, ToPlace = to, Text = bodyText } );
                    }
                    // After sorting, each range must start after the previous one ends. For
                    // example, 1–3 followed by 3–5 is rejected because 3 ≤ 3, while 1–3 followed
                    // by 4–10 is accepted. Gaps such as 11–19 with no rule are allowed.
                    list = list.OrderBy( x => x.FromPlace ).ThenBy( x => x.ToPlace ).ToList();
                    for ( int i = 1; i < list.Count; i++ )
                    {
                        if ( list[ i ].FromPlace <= list[ i - 1 ].ToPlace )
                        {
                            W500Localization.ShowMessage( "Die Platzierungsbereiche dürfen sich nicht überschneiden.", "Überschneidung", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning );
                            return;
                        }
                    }
                    // The caller's list is changed only at this point, after every row has passed
                    // validation.
                    rules.Clear();
                    rules.AddRange( list );
                    dialog.DialogResult = System.Windows.Forms.DialogResult.OK;
                    dialog.Close();
                };
                bottom.Controls.Add( cancel ); bottom.Controls.Add( ok ); bottom.Controls.Add( example );
                root.Controls.Add( bottom, 0, 2 );
                dialog.Controls.Add( root );
                return W400ThemeManager.ShowDialogPrepared( dialog, owner ) == System.Windows.Forms.DialogResult.OK;
            }
        }

        /// <summary>
        /// Each of the three named types has its own text. Any other type, including "Urkunde" and
        /// unknown values, gets the standard certificate text.
        /// </summary>
        private string DefaultCertificateBodyText( string canonicalType )
        {
            if ( string.Equals( canonicalType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase ) )
                return W500Localization.ProgramText( "Für die erfolgreiche Teilnahme an diesem Wettkampf wird diese Bescheinigung ausgestellt." );
            if ( string.Equals( canonicalType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase ) )
                return W500Localization.ProgramText( "Für die hervorragende sportliche Leistung wird diese Siegerurkunde verliehen." );
            if ( string.Equals( canonicalType, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase ) )
                return W500Localization.ProgramText( "Für die hervorragende Mannschaftsleistung wird diese Urkunde verliehen." );
            return W500Localization.ProgramText( "Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen." );
        }

        /// <summary>
        /// Reads the settings field for the canonical type. A blank or missing value falls back to
        /// the built-in default, so an empty stored text means "use the default".
        /// </summary>
        private string GetSavedCertificateBodyText( string documentType )
        {
            if ( data.Settings == null ) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical( documentType );
            string value;
            if ( string.Equals( canonicalType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase ) ) value = data.Settings.CertificateBodyParticipation;
            else if ( string.Equals( canonicalType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase ) ) value = data.Settings.CertificateBodyWinner;
            else if ( string.Equals( canonicalType, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase ) ) value = data.Settings.CertificateBodyTeam;
            else value = data.Settings.CertificateBodyStandard;
            if ( !string.IsNullOrWhiteSpace( value ) ) return value;
            return DefaultCertificateBodyText( canonicalType );
        }

        /// <summary>
        /// The text is trimmed before it is stored, so a body of only whitespace is stored as ""
        /// and reads back as the default. Rules are copied into new objects, so later edits to the
        /// caller's list do not change the settings. Null rules keep the stored ones.
        /// </summary>
        private void SaveCertificateTextSettings( string documentType, string bodyText, System.Collections.Generic.List<CertificateTextRule> rules )
        {
            if ( readOnlyMode )
            {
                W500Localization.ShowMessage( "Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return;
            }
            if ( data.Settings == null ) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical( documentType );
            string normalized = ( bodyText ?? "" ).Trim();
            if ( string.Equals( canonicalType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyParticipation = normalized;
            else if ( string.Equals( canonicalType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyWinner = normalized;
            else if ( string.Equals( canonicalType, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyTeam = normalized;
            else data.Settings.CertificateBodyStandard = normalized;
            if ( rules != null ) data.Settings.CertificateTextRules = rules.Select( x => new CertificateTextRule { FromPlace = x.FromPlace, ToPlace = x.ToPlace, Text = x.Text } ).ToList();
            SaveData();
        }

        /// <summary>
        /// Clearing the field to "" makes GetSavedCertificateBodyText return the default again.
        /// Place-range rules are cleared only when `resetRules` is true, so the manual page, which
        /// passes false, keeps them.
        /// </summary>
        private void ResetCertificateTextSettings( string documentType, bool resetRules )
        {
            if ( readOnlyMode )
            {
                W500Localization.ShowMessage( "Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return;
            }
            if ( data.Settings == null ) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical( documentType );
            if ( string.Equals( canonicalType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyParticipation = "";
            else if ( string.Equals( canonicalType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyWinner = "";
            else if ( string.Equals( canonicalType, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase ) ) data.Settings.CertificateBodyTeam = "";
            else data.Settings.CertificateBodyStandard = "";
            if ( resetRules ) data.Settings.CertificateTextRules = new System.Collections.Generic.List<CertificateTextRule>();
            SaveData();
        }

        /// <summary>
        /// Returns the text of the matching rule with the lowest FromPlace. For example, place 5
        /// with rules 1–3 and 4–10 picks 4–10. A rule with blank text, no match, or null rules
        /// yields the fallback, and a null fallback yields "".
        /// </summary>
        private string ResolveCertificateBodyText( int place, string fallback, System.Collections.Generic.List<CertificateTextRule> rules )
        {
            if ( rules != null )
            {
                var rule = rules.OrderBy( x => x.FromPlace ).FirstOrDefault( x => place >= x.FromPlace && place <= x.ToPlace );
                if ( rule != null && !string.IsNullOrWhiteSpace( rule.Text ) ) return rule.Text.Trim();
            }
            return fallback ?? "";
        }
    }
}
