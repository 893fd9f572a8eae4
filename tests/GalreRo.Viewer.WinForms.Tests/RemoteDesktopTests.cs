/*
 * Exercises the WinForms RemoteDesktop control end to end against a StandIn server. It covers
 * connecting and painting, fixed and automatic scaling, repainting from the frame buffer, screen
 * selection, mouse and keyboard input, the clipboard, the password and dispatcher dialogs, and
 * pausing, stopping and restarting. Each test hosts the control in a FormHost, reads its state
 * through Ui calls on the form's thread and polls with Until. Results are checked as pixels in a
 * Snapshot or as lines the server logs. Pixel positions add the offset at which the remote desktop
 * is centred in the control.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GalreRo.RemoteCoreSDK.Tests;
using Xunit;

namespace GalreRo.Viewer.WinForms.Tests
{
    public class RemoteDesktopTests
    {
        /// <summary>
        /// Polls every 50 ms. The condition is checked before the deadline, so one that turns true
        /// just at the timeout still passes; a condition that throws ends the wait with its
        /// exception.
        /// </summary>
        private static void Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met");
                Thread.Sleep(50);
            }
        }

        private static FormHost Connected(StandIn server, Action<TestDesktop> setup = null, int width = 800, int height = 600)
        {
            // Port is set before the caller's setup, so setup can adjust further properties before
            // Start.
            var host = new FormHost(d => { d.Port = server.Port; setup?.Invoke(d); }, width, height);
            host.Ui(() => host.Desktop.Start());
            // IsConnected is read on the UI thread inside each poll.
            Until(() => host.Ui(() => host.Desktop.IsConnected));
            return host;
        }

        [Fact]
        public void Connects_and_paints_the_desktop()
        {
            using (var server = new StandIn("--name Painted"))
            using (var host = Connected(server))
            {
                // The name given to the server with --name comes back as RemoteDesktopName.
                Assert.Equal("Painted", host.Ui(() => host.Desktop.RemoteDesktopName));
                // The 640x480 desktop is centred in 800x600; its (320, 240) is 0x7F7FC0.
                Until(() => host.Snapshot().GetPixel(80 + 320, 60 + 240).ToArgb() == Color.FromArgb(0x7F, 0x7F, 0xC0).ToArgb());
            }
        }

        /// <summary>
        /// Colour of the remote pixel at (320, 240), looked for again after scaling and repainting.
        /// </summary>
        private static readonly int Desktop320x240 = Color.FromArgb(0x7F, 0x7F, 0xC0).ToArgb();

        [Fact]
        public void A_fixed_scale_scrolls_and_auto_scale_fills_the_control()
        {
            using (var server = new StandIn())
            using (var host = Connected(server, null, 400, 300))
            {
                // At full scale a 400 by 300 control cannot hold the 640 by 480 desktop, so the
                // control scrolls over its whole size.
                Until(() => host.Ui(() => host.Desktop.AutoScrollMinSize) == new Size(640, 480));
                Assert.True(host.Ui(() => host.Desktop.AutoScroll));

                host.Ui(() => host.Desktop.Scale = 50);
                // At 50% the desktop is 320 by 240, centred with offsets (400-320)/2=40 and
                // (300-240)/2=30, so its (320, 240) lands at (40+160, 30+120).
                Until(() => host.Snapshot().GetPixel(40 + 160, 30 + 120).ToArgb() == Desktop320x240);
                Assert.Equal(new Size(320, 240), host.Ui(() => host.Desktop.AutoScrollMinSize));

                // Auto scale drops the scroll bars. Both 400/640 and 300/480 give 0.625, so the
                // desktop fills the control exactly and its (320, 240) is drawn at (200, 150).
                host.Ui(() => host.Desktop.IsAutoScale = true);
                Assert.False(host.Ui(() => host.Desktop.AutoScroll));
                Until(() => host.Snapshot().GetPixel(200, 150).ToArgb() == Desktop320x240);
                // A click lands on the remote point under it: (100, 75) of 400x300 is (160, 120).
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 100, 75, true));
                // The click position divided by 0.625 gives the remote point.
                server.WaitLine(l => l == "PointerEvent mask=1 x=160 y=120");
            }
        }

        [Fact]
        public void A_repaint_after_partial_updates_shows_the_frame_buffer()
        {
            using (var server = new StandIn())
            using (var host = Connected(server))
            {
                // The full update asked for once the core is accepted comes first.
                Until(() => host.Snapshot().GetPixel(80 + 320, 60 + 240).ToArgb() == Desktop320x240);
                Thread.Sleep(500);
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 300, 60 + 200, true));
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 50, 60 + 400, false));
                // The press at remote (300, 200) and the release at (50, 400) are sent to the
                // server. The wait ends once red shows at remote (48, 398), two pixels up and left
                // of the release point.
                Until(() => host.Snapshot().GetPixel(80 + 48, 60 + 398).ToArgb() == Color.Red.ToArgb());
                RemoteCoreSDK.Viewer.FrameBufferCapturedEventArgs captured = null;
                host.Ui(() => host.Desktop.Captured += (s, e) => captured = e);
                // Captured delivers the frame buffer, which serves as the reference for every
                // painted pixel.
                host.Ui(() => host.Desktop.CaptureScreen());
                Until(() => captured != null);
                // The snapshot paints the whole control again from its bitmap.
                var snapshot = host.Snapshot();
                // Format32bppRgb keeps four bytes per pixel, so each 640-pixel row is 2560 bytes.
                // Rows are addressed through Stride, which may be wider.
                var bits = snapshot.LockBits(new Rectangle(Point.Empty, snapshot.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                var painted = new byte[640 * 4];
                var differing = 0;
                for (var row = 0; row < 480; row++)
                {
                    // Copies one remote row, starting at client (80, 60 + row), the desktop's
                    // origin in the 800 by 600 control.
                    System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + (60 + row) * bits.Stride + 80 * 4, painted, 0, painted.Length);
                    // The fourth byte of each pixel is unused in this format and is skipped. The
                    // other three must equal the captured buffer at the same offset of its
                    // row-major layout.
                    for (var i = 0; i < painted.Length; i++)
                        if (i % 4 != 3 && painted[i] != captured.RemoteFrameBuffer.Buffer[row * 640 * 4 + i])
                            differing++;
                }
                snapshot.UnlockBits(bits);
                Assert.Equal(0, differing);
            }
        }

        [Fact]
        public void A_selected_screen_is_shown_alone()
        {
            using (var server = new StandIn("--screens 2"))
            using (var host = Connected(server))
            {
                // With --screens 2 the control lists three entries, and the one at index 2 covers
                // the right half of the desktop.
                Until(() => host.Ui(() => host.Desktop.RemoteScreens.Count) == 3);
                RemoteCoreSDK.Viewer.Data.RemoteScreen changed = null;
                host.Ui(() => host.Desktop.CurrentRemoteScreenChanged += (s, screen) => changed = screen);
                var right = host.Ui(() => host.Desktop.RemoteScreens[2]);
                Assert.Equal(new Rectangle(320, 0, 320, 480), right.Rectangle);
                host.Ui(() => host.Desktop.SelectRemoteScreen(right));
                // The selection is reported through CurrentRemoteScreenChanged, whose handler
                // records the screen.
                Until(() => Equals(changed, right));
                Assert.Equal(right, host.Ui(() => host.Desktop.CurrentRemoteScreen));
                // The 320x480 screen is centred: client (400, 300) is its (160, 240), remote (480, 240).
                Until(() => host.Snapshot().GetPixel(400, 300).ToArgb() == Color.FromArgb(191, 127, 0x40).ToArgb());
            }
        }

        [Fact]
        public void Mouse_and_keys_go_out_unless_input_is_ignored()
        {
            using (var server = new StandIn())
            using (var host = Connected(server))
            {
                // Client (90, 80) minus the (80, 60) centring offset is remote (10, 20). The press
                // and release arrive as masks 1 and 0.
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 10, 60 + 20, true));
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 10, 60 + 20, false));
                server.WaitLine(l => l == "PointerEvent mask=1 x=10 y=20");
                server.WaitLine(l => l == "PointerEvent mask=0 x=10 y=20");
                // Three window messages are passed in: one key going down, the same key going up,
                // and the character 'h'. The server must log the key's press and release, then the
                // press of 0x0068.
                host.Ui(() => host.Desktop.Message(0x0100, (IntPtr)0x74, (IntPtr)0x003F0001));
                host.Ui(() => host.Desktop.Message(0x0101, (IntPtr)0x74, unchecked((IntPtr)(int)0xC03F0001)));
                host.Ui(() => host.Desktop.Message(0x0102, (IntPtr)'h', (IntPtr)0x00230001));
                server.WaitLine(l => l == "KeyEvent down=1 key=0xFFC2");
                server.WaitLine(l => l == "KeyEvent down=0 key=0xFFC2");
                server.WaitLine(l => l == "KeyEvent down=1 key=0x0068");
                // Only the first key press of SendCad in the server log is checked.
                host.Ui(() => host.Desktop.SendCad());
                server.WaitLine(l => l == "KeyEvent down=1 key=0xFFFF");

                // With IgnoreInput set, neither the press at remote (30, 40) nor the next key
                // message may reach the server. The fixed 500 ms wait gives them time to show up
                // if they were sent.
                host.Ui(() => host.Desktop.IgnoreInput = true);
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 30, 60 + 40, true));
                host.Ui(() => host.Desktop.Message(0x0100, (IntPtr)0x75, (IntPtr)0x00400001));
                Thread.Sleep(500);
                Assert.Equal(0, server.Count(l => l.Contains("x=30 y=40") || l.Contains("0xFFC3")));

                // Under Mono there is no user32 for the hook; the failure reaches the caller.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Assert.IsType<RemoteCoreSDK.Viewer.Exceptions.ViewerCoreException>(host.Ui(() => Record.Exception(() => host.Desktop.RegisterLowLevelHooks())));
            }
        }

        [Fact]
        public void The_clipboard_goes_both_ways()
        {
            using (var server = new StandIn("--cut-text from-server"))
            using (var host = Connected(server, d => d.ClipboardEnabled = true))
            {
                // Clipboard calls run on the STA UI thread. Text sent by the server must become
                // the local clipboard text.
                Until(() => host.Ui(() => System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null) == "from-server");
                host.Ui(() => System.Windows.Forms.Clipboard.SetText("local text"));
                // Windows tells the control of a clipboard change with WM_CLIPBOARDUPDATE; Mono
                // has no such registration, so the test delivers the message.
                host.Ui(() => host.Desktop.Message(0x031D, IntPtr.Zero, IntPtr.Zero));
                server.WaitLine(l => l == "ClientCutText 'local text'");
            }
        }

        /// <summary>
        /// Polls the open forms on the UI thread and keeps the first one of type T; the assignment
        /// inside the condition carries it out of the loop.
        /// </summary>
        private static T OpenDialog<T>(FormHost host) where T : Form
        {
            T dialog = null;
            Until(() => (dialog = host.Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault())) != null);
            return dialog;
        }

        [Fact]
        public void The_password_and_dispatcher_dialogs_ask_the_user()
        {
            using (var server = new StandIn("--password pw --dispatcher-id 77"))
            {
                // Connected is not used here: it would wait for IsConnected, which this test
                // expects only after both dialogs are answered.
                var host = new FormHost(d => d.Port = server.Port);
                using (host)
                {
                    host.Ui(() => host.Desktop.Start());
                    // The dispatcher dialog is expected before the password dialog.
                    var dispatcher = OpenDialog<Dialogs.DispatcherDataDialog>(host);
                    host.Ui(() =>
                    {
                        // Controls are found by name, searching nested children too, and the click
                        // submits what was typed.
                        dispatcher.Controls.Find("hostIdBox", true)[0].Text = "77";
                        ((Button)dispatcher.Controls.Find("submitButton", true)[0]).PerformClick();
                    });
                    var password = OpenDialog<Dialogs.AuthenticationDialog>(host);
                    host.Ui(() =>
                    {
                        password.Controls.Find("passwordBox", true)[0].Text = "pw";
                        ((Button)password.Controls.Find("submitButton", true)[0]).PerformClick();
                    });
                    Until(() => host.Ui(() => host.Desktop.IsConnected));
                    server.WaitLine(l => l == "Dispatcher ID:77");
                    server.WaitLine(l => l == "VncAuth ok");
                }
            }
        }

        [Fact]
        public void Capture_pause_stop_and_start()
        {
            using (var server = new StandIn())
            using (var host = Connected(server))
            {
                RemoteCoreSDK.Viewer.FrameBufferCapturedEventArgs captured = null;
                host.Ui(() => host.Desktop.Captured += (s, e) => captured = e);
                host.Ui(() => host.Desktop.CaptureScreen());
                Until(() => captured != null);
                // The captured frame buffer has the full 640-pixel desktop width.
                Assert.Equal(640, captured.RemoteFrameBuffer.Width);

                // The request already with the server may still be answered, by the first
                // change; the second change waits for the resume.
                host.Ui(() => host.Desktop.PauseUpdates = true);
                Thread.Sleep(1000);
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 100, 60 + 100, true));
                Thread.Sleep(500);
                host.Ui(() => host.Desktop.Mouse(MouseButtons.Left, 80 + 200, 60 + 200, true));
                // Waiting for the second press in the server log shows that the input went out
                // while updates were paused.
                server.WaitLine(l => l == "PointerEvent mask=1 x=200 y=200");
                Thread.Sleep(500);
                // The stand-in's white square reaches from (198, 198); the local cursor starts at (200, 200).
                Assert.NotEqual(Color.White.ToArgb(), host.Snapshot().GetPixel(80 + 198, 60 + 198).ToArgb());
                host.Ui(() => host.Desktop.PauseUpdates = false);
                // Resuming lets the held update through, and the square appears.
                Until(() => host.Snapshot().GetPixel(80 + 198, 60 + 198).ToArgb() == Color.White.ToArgb());

                host.Ui(() => host.Desktop.Stop());
                // IsStarted is false at once, while IsConnected is polled because the disconnect
                // completes later.
                Assert.False(host.Ui(() => host.Desktop.IsStarted));
                Until(() => !host.Ui(() => host.Desktop.IsConnected));
                host.Ui(() => host.Desktop.Start());
                Until(() => host.Ui(() => host.Desktop.IsConnected));
                // One ClientInit is logged for each connection: the first one and the restart.
                Assert.Equal(2, server.Count(l => l.StartsWith("ClientInit")));
            }
        }
    }
}
