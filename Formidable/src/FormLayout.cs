using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Formidable
{
    /// <summary>
    /// Lays out the hand-written forms: rows of a label and its control.
    /// </summary>
    static class FormLayout
    {
        public static TableLayoutPanel Table(params object[] labelsAndControls)
        {
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            for (int i = 0; i < labelsAndControls.Length; i += 2)
            {
                var control = (Control)labelsAndControls[i + 1];
                control.MinimumSize = new Size(control is TextBox ? 300 : 0, 0);
                table.Controls.Add(new Label { Text = (string)labelsAndControls[i], AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(control);
            }
            return table;
        }

        /// <summary>
        /// Fills a dialog with the rows, a message label and OK and Cancel buttons; OK calls accept,
        /// Cancel answers DialogResult.Cancel. Returns the message label.
        /// </summary>
        public static Label Dialog(Form form, EventHandler accept, params object[] labelsAndControls)
        {
            var message = new Label { AutoSize = true, ForeColor = Color.Red };
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += accept;
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            form.Controls.Add(Table(labelsAndControls.Concat(new object[] { "", message, "", buttons }).ToArray()));
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            return message;
        }
    }
}
