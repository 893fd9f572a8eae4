// A form hosting the RemoteDesktop control: WinFormsViewer HOST PORT [PASSWORD]
using System;
using System.Windows.Forms;
using GalreRo.RemoteCoreSDK.Extensions.Loggers.NLog;
using GalreRo.Viewer.WinForms;

namespace WinFormsViewer
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var viewer = new RemoteDesktop
            {
                Dock = DockStyle.Fill,
                RemoteHostAddress = args.Length > 0 ? args[0] : "127.0.0.1",
                Port = args.Length > 1 ? int.Parse(args[1]) : 5900,
                Password = args.Length > 2 ? args[2] : null,
                ClipboardEnabled = true,
            };
            viewer.UseNLog();
            var form = new Form { Text = "WinFormsViewer", ClientSize = new System.Drawing.Size(800, 600) };
            form.Controls.Add(viewer);
            // The title is rebuilt from the control's name and protocol on each connect.
            viewer.Connect += (s, e) => form.Text = $"{viewer.RemoteDesktopName} ({viewer.ProtocolString})";
            viewer.Disconnect += (s, e) => form.Text = "Disconnected";
            // The session starts when the form is first shown and stops when it begins closing.
            form.Shown += (s, e) => viewer.Start();
            form.FormClosing += (s, e) => viewer.Stop();
            Application.Run(form);
        }
    }
}
