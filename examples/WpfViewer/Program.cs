// A window hosting RemoteDesktopControl over its two file panels: WpfViewer HOST PORT [PASSWORD]
// (Windows only: WPF does not run elsewhere.)
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalreRo.RemoteCoreSDK.Extensions.Loggers.NLog;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.WPF;

namespace WpfViewer
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The port is parsed as ushort, so a value above 65535 or below zero throws
            // OverflowException.
            var viewer = new RemoteDesktopControl
            {
                RemoteHostAddress = args.Length > 0 ? args[0] : "127.0.0.1",
                Port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)5900,
                Password = args.Length > 2 ? args[2] : null,
                ClipboardEnabled = true,
                IsAutoScale = true,
            };
            viewer.UseNLog();
            var grid = new Grid();
            // Star heights give the viewer three quarters of the height and the file panels the
            // last quarter; the viewer spans both columns.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumnSpan(viewer, 2);
            grid.Children.Add(viewer);
            // Each tuple gives a panel its side, column and starting path, read from the viewer
            // now, before any connection.
            foreach (var (side, column, path) in new[] { (FileTransferSide.Local, 0, viewer.FileTransferLocalPath), (FileTransferSide.Remote, 1, viewer.FileTransferRemotePath) })
            {
                var panel = new FileTransferPanel { Side = side, CurrentPath = path };
                Grid.SetRow(panel, 1);
                Grid.SetColumn(panel, column);
                grid.Children.Add(panel);
                // Panels receive the file transfer core only on connect; each handler captures its
                // own panel because a foreach variable is fresh per iteration.
                viewer.Connect += (s, e) => panel.FileTransferCore = viewer.FileTransferCore;
            }
            var window = new Window { Title = "WpfViewer", Width = 1024, Height = 800, Content = grid };
            viewer.Connect += (s, e) => window.Title = $"{viewer.RemoteDesktopName} ({viewer.ProtocolString})";
            // Start waits until the window has loaded; closing the window stops the session.
            window.Loaded += (s, e) => viewer.Start();
            window.Closing += (s, e) => viewer.Stop();
            new Application().Run(window);
        }
    }
}
