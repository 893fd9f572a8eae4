using System.Collections.Generic;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Input;
using GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    public class KeyboardTests
    {
        private class Keyboard : KeyboardControllerBase
        {
            /// <summary>
            /// Both flags pass straight to the base: the first turns Windows keys off, and the
            /// second is for hosts where no char event follows a key, as in the WPF test below.
            /// </summary>
            public Keyboard(bool disableWinKeys = false, bool noCharsFollowKeys = false) : base(disableWinKeys, noCharsFollowKeys) { }
        }

        private class Recorder : IRFBKeyEventsSender
        {
            public readonly List<string> Sent = new List<string>();
            /// <summary>
            /// Records '+' for down or '-' for up, then the keysym in uppercase hex without
            /// padding, so a left Shift press reads +FFE1.
            /// </summary>
            public void SendKeyboardEvent(bool downFlag, uint key) => Sent.Add($"{(downFlag ? "+" : "-")}{key:X}");
            /// <summary>
            /// The async path records through the sync one, so both kinds of send land in the same
            /// list in call order.
            /// </summary>
            public Task SendKeyboardEventAsync(bool downFlag, uint key) { SendKeyboardEvent(downFlag, key); return Task.CompletedTask; }
        }

        /// <summary>
        /// Bit 24 of the key data is the Windows extended-key flag, which tells right Ctrl and Alt,
        /// the arrow block and numpad Enter apart from the keys that share their codes.
        /// </summary>
        private const uint Extended = 1u << 24;

        /// <summary>
        /// Pairs a fresh controller with a fresh recorder; SetSender must come before any key,
        /// since a controller without a sender sends nothing, as the CAD test shows after
        /// ResetSender.
        /// </summary>
        private static (Keyboard, Recorder) Make(bool disableWinKeys = false, bool noCharsFollowKeys = false)
        {
            var keyboard = new Keyboard(disableWinKeys, noCharsFollowKeys);
            var recorder = new Recorder();
            keyboard.SetSender(recorder);
            return (keyboard, recorder);
        }

        /// <summary>
        /// Sends down, then up for one key; the up event adds bit 31, the transition bit Windows
        /// sets on release, to the same data, so the scan code and extended flag match on both
        /// events.
        /// </summary>
        private static async Task Press(Keyboard k, int vk, uint data = 0)
        {
            await k.SendKeyEventAsync(vk, true, data);
            await k.SendKeyEventAsync(vk, false, data | 1u << 31);
        }

        [Fact]
        public async Task Modifiers_are_told_left_from_right()
        {
            var (k, r) = Make();
            // Scan code 0x2A in bits 16-23 marks left Shift and 0x36 right Shift; both share
            // virtual key 0x10, so only the scan code chooses FFE1 over FFE2.
            await Press(k, 0x10, 0x2A << 16);
            await Press(k, 0x10, 0x36 << 16);
            // Ctrl without the extended bit is the left one (FFE3) and with it the right one
            // (FFE4); extended Alt and the right-Alt code 0xA5 both give FFEA, and the Windows key
            // 0x5B gives FFEB.
            await Press(k, 0x11);
            await Press(k, 0x11, Extended);
            await Press(k, 0x12, Extended);
            await Press(k, 0xA5);
            await Press(k, 0x5B);
            Assert.Equal(new[] { "+FFE1", "-FFE1", "+FFE2", "-FFE2", "+FFE3", "-FFE3", "+FFE4", "-FFE4", "+FFEA", "-FFEA", "+FFEA", "-FFEA", "+FFEB", "-FFEB" }, r.Sent);

            // With Windows keys disabled the same key produces no event at all, neither down nor
            // up.
            var (noWin, none) = Make(disableWinKeys: true);
            await Press(noWin, 0x5B);
            Assert.Empty(none.Sent);
        }

        [Fact]
        public async Task Function_navigation_and_editing_keys()
        {
            var (k, r) = Make();
            await Press(k, 0x74);              // F5
            await Press(k, 0x25, Extended);    // Left of the arrow block
            await Press(k, 0x2E, Extended);    // Delete
            await Press(k, 0x24, 0x47 << 16);  // Home on the numpad, NumLock off
            // Enter and Backspace go out on their keys, as FF0D and FF08.
            await Press(k, 0x0D);
            await Press(k, 0x08);
            Assert.Equal(new[] { "+FFC2", "-FFC2", "+FF51", "-FF51", "+FFFF", "-FFFF", "+FF95", "-FF95", "+FF0D", "-FF0D", "+FF08", "-FF08" }, r.Sent);
        }

        [Fact]
        public async Task Numpad_keys_are_sent_once_though_they_also_type_a_char()
        {
            var (k, r) = Make();
            // The numpad 7 key goes out on the key as keypad keysym FFB7, and the '7' it types is
            // dropped so the server does not get the digit twice; the same holds for the '+' that
            // arrives after the Add key's release.
            await k.SendKeyEventAsync(0x67, true);
            await k.SendCharEventAsync('7');
            await k.SendKeyEventAsync(0x67, false);
            await Press(k, 0x6B);
            await k.SendCharEventAsync('+');
            // The extended Enter is the numpad's and is sent as FF8D.
            await Press(k, 0x0D, Extended);
            Assert.Equal(new[] { "+FFB7", "-FFB7", "+FFAB", "-FFAB", "+FF8D", "-FF8D" }, r.Sent);
        }

        [Fact]
        public async Task Chars_go_out_on_the_char_and_keys_with_ctrl_or_alt_on_the_key()
        {
            var (k, r) = Make();
            // A plain letter sends nothing on its key events, and the char 'a' then goes out as a
            // down-up pair of 0x61. Latin-1 'é' keeps its code 0xE9, 'ж' (U+0436) becomes
            // 0x1000436 in the Unicode keysym range, and '\r' adds nothing because Enter travels
            // on its key.
            await k.SendKeyEventAsync(0x41, true);
            await k.SendCharEventAsync('a');
            await k.SendKeyEventAsync(0x41, false);
            await k.SendCharEventAsync('é');
            await k.SendCharEventAsync('ж');
            await k.SendCharEventAsync('\r');
            Assert.Equal(new[] { "+61", "-61", "+E9", "-E9", "+1000436", "-1000436" }, r.Sent);
            r.Sent.Clear();

            // With Ctrl held the key itself is sent, as the lowercase keysym 0x63, and the control
            // char '\x03' that follows is ignored.
            await k.SendKeyEventAsync(0x11, true);
            await k.SendKeyEventAsync(0x43, true);
            await k.SendCharEventAsync('\x03');
            await k.SendKeyEventAsync(0x43, false);
            await k.SendKeyEventAsync(0x11, false);
            Assert.Equal(new[] { "+FFE3", "+63", "-63", "-FFE3" }, r.Sent);
            r.Sent.Clear();

            // Ctrl with Alt is AltGr: the char decides.
            await k.SendKeyEventAsync(0x11, true);
            await k.SendKeyEventAsync(0x12, true);
            await k.SendKeyEventAsync(0x45, true);
            await k.SendCharEventAsync('€');
            Assert.Equal(new[] { "+FFE3", "+FFE9", "+10020AC", "-10020AC" }, r.Sent);
        }

        [Fact]
        public async Task Where_no_chars_follow_keys_as_in_WPF_a_key_sends_the_char_it_types()
        {
            // As the WPF controller makes it: Windows keys off, no char after a key.
            var (k, r) = Make(true, true);
            // Here the key events have to carry the char: 'A' alone gives 0x61 and 0x41 under
            // Shift, '2' gives 0x40 and 0xBA gives 0x3A under Shift, and Ctrl+C still sends 0x63
            // after the held Ctrl.
            await Press(k, 0x41);
            await k.SendKeyEventAsync(0x10, true, 0x2A << 16);
            await Press(k, 0x41);
            await Press(k, 0x32);
            await Press(k, 0xBA);
            await k.SendKeyEventAsync(0x10, false, 0x2A << 16);
            await Press(k, 0x31);
            await k.SendKeyEventAsync(0x11, true);
            await Press(k, 0x43);
            Assert.Equal(new[] { "+61", "-61", "+FFE1", "+41", "-41", "+40", "-40", "+3A", "-3A", "-FFE1", "+31", "-31", "+FFE3", "+63", "-63" }, r.Sent);
        }

        [Fact]
        public async Task Cad_blocking_and_no_sender()
        {
            var (k, r) = Make();
            // CAD is built as Ctrl down, Alt down, Delete down and up, then the modifiers released
            // in reverse order.
            k.SendCAD();
            Assert.Equal(new[] { "+FFE3", "+FFE9", "+FFFF", "-FFFF", "-FFE9", "-FFE3" }, r.Sent);
            r.Sent.Clear();
            // While the controller is blocked, keys and CAD are dropped; after unblocking,
            // ResetSender detaches the recorder, so the later char and key go nowhere and must not
            // throw.
            k.IsBlocked = true;
            await Press(k, 0x74);
            k.SendCAD();
            k.IsBlocked = false;
            k.ResetSender();
            await k.SendCharEventAsync('x');
            Assert.Empty(r.Sent);
            await k.ProcessKeyEventAsync(0x74, 0);
            // The low-level hook is Windows-only: on Unix the test expects registering it to fail
            // with a type-load error, and on either platform the hook ends up not registered.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                Assert.ThrowsAny<System.TypeLoadException>(() => k.RegisterLLHook());
            Assert.False(k.IsLowLevelHookRegistered);
        }

        [Fact]
        public async Task Keys_reach_the_server_as_keysyms()
        {
            using (var server = new StandIn())
            using (var core = ViewerCoreFactory.Create())
            {
                await core.StartAsync("127.0.0.1", server.Port);
                Wait.Until(() => core.State == ViewerState.Connected);
                var k = new Keyboard();
                k.SetSender(core);
                await k.SendCharEventAsync('h');
                // ProcessKeyEventAsync takes the raw data word: 0 is a press and bit 31 marks a
                // release, as in Press.
                await k.ProcessKeyEventAsync(0x11, 0);
                await k.ProcessKeyEventAsync(0x43, 0);
                await k.ProcessKeyEventAsync(0x43, 1u << 31);
                await k.ProcessKeyEventAsync(0x11, 1u << 31);
                await Press(k, 0x26, Extended);
                await Press(k, 0x74);
                k.SendCAD();
                // WaitLine searches every line printed so far, so this checks that each event
                // arrived but not their order; a repeated line, such as Ctrl down for CAD, is
                // matched by the earlier one.
                foreach (var line in new[] { "1 key=0x0068", "0 key=0x0068", "1 key=0xFFE3", "1 key=0x0063", "0 key=0x0063", "0 key=0xFFE3",
                             "1 key=0xFF52", "0 key=0xFF52", "1 key=0xFFC2", "0 key=0xFFC2", "1 key=0xFFE9", "1 key=0xFFFF", "0 key=0xFFFF" })
                    server.WaitLine(l => l == "KeyEvent down=" + line);
            }
        }
    }
}
