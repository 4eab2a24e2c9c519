using CredentialManagement;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Formidable
{
    /// <summary>
    /// Asks for the user name, password and Formidable server address, and stores them.
    /// </summary>
    class LoginForm : Form
    {
        private TextBox username = new TextBox();
        private TextBox password = new TextBox { UseSystemPasswordChar = true };
        private TextBox address = new TextBox { Text = Properties.Settings.Default.FormidableAddress };
        private Label message;

        public LoginForm()
        {
            Text = "Formidable login";
            message = FormLayout.Dialog(this, ok_Click, "User name", username, "Password", password, "Formidable server address", address);
        }

        private void ok_Click(object sender, EventArgs e)
        {
            message.Text = StoreLogin(username.Text, password.Text, address.Text);
            if (message.Text == "")
                DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Stores the credential "Formidable" and the server address when all three are filled.
        /// Returns why nothing was stored, or "" when it was.
        /// </summary>
        internal static string StoreLogin(string username, string password, string address)
        {
            if (new[] { username, password, address }.Any(string.IsNullOrWhiteSpace))
                return "Please fill in the user name, the password and the server address.";
            new Credential { Target = "Formidable", Username = username, Password = password }.Save();
            Properties.Settings.Default.FormidableAddress = address;
            Properties.Settings.Default.Save();
            return "";
        }
    }
}
