/*
 * Asks the user for a connection id. Typing is filtered so the box's text plus each new input must
 * parse as a UInt32. Clicking the button, or pressing Enter on a non-empty box, parses the text,
 * sets ConnectionId and closes the window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for DispatcherDataDialog.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    internal partial class DispatcherDataDialog : Window
    {
        public DispatcherDataDialog()
        {
            InitializeComponent();
        }

        public uint ConnectionId
        {
            get;
            private set;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Tests text appended at the end: "42" plus "7" gives "427" and is accepted; "-",
            // letters, or "4294967295" plus "1" (overflow) fail and are blocked by Handled.
            Boolean isNumber = UInt32.TryParse(((TextBox)sender).Text + e.Text, out UInt32 id);
            e.Handled = !isNumber;
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            UInt32 id;
            // Empty or unparsable text gives DialogResult false and ConnectionId 0.
            DialogResult = UInt32.TryParse(ConnectionIdBox.Text, out id);
            ConnectionId = id;
            Close();
        }

        private void ConnectionIdBoxKeyDown(object sender, KeyEventArgs e)
        {
            // An empty box makes Enter do nothing.
            if (e.Key == Key.Enter && ConnectionIdBox.Text.Any())
            {
                ButtonClick(this, null);
            }
        }
    }
}
