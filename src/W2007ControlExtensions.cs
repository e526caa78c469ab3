using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W2007: control helpers that .NET Framework 4.8 lacks.
    /// </summary>
    internal static class W2007ControlExtensions
    {
        /// <summary>
        /// Shows a grey hint inside an empty text box that does not have the focus, like
        /// PlaceholderText of newer frameworks. The hint is a label inside the box, so Text stays
        /// empty and filters reading the box are not affected.
        /// </summary>
        internal static void PlaceholderTextCompat(TextBox textBox, string placeholder)
        {
            if (textBox == null) return;
            Label hint = new Label
            {
                Text = placeholder ?? "",
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = Color.Gray,
                BackColor = Color.Transparent,
                Cursor = Cursors.IBeam,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Tag = "NO_NUMBER"
            };
            Action refresh = delegate { hint.Visible = textBox.TextLength == 0 && !textBox.Focused; };
            hint.Click += delegate { textBox.Focus(); };
            textBox.TextChanged += delegate { refresh(); };
            textBox.GotFocus += delegate { refresh(); };
            textBox.LostFocus += delegate { refresh(); };
            textBox.BackColorChanged += delegate { hint.BackColor = textBox.BackColor; };
            hint.BackColor = textBox.BackColor;
            textBox.Controls.Add(hint);
            refresh();
        }
    }
}
