using System.Collections.Generic;
using System.Linq;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    /// <summary>
    /// A tree walked one node at a time: the selected entries are siblings at the top, a folder's
    /// listing becomes its children.
    /// </summary>
    internal class FilesNode
    {
        private FilesNode(FileTransferInfo value, FilesNode parent)
        {
            Value = value;
            Parent = parent;
        }

        public FileTransferInfo Value { get; }
        public FilesNode Parent { get; }
        public FilesNode Child { get; private set; }
        public FilesNode Next { get; private set; }
        public bool HasChild => Child != null;
        public bool HasNext => Next != null;
        public bool HasParent => Parent != null;
        public bool IsTopLevel => Parent == null;

        public static FilesNode FromCollection(IEnumerable<FileTransferInfo> files) => Chain(files, null);

        private static FilesNode Chain(IEnumerable<FileTransferInfo> files, FilesNode parent)
        {
            FilesNode first = null, last = null;
            foreach (var file in files)
            {
                var node = new FilesNode(file, parent);
                if (last == null) first = node; else last.Next = node;
                last = node;
            }
            return first;
        }

        public void SetChild(IEnumerable<FileTransferInfo> files) => Child = Chain(files, this);

        public void RemoveChild() => Child = null;

        /// <summary>
        /// The names from the top entry down to this one, joined by '/'.
        /// </summary>
        public string GetAbsolutePath()
        {
            var names = new List<string>();
            for (var node = this; node != null; node = node.Parent)
                names.Add(node.Value.Name);
            names.Reverse();
            return string.Join("/", names);
        }

        public override string ToString() => GetAbsolutePath();
    }
}
