using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Editable grid over a list of records for the W3 master data forms. Each column reads and
    /// writes one record field; every row carries its record in Tag. Edited records are collected
    /// in Changed until the owning form saves.
    /// </summary>
    internal sealed class W3RecordGrid<T> : DataGridView where T : class
    {
        private sealed class Field
        {
            public string Name;
            public Func<T, object> Read;
            public Action<T, object> Write;
        }

        private readonly List<Field> fields = new List<Field>();
        private bool filling;

        /// <summary>
        /// Records edited in the grid since the last ClearChanged.
        /// </summary>
        public readonly HashSet<T> Changed = new HashSet<T>();

        /// <summary>
        /// Raised after a cell value was written into its record.
        /// </summary>
        public event Action<T> RecordEdited;

        public W3RecordGrid(bool readOnly)
        {
            Dock = DockStyle.Fill;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            RowHeadersVisible = false;
            MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            ReadOnly = readOnly;
            CellValueChanged += OnCellValueChanged;
            // Check boxes and combo boxes commit at once, so their change is not lost when the
            // form closes while the cell is still in edit mode.
            CurrentCellDirtyStateChanged += delegate
            {
                if (IsCurrentCellDirty && !(CurrentCell is DataGridViewTextBoxCell)) CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            DataError += (sender, e) => { e.ThrowException = false; };
        }

        public W3RecordGrid<T> TextColumn(string header, Func<T, string> read, Action<T, string> write, float weight)
        {
            var column = new DataGridViewTextBoxColumn { HeaderText = W500Localization.ProgramText(header), FillWeight = weight, ReadOnly = write == null };
            return Add(column, read, write == null ? (Action<T, object>)null : (r, v) => write(r, Convert.ToString(v) ?? ""));
        }

        public W3RecordGrid<T> CheckColumn(string header, Func<T, bool> read, Action<T, bool> write)
        {
            var column = new DataGridViewCheckBoxColumn { HeaderText = W500Localization.ProgramText(header), FillWeight = 40, ReadOnly = write == null };
            return Add(column, r => read(r), write == null ? (Action<T, object>)null : (r, v) => write(r, v is bool && (bool)v));
        }

        public W3RecordGrid<T> ChoiceColumn(string header, IEnumerable<string> items, Func<T, string> read, Action<T, string> write, float weight)
        {
            var column = new DataGridViewComboBoxColumn { HeaderText = W500Localization.ProgramText(header), FillWeight = weight, FlatStyle = FlatStyle.Flat, ReadOnly = write == null };
            foreach (string item in items.Where(x => x != null).Distinct()) column.Items.Add(item);
            return Add(column, read, write == null ? (Action<T, object>)null : (r, v) => write(r, Convert.ToString(v) ?? ""));
        }

        private W3RecordGrid<T> Add(DataGridViewColumn column, Func<T, object> read, Action<T, object> write)
        {
            column.Name = "F" + fields.Count;
            fields.Add(new Field { Name = column.Name, Read = read, Write = write });
            Columns.Add(column);
            return this;
        }

        /// <summary>
        /// Refills the rows from records; the selection follows the record when it is still
        /// listed.
        /// </summary>
        public void Fill(IEnumerable<T> records)
        {
            T selected = SelectedRecord;
            filling = true;
            try
            {
                Rows.Clear();
                foreach (T record in records)
                {
                    int index = Rows.Add();
                    DataGridViewRow row = Rows[index];
                    row.Tag = record;
                    for (int i = 0; i < fields.Count; i++)
                    {
                        object value = fields[i].Read(record);
                        DataGridViewComboBoxCell combo = row.Cells[i] as DataGridViewComboBoxCell;
                        // A stored value the list does not offer is added, so it is shown as is.
                        if (combo != null && value != null && !combo.Items.Contains(value)) combo.Items.Add(value);
                        row.Cells[i].Value = value;
                    }
                    if (ReferenceEquals(record, selected)) { row.Selected = true; CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible); }
                }
            }
            finally
            {
                filling = false;
            }
        }

        public T SelectedRecord
        {
            get { return CurrentRow == null ? null : CurrentRow.Tag as T; }
        }

        public void SelectRecord(T record)
        {
            foreach (DataGridViewRow row in Rows)
            {
                if (!ReferenceEquals(row.Tag, record)) continue;
                CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
                row.Selected = true;
                return;
            }
        }

        private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (filling || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= fields.Count) return;
            T record = Rows[e.RowIndex].Tag as T;
            Field field = fields[e.ColumnIndex];
            if (record == null || field.Write == null) return;
            field.Write(record, Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            Changed.Add(record);
            if (RecordEdited != null) RecordEdited(record);
        }
    }
}
