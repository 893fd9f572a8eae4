/*
 * Runs a form holding a TestDesktop on its own STA thread with a message loop. Tests on other
 * threads drive the control through Ui, which marshals each call with Form.Invoke and waits for
 * it. The constructor returns only once the form has been shown, and Dispose stops the desktop and
 * closes the form before joining the thread. TestDesktop exposes the protected mouse and
 * window-message handlers so input can be fed in directly.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GalreRo.Viewer.WinForms;

namespace GalreRo.Viewer.WinForms.Tests
{
    /// <summary>
    /// A RemoteDesktop on a shown form, with its own UI thread and message loop.
    /// </summary>
    public sealed class FormHost : IDisposable
    {
        private readonly Thread _thread;
        public Form Form;
        public TestDesktop Desktop;

        public FormHost(Action<TestDesktop> setup, int width = 800, int height = 600)
        {
            var ready = new ManualResetEventSlim();
            // Form and Desktop are assigned on the new thread. The constructor thread uses them
            // only after the Shown event has set ready.
            _thread = new Thread(() =>
            {
                Form = new Form { ClientSize = new Size(width, height), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
                Desktop = new TestDesktop { Dock = DockStyle.Fill, RemoteHostAddress = "127.0.0.1" };
                setup(Desktop);
                Form.Controls.Add(Desktop);
                Form.Shown += (s, e) => ready.Set();
                Application.Run(Form);
            });
            // WinForms controls and the clipboard need an STA thread. As a background thread, it
            // does not keep the process alive if the loop never ends.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            if (!ready.Wait(20000)) throw new TimeoutException("The form did not show");
        }

        public T Ui<T>(Func<T> func) => (T)Form.Invoke(func);

        public void Ui(Action action) => Form.Invoke(action);

        /// <summary>
        /// The control as painted now.
        /// </summary>
        public Bitmap Snapshot() => Ui(() =>
        {
            var bitmap = new Bitmap(Desktop.ClientSize.Width, Desktop.ClientSize.Height);
            Desktop.DrawToBitmap(bitmap, new Rectangle(Point.Empty, Desktop.ClientSize));
            return bitmap;
        });

        public void Dispose()
        {
            try
            {
                // Exceptions are swallowed because the form may already be closed. The join is
                // bounded so a stuck loop cannot hang the test.
                Ui(() => { Desktop.Stop(); Form.Close(); });
            }
            catch (Exception) { }
            _thread.Join(5000);
        }
    }

    /// <summary>
    /// Lets a test hand the control mouse and window messages as Windows would.
    /// </summary>
    public class TestDesktop : RemoteDesktop
    {
        public void Mouse(MouseButtons button, int x, int y, bool down)
        {
            // A single click with no wheel delta.
            var args = new MouseEventArgs(button, 1, x, y, 0);
            if (down) OnMouseDown(args); else OnMouseUp(args);
        }

        public void Message(int msg, IntPtr wParam, IntPtr lParam)
        {
            // The message is built for the control's own handle and handed straight to WndProc,
            // without going through the message queue.
            var m = System.Windows.Forms.Message.Create(Handle, msg, wParam, lParam);
            WndProc(ref m);
        }
    }
}
