/*
 * Collects a password for a host: HostName is bound straight to its text box, and Password is
 * filled only when the user confirms. Clicking the button, or pressing Enter on a non-empty
 * password, copies the password, sets DialogResult to true and closes the window.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for AuthenticationDialog.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    internal partial class AuthenticationDialog : Window
    {
        public AuthenticationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads and writes the text box itself, so the getter returns whatever the user has
        /// edited, not the value first assigned.
        /// </summary>
        public string HostName
        {
            get
            {
                return HostNameBox.Text;
            }
            set
            {
                HostNameBox.Text = value;
            }
        }

        public string Password
        {
            get;
            private set;
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            // Password stays null if the window is closed any other way.
            Password = PasswordBox.Password;
            DialogResult = true;
            Close();
        }

        private void PasswordBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Enter on an empty password is ignored, but the button itself submits even an empty
            // one.
            if (e.Key == Key.Enter && PasswordBox.Password.Any())
            {
                ButtonClick(this, null);
            }
        }
    }
}
