using System;
using System.Linq;
using System.Windows.Forms;

namespace GalreRo.Viewer.WinForms.Dialogs
{
    partial class DispatcherDataDialog : Form
    {
        public DispatcherDataDialog()
        {
            InitializeComponent();
        }

        public uint HostId { get; private set; }

        private void SubmitButtonClick(object sender, EventArgs e)
        {
            bool successParse = uint.TryParse(hostIdBox.Text, out uint id);

            // A failed parse leaves id at 0, so HostId is 0 whenever the result is Cancel.
            HostId = id;

            DialogResult = successParse ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        private void HostIdBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && hostIdBox.Text.Any())
            {
                SubmitButtonClick(this, null);
            }
        }

        private void HostIdBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            // The check parses the text the key would make, the selection replaced by the key at
            // the caret, rejecting letters or a digit that passes uint.MaxValue. Control keys such
            // as Backspace always pass.
            var box = (TextBox)sender;
            var text = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.KeyChar.ToString());
            var successParse = uint.TryParse(text, out uint id);
            e.Handled = !char.IsControl(e.KeyChar) && !successParse;
        }
    }
}
