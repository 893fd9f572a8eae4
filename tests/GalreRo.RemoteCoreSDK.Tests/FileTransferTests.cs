using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// File transfer through the core API against the stand-in's --files folder.
    /// </summary>
    public sealed class FileTransferTests : IDisposable
    {
        /// <summary>
        /// New Guid-named folders for each instance; xUnit builds a new instance for every test, so
        /// no two tests share folders.
        /// </summary>
        private readonly string _local = Path.Combine(Path.GetTempPath(), "ft-local-" + Guid.NewGuid().ToString("N"));
        private readonly string _served = Path.Combine(Path.GetTempPath(), "ft-served-" + Guid.NewGuid().ToString("N"));
        private readonly StandIn _server;
        private readonly IViewerCore _viewer;
        private readonly IFileTransferCore _ft;
        /// <summary>
        /// Written by the Error handler under a lock on the list itself.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        public FileTransferTests()
        {
            Directory.CreateDirectory(_local);
            Directory.CreateDirectory(_served);
            _server = new StandIn($"--files {_served}");
            _viewer = ViewerCoreFactory.Create();
            var extension = new FileTransferExtension();
            _viewer.RegisterExtension(extension);
            // Blocks on StartAsync, as a constructor cannot await; the extension becomes usable
            // only later, hence the wait, and the CompressionSupport line is awaited before any
            // test starts.
            _viewer.StartAsync("127.0.0.1", _server.Port).Wait();
            Wait.Until(() => extension.IsAvailable);
            _server.WaitLine(l => l == "FileTransfer CompressionSupport");
            _ft = extension.Core;
            _ft.Error += (s, e) => { lock (_errors) _errors.Add(e.Message); };
        }

        /// <summary>
        /// The remote root lists the served folder by its own name, so remote paths begin with this
        /// name, as in Remote + "/made".
        /// </summary>
        private string Remote => Path.GetFileName(_served);

        /// <summary>
        /// A local path as the panels write it: no leading slash.
        /// </summary>
        private static string Panel(string path) => path.TrimStart('/');

        /// <summary>
        /// Builds an entry as the panels pass it: a name plus the folder flag, the only two fields
        /// these tests set.
        /// </summary>
        private static FileTransferInfo Info(string name, bool folder = false) => new FileTransferInfo(name) { IsDirectory = folder };

        /// <summary>
        /// Creates tree/a.txt holding "alpha" (5 bytes) and tree/sub/b.bin of 200000 bytes whose
        /// byte i is the low byte of i*7, so the tree totals 200005 bytes and a shifted or cut copy
        /// of b.bin does not compare equal.
        /// </summary>
        private void MakeTree(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "tree", "sub"));
            File.WriteAllText(Path.Combine(root, "tree", "a.txt"), "alpha");
            File.WriteAllBytes(Path.Combine(root, "tree", "sub", "b.bin"), Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());
        }

        [Fact]
        public async Task Lists_both_sides()
        {
            File.WriteAllText(Path.Combine(_local, "here.txt"), "x");
            File.WriteAllText(Path.Combine(_served, "there.txt"), "xy");
            // "/" on the remote side lists only the served folder; listing that folder by name
            // then shows there.txt with its 2-byte size.
            var root = await _ft.GetFileSystemEntries(FileTransferSide.Remote, "/", true);
            Assert.Equal(new[] { Remote }, root.Select(n => n.Name));
            Assert.True(root.Single().IsFolder);
            var remote = await _ft.GetFileSystemEntries(FileTransferSide.Remote, Remote, true);
            Assert.Equal(2, remote.Single(n => n.Name == "there.txt").Size);
            // Local listings take the trimmed path; the later check expects a tmp entry at the
            // local root, which holds for a temporary path under /tmp.
            var local = await _ft.GetFileSystemEntries(FileTransferSide.Local, Panel(_local), false);
            Assert.Equal(new[] { "here.txt" }, local.Select(n => n.Name));
            Assert.Contains(await _ft.GetFileSystemEntries(FileTransferSide.Local, "/", false), n => n.Name == "tmp");
#pragma warning disable CS0618
            Assert.Equal(new[] { "there.txt" }, (await _ft.RemoteFileList(Remote)).Select(i => i.Name));
#pragma warning restore CS0618
            // Lists and data go compressed, as the stand-in supports it.
            _server.WaitLine(l => l == $"FileTransfer FileList '{Remote}' compressed=True");
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task A_folder_tree_goes_up_and_comes_back_the_same()
        {
            MakeTree(_local);
            var progress = new List<ulong>();
            _ft.CopyProgress += (s, e) => progress.Add(e.TotalBytesCopied);
            await _ft.Upload(new[] { Info("tree", true) }, Remote, Panel(_local));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_local, "tree", "sub", "b.bin")), File.ReadAllBytes(Path.Combine(_served, "tree", "sub", "b.bin")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_served, "tree", "a.txt")));
            // The last running total is the whole tree: 5 bytes of a.txt plus 200000 of b.bin.
            Assert.Equal(200005ul, progress.Last());
            _server.WaitLine(l => l.StartsWith("FileTransfer UploadData level=6"));

            var back = Path.Combine(_local, "back");
            Directory.CreateDirectory(back);
            // Upload and Download both take the destination folder before the source, so here the
            // local back folder comes first.
            await _ft.Download(new[] { Info("tree", true) }, Panel(back), Remote);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_served, "tree", "sub", "b.bin")), File.ReadAllBytes(Path.Combine(back, "tree", "sub", "b.bin")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(back, "tree", "a.txt")));
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task Folders_are_made_renamed_and_deleted_on_both_sides()
        {
            // Each side has its own create, rename and delete calls; local ones take panel paths,
            // remote ones paths under Remote.
            await _ft.LocalFolderCreate(Panel(Path.Combine(_local, "made")));
            await _ft.RemoteFolderCreate(Remote + "/made");
            Assert.True(Directory.Exists(Path.Combine(_local, "made")) && Directory.Exists(Path.Combine(_served, "made")));

            await _ft.LocalFilesRename(Info("made", true), Info("renamed", true), Panel(_local));
            await _ft.RemoteFilesRename(Info("made", true), Info("renamed", true), Remote);
            Assert.True(Directory.Exists(Path.Combine(_local, "renamed")) && Directory.Exists(Path.Combine(_served, "renamed")));

            MakeTree(_local);
            MakeTree(_served);
            // Deleting both folders on each side must leave both roots empty, tree/sub and its
            // 200000-byte file included.
            await _ft.LocalFilesDelete(new[] { Info("tree", true), Info("renamed", true) }, Panel(_local));
            await _ft.RemoteFilesDelete(new[] { Info("tree", true), Info("renamed", true) }, Remote);
            Assert.Empty(Directory.GetFileSystemEntries(_local));
            Assert.Empty(Directory.GetFileSystemEntries(_served));
            Assert.Empty(_errors);
        }

        [Fact]
        public async Task Conflicts_are_answered_each_way()
        {
            File.WriteAllText(Path.Combine(_local, "1.txt"), "new one");
            File.WriteAllText(Path.Combine(_local, "2.txt"), "new two");
            File.WriteAllText(Path.Combine(_served, "1.txt"), "old");
            File.WriteAllText(Path.Combine(_served, "2.txt"), "old");
            var files = new[] { Info("1.txt"), Info("2.txt") };
            var answers = new Queue<(TargetFileExistAction, bool)>();
            var asked = new List<string>();
            // Runs while Status is ConflictActionRequested; each call records the target path and
            // answers with the next queued action, so the queue holds exactly the questions each
            // copy is expected to ask. The test shows a true flag covering the remaining conflicts
            // of that copy.
            _ft.ResolveFilesConflict = context =>
            {
                Assert.Equal(FileTransferStatus.ConflictActionRequested, _ft.Status);
                asked.Add(context.PathToTargetFile);
                var (action, all) = answers.Dequeue();
                context.ConfirmAction(action, all);
            };

            answers.Enqueue((TargetFileExistAction.Skip, false));
            answers.Enqueue((TargetFileExistAction.Overwrite, false));
            // Skip keeps the served 1.txt as "old" and Overwrite replaces 2.txt; both questions
            // name the remote targets.
            await _ft.Upload(files, Remote, Panel(_local));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_served, "1.txt")));
            Assert.Equal("new two", File.ReadAllText(Path.Combine(_served, "2.txt")));
            Assert.Equal(new[] { Remote + "/1.txt", Remote + "/2.txt" }, asked);

            // "old" is 3 bytes, so appending sends what follows them.
            answers.Enqueue((TargetFileExistAction.Append, true));
            await _ft.Upload(files, Remote, Panel(_local));
            // Appending sends " one", the bytes of "new one" after its first 3, giving "old one";
            // 2.txt already holds all 7 bytes of "new two" and stays the same. The true flag
            // covered both files, so only one more question came.
            Assert.Equal("old one", File.ReadAllText(Path.Combine(_served, "1.txt")));
            Assert.Equal("new two", File.ReadAllText(Path.Combine(_served, "2.txt")));
            Assert.Equal(3, asked.Count);

            answers.Enqueue((TargetFileExistAction.Cancel, false));
            // Cancel at the first download conflict leaves both local files as they were and puts
            // the status back to Normal.
            await _ft.Download(files, Panel(_local), Remote);
            Assert.Equal("new one", File.ReadAllText(Path.Combine(_local, "1.txt")));
            Assert.Equal("new two", File.ReadAllText(Path.Combine(_local, "2.txt")));
            Assert.Equal(4, asked.Count);
            Assert.Equal(FileTransferStatus.Normal, _ft.Status);
        }

        [Fact]
        public async Task A_failed_remote_request_is_reported_and_terminate_stops_a_copy()
        {
            // A rename of a missing remote file does not throw; it reports through Error with the
            // file name.
            await _ft.RemoteFilesRename(Info("missing.txt"), Info("other.txt"), Remote);
            Assert.Contains(_errors, e => e.Contains("missing.txt") && e.Contains("does not exist"));
            // Listing a missing remote folder returns an empty list and reports through Error.
            var listed = await _ft.GetFileSystemEntries(FileTransferSide.Remote, "nowhere", true);
            Assert.Empty(listed);
            Assert.Contains(_errors, e => e.StartsWith("Error receiving files list from 'nowhere'"));

            File.WriteAllBytes(Path.Combine(_local, "big.bin"), new byte[8 * 1024 * 1024]);
            // Terminating from the first progress report on leaves the 8 MiB upload short, while
            // OperationFinished still fires once.
            _ft.CopyProgress += (s, e) => _ft.TerminateCurrentOperation();
            var finished = 0;
            _ft.OperationFinished += (s, e) => finished++;
            await _ft.Upload(new[] { Info("big.bin") }, Remote, Panel(_local));
            Assert.True(new FileInfo(Path.Combine(_served, "big.bin")).Length < 8 * 1024 * 1024);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void A_session_ended_during_a_local_job_ends_it_quietly()
        {
            MakeTree(_local);
            var jobs = new Func<IFileTransferCore, Task>[]
            {
                ft => ft.LocalFolderCreate(Panel(Path.Combine(_local, "made"))),
                ft => ft.LocalFilesRename(Info("tree", true), Info("renamed", true), Panel(_local)),
                ft => ft.LocalFilesDelete(new[] { Info("renamed", true) }, Panel(_local)),
            };
            foreach (var job in jobs)
            {
                var extension = new FileTransferExtension();
                using (var viewer = ViewerCoreFactory.Create())
                using (var release = new ManualResetEventSlim())
                using (var started = new ManualResetEventSlim())
                {
                    viewer.RegisterExtension(extension);
                    viewer.StartAsync("127.0.0.1", _server.Port).Wait();
                    Wait.Until(() => extension.IsAvailable);
                    // OperationStarted holds the job for up to 5 seconds, so Stop runs while the
                    // job is held; after release the job must finish without a fault within 5
                    // seconds, with the viewer Disconnected.
                    extension.Core.OperationStarted += (s, e) => { started.Set(); release.Wait(5000); };
                    var running = job(extension.Core);
                    Assert.True(started.Wait(5000));
                    viewer.Stop();
                    release.Set();
                    Assert.True(running.Wait(5000));
                    Assert.Equal(ViewerState.Disconnected, viewer.State);
                }
            }
            // The folder was made and renamed; the delete stopped before its first entry.
            Assert.True(Directory.Exists(Path.Combine(_local, "made")));
            Assert.True(Directory.Exists(Path.Combine(_local, "renamed", "sub")));
        }

        [Fact]
        public async Task A_session_ended_mid_download_fails_the_copy_and_the_next_session_starts_clean()
        {
            File.WriteAllBytes(Path.Combine(_served, "big.bin"), new byte[5 * 1024 * 1024]);
            var port = StandIn.FreePort();
            var extension = new FileTransferExtension();
            // The start step registers the extension on the core it is given and connects that
            // core to the port.
            var consumer = new TestConsumer(core =>
            {
                core.RegisterExtension(extension);
                return core.StartAsync("127.0.0.1", port);
            });
            var manager = new CoreManager(consumer, new LoggersConnector()) { AutoReconnectMode = AutoReconnectMode.Always };
            var errors = new List<string>();
            // Handlers go on extension.Core before any connection, and the same extension.Core is
            // used again after the reconnect.
            extension.Core.Error += (s, e) => { lock (errors) errors.Add(e.Message); };
            var halfway = new TaskCompletionSource<bool>();
            extension.Core.CopyProgress += (s, e) => { if (e.TotalBytesCopied > 1024 * 1024) halfway.TrySetResult(true); };
            Task download;
            using (new StandIn($"--files {_served}", port))
            {
                await manager.Start();
                Wait.Until(() => extension.IsAvailable, 15000);
                download = extension.Core.Download(new[] { Info("big.bin") }, Panel(_local), Remote);
                Assert.True(halfway.Task.Wait(10000));
            }
            // The download task completes within the wait instead of hanging, and the ended
            // session is reported through Error.
            Assert.True(download.Wait(10000));
            Assert.Contains(errors, e => e == "The file transfer session has ended");
            Assert.False(extension.IsAvailable);
            // With no session, a request fails at once.
            Assert.Empty(await extension.Core.GetFileSystemEntries(FileTransferSide.Remote, Remote, true));
            Assert.Contains(errors, e => e == "File transfer is not available");

            using (var again = new StandIn($"--files {_served}", port))
            {
                Wait.Until(() => extension.IsAvailable, 20000);
                var listed = await extension.Core.GetFileSystemEntries(FileTransferSide.Remote, Remote, true);
                Assert.Contains(listed, n => n.Name == "big.bin");
                Assert.Equal(1, again.Count(l => l.StartsWith("ClientInit")));
            }
            manager.Stop();
        }

        public void Dispose()
        {
            _viewer.Dispose();
            _server.Dispose();
            Directory.Delete(_local, true);
            Directory.Delete(_served, true);
        }
    }
}
