/*
 * Flattens selected local names under one root into an ordered list of files and directories, plus
 * their total byte count. Build walks the tree with an explicit stack instead of recursion and
 * records each directory before its contents. It tracks the directories currently open on the
 * walk, so a link pointing back to an ancestor is skipped rather than followed forever. Bad names
 * and unreadable entries are reported through the callback and left out. Cancellation stops the
 * walk and returns what was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    internal sealed class LocalTransferPlan
    {
        internal IReadOnlyList<Entry> Entries { get; private set; }
        internal ulong TotalBytes { get; private set; }

        internal static LocalTransferPlan Build(IReadOnlyList<string> names,
            string sourceRoot,
            Func<bool> isCancelled,
            Action<string, Exception> reportError)
        {
            var entries = new List<Entry>();
            // Entries wraps the same list filled below, so a plan returned early already exposes
            // every entry added up to that point.
            var plan = new LocalTransferPlan { Entries = entries.AsReadOnly() };
            var pending = new Stack<PendingEntry>();
            var directoryAncestors = new HashSet<string>(StringComparer.Ordinal);

            if (names.Count == 0 || isCancelled())
            {
                return plan;
            }

            string root;
            try
            {
                root = ResolveDirectory(sourceRoot, out _);
            }
            catch (Exception e)
            {
                reportError($"Unable to read local directory '{sourceRoot}'.", e);
                return plan;
            }

            // Names are pushed in reverse so the stack pops them in their given order.
            foreach (var name in names.Reverse())
            {
                // Only bare names are accepted: empty, ".", "..", or anything containing '/', '\',
                // ':' or NUL is reported and skipped.
                if (string.IsNullOrEmpty(name) ||
                    name == "." || name == ".." ||
                    name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0)
                {
                    reportError($"Invalid local transfer entry name '{name}'.", new IOException("Expected a file name."));
                    continue;
                }

                pending.Push(new PendingEntry { RelativePath = name, SourcePath = Path.Combine(root, name) });
            }

            while (pending.Count > 0 && !isCancelled())
            {
                var item = pending.Pop();

                // A marker, popped after all of a directory's children, removes that directory
                // from the set. The set therefore holds only the directories on the current path,
                // and a directory reached through two separate branches is listed twice.
                if (item.LeaveDirectory != null)
                {
                    directoryAncestors.Remove(item.LeaveDirectory);
                    continue;
                }

                try
                {
                    if ((File.GetAttributes(item.SourcePath) & FileAttributes.Directory) == 0)
                    {
                        var info = new FileTransferInfo(new FileInfo(item.SourcePath));
                        // An overflowing total throws OverflowException. The catch below rethrows
                        // it, so it leaves Build instead of being reported as one bad entry.
                        plan.TotalBytes = checked(plan.TotalBytes + info.Size);
                        entries.Add(new Entry(item.RelativePath, item.SourcePath, info, item.Depth));
                        continue;
                    }

                    // Directories are compared by resolved identity. The directory entry records
                    // the resolved path, while files keep the path under which they were found.
                    string sourcePath = ResolveDirectory(item.SourcePath, out string identity);
                    if (directoryAncestors.Contains(identity))
                    {
                        reportError($"Skipped directory cycle at '{item.SourcePath}'.",
                            new IOException("Directory refers to an ancestor."));
                        continue;
                    }

                    var children = Directory.GetFileSystemEntries(sourcePath);
                    if (isCancelled())
                    {
                        break;
                    }

                    directoryAncestors.Add(identity);
                    entries.Add(new Entry(item.RelativePath, sourcePath, new FileTransferInfo(Path.GetFileName(item.RelativePath))
                    {
                        IsDirectory = true
                    }, item.Depth));
                    // The leave marker is pushed beneath the children, so it pops only after the
                    // whole subtree. Children are pushed last to first so they pop in listing
                    // order. For names a (holding c.txt) and b.txt, the entries come out as a at
                    // depth 0, a/c.txt at depth 1, then b.txt at depth 0.
                    pending.Push(new PendingEntry { LeaveDirectory = identity });

                    for (int i = children.Length - 1; i >= 0; i--)
                    {
                        pending.Push(new PendingEntry
                        {
                            SourcePath = children[i],
                            RelativePath = Path.Combine(item.RelativePath, Path.GetFileName(children[i])),
                            Depth = item.Depth + 1
                        });
                    }
                }
                catch (OverflowException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    reportError($"Unable to prepare local entry '{item.SourcePath}'.", e);
                }
            }

            return plan;
        }

        /// <summary>
        /// Off Windows, ResolveLinkTarget(true) follows a chain of links to its final target, and a
        /// plain directory resolves to itself. That target's full path is both the returned path
        /// and the identity.
        /// </summary>
        private static string ResolveDirectory(string path, out string identity)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return WindowsDirectoryPath.ResolveForTraversal(path, out identity);
            }

            var directory = new DirectoryInfo(path);
            return identity = (directory.ResolveLinkTarget(true) ?? directory).FullName;
        }

        /// <summary>
        /// Fixed snapshot of one planned item; ToFileInfo builds a fresh FileTransferInfo from the
        /// copied fields.
        /// </summary>
        internal sealed class Entry
        {
            internal Entry(string relativePath, string sourcePath, FileTransferInfo info, int depth)
            {
                RelativePath = relativePath; SourcePath = sourcePath; Name = info.Name;
                Size = info.Size; LastModified = info.LastModified; IsDirectory = info.IsDirectory;
                Depth = depth;
            }
            internal string RelativePath { get; }
            internal string SourcePath { get; }
            internal string Name { get; }
            internal ulong Size { get; }
            internal ulong LastModified { get; }
            internal bool IsDirectory { get; }
            internal int Depth { get; }
            internal FileTransferInfo ToFileInfo()
            {
                return new FileTransferInfo(Name) { Size = Size, LastModified = LastModified, IsDirectory = IsDirectory };
            }
        }

        /// <summary>
        /// Stack item that is either an entry to inspect or, when LeaveDirectory is set, a marker
        /// that closes a directory. Depth stays 0 for top-level names.
        /// </summary>
        private sealed class PendingEntry
        {
            internal string RelativePath;
            internal string SourcePath;
            internal string LeaveDirectory;
            internal int Depth;
        }
    }
}
