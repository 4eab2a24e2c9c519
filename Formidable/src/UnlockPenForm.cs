using Evmetix.Live.PenAccess.Common;
using System;
using System.Windows.Forms;

namespace Formidable
{
    /// <summary>
    /// Asks for a locked pen's password until it unlocks the pen or the user cancels. The right
    /// password is stored for the pen, so the next time the pen is unlocked without asking.
    /// </summary>
    class UnlockPenForm : Form
    {
        private IPen pen;
        private TextBox password = new TextBox { UseSystemPasswordChar = true };
        private Label message;

        public UnlockPenForm(IPen pen)
        {
            this.pen = pen;
            Text = "Unlock pen";
            message = FormLayout.Dialog(this, ok_Click, "Password of pen " + pen.GetId(), password);
        }

        private void ok_Click(object sender, EventArgs e)
        {
            try
            {
                ((IPenSecurity)pen).Unlock(password.Text);
                Properties.Settings.Default.SetPenPassword(pen.GetId(), password.Text);
                DialogResult = DialogResult.OK;
            }
            catch (PenException err)
            {
                message.Text = err.Message + ", please try again.";
            }
        }
    }
}
