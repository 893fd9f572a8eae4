/*
 * Collects a password for a host shown read-only, and exposes the typed text through Password once
 * the dialog is confirmed with OK or Enter.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace GalreRo.Viewer.WinForms.Dialogs
{
    partial class AuthenticationDialog : Form
    {
        public AuthenticationDialog()
        {
            InitializeComponent();
        }

        public string HostName
        {
            get { return hostBox.Text; }
            set { hostBox.Text = value; }
        }

        /// <summary>
        /// Stays null unless the dialog is submitted, so read it only after an OK result. Enter
        /// submits only when the box has text, but the OK button also submits an empty password.
        /// </summary>
        public string Password { get; private set; }


        private void SubmitButtonClick(object sender, EventArgs e)
        {
            Password = passwordBox.Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void PasswordBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && passwordBox.Text.Any())
            {
                SubmitButtonClick(this, null);
            }
        }

    }
}
