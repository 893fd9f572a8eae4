/*
 * Forwards WinForms key down, key up and character events to the base controller's async senders.
 * Each event is marked handled so the local form does not act on it. Windows keys are dropped when
 * no low-level hook is registered.
 */
using System.Windows.Forms;
using GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard;
using System.Threading.Tasks;

namespace GalreRo.Viewer.WinForms.Input
{
    public class KeyboardController : KeyboardControllerBase
    {
        public KeyboardController() : base(disableWinKeys: false)
        {
        }

        public async void KeyDownHandler(object sender, KeyEventArgs e, uint addKeyData = 0)
        {
            // Must be set before the await, because the handler returns to WinForms at the first
            // await and a later change would be ignored.
            e.Handled = true;
            await SendKey(e, true, addKeyData);
        }

        public async void KeyUpHandler(object sender, KeyEventArgs e, uint addKeyData = 0)
        {
            e.Handled = true;
            await SendKey(e, false, addKeyData);
        }

        public async void KeyPressHandler(object sender, KeyPressEventArgs args)
        {
            args.Handled = true;
            await SendCharEventAsync(args.KeyChar);
        }

        private async Task SendKey(KeyEventArgs e, bool down, uint addKeyData = 0)
        {
            var key = e.KeyCode;

            if (!IsLowLevelHookRegistered)
            {
                if (key == Keys.LWin || key == Keys.RWin)
                {
                    return;
                }
            }

            await SendKeyEventAsync((int)e.KeyCode, down, addKeyData);
        }

    }
}
