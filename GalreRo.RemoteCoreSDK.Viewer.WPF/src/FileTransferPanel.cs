/*
 * A templated WPF control that shows the local or remote side of a file transfer and lets the user
 * browse folders, create, rename and delete entries, and start copies through an
 * IFileTransferCore. Setting CurrentPath, FileTransferCore or Side reloads the listing through
 * UpdateNodes, which asks the core for the entries of a path and publishes them as a sorted
 * collection view in NodesSource. The core reports failures through its Error event into
 * _lastError, which UpdateNodes checks after each listing to step back to a fallback folder.
 * Commands are built once in the constructor and read the selection from the ListBox taken from
 * the template, so OnApplyTemplate must have run before Delete or Edit can act.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Dialogs;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Models;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF;

public class FileTransferPanel : Control
{
    /// <summary>
    /// Defaults to the root "/"; each change reloads the listing, with the previous path as the
    /// folder to return to on failure.
    /// </summary>
    public static readonly DependencyProperty CurrentPathProperty =
        DependencyProperty.Register(nameof(CurrentPath), typeof(string), typeof(FileTransferPanel),
            new PropertyMetadata(RootPath, PathChangedCallback));

    public static readonly DependencyProperty FileTransferCoreProperty =
        DependencyProperty.Register(nameof(FileTransferCore), typeof(IFileTransferCore), typeof(FileTransferPanel),
            new PropertyMetadata(null, CoreChangedCallback));

    public static readonly DependencyProperty SideProperty =
        DependencyProperty.Register(nameof(Side), typeof(FileTransferSide), typeof(FileTransferPanel),
            new PropertyMetadata(FileTransferSide.Undefined, SidePropertyChangedCallback));

    private static readonly DependencyPropertyKey NodesPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Nodes), typeof(ObservableCollection<FileSystemNodeModel>),
            typeof(FileTransferPanel), new PropertyMetadata(new ObservableCollection<FileSystemNodeModel>()));

    public static readonly DependencyProperty NodesProperty = NodesPropertyKey.DependencyProperty;

    /// <summary>
    /// Stays null until the first successful listing, and each later listing replaces the whole
    /// view rather than updating it.
    /// </summary>
    private static readonly DependencyPropertyKey NodesSourcePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(NodesSource), typeof(ICollectionView),
            typeof(FileTransferPanel), new PropertyMetadata(null));

    public static readonly DependencyProperty NodesSourceProperty  = NodesSourcePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey EditCommandPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(EditCommand), typeof(ICommand), typeof(FileTransferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty EditCommandProperty = EditCommandPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey DeleteCommandPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(DeleteCommand), typeof(ICommand), typeof(FileTransferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DeleteCommandProperty = DeleteCommandPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey UpCommandPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(UpCommand), typeof(ICommand), typeof(FileTransferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty UpCommandProperty = UpCommandPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey MakeDirCommandPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(MakeDirCommand), typeof(ICommand), typeof(FileTransferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty MakeDirCommandProperty = MakeDirCommandPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey RefreshCommandPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(RefreshCommand), typeof(ICommand), typeof(FileTransferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RefreshCommandProperty = RefreshCommandPropertyKey.DependencyProperty;

    /// <summary>
    /// Paths use forward slashes, and paths below the root carry no leading slash: at the root,
    /// opening "docs" gives "docs", and from there opening "a" gives "docs/a".
    /// </summary>
    private const string RootPath = "/";

    /// <summary>
    /// Set by OnCoreError and cleared before each listing, so a non-null value after the listing
    /// marks that listing as failed.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// The last path whose listing failed, kept so that a failing fallback does not bounce back to
    /// it; cleared after any successful listing.
    /// </summary>
    private string? _failedPath;

    /// <summary>
    /// Makes the control take its template from a style keyed by its own type.
    /// </summary>
    static FileTransferPanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FileTransferPanel),
            new FrameworkPropertyMetadata(typeof(FileTransferPanel)));
    }

    /// <summary>
    /// Up and MakeDir need a core and a path below the root, Delete and Edit depend on the current
    /// selection, and Refresh is always enabled.
    /// </summary>
    public FileTransferPanel()
    {
        SetValue(UpCommandPropertyKey, new RelayCommand(_ => GoUp(), CanPerformOperation));
        SetValue(RefreshCommandPropertyKey, new RelayCommand(async _ => await UpdateNodes(true)));
        SetValue(MakeDirCommandPropertyKey, new RelayCommand(async _ => await MakeDir(), CanPerformOperation));
        SetValue(DeleteCommandPropertyKey, new RelayCommand(Delete, CanDelete));
        SetValue(EditCommandPropertyKey, new RelayCommand(Rename, CanRename));
    }
    
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        
        // The template must hold a ListBox named PART_ListView, or applying it throws.
        if (GetTemplateChild("PART_ListView") is not ListBox listView)
        {
            throw new InvalidOperationException("No ListView are defined in XAML");
        }

        ListView = listView;
        ListView.MouseDoubleClick += OnRowDoubleClick;

        // Delete and Edit are enabled by the selection count, so they are re-queried on every
        // selection change.
        ListView.SelectionChanged += (_, __) =>
        {
            InvalidateCommands(DeleteCommand, EditCommand);
        };
    }

    internal ListBox? ListView { get; private set; }

    /// <summary>
    /// Exceptions from the reload are caught and dropped here, since an async void callback has no
    /// caller to observe them.
    /// </summary>
    private static async void PathChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FileTransferPanel panel)
        {
            return;
        }

        if (e.NewValue is not string newPath)
        {
            return;
        }

        try
        {
            // Example: moving from "docs" to "docs/x" uses "docs" as the fallback; a null old
            // value falls back to the root.
            await panel.UpdateNodes(newPath, force: true, fallbackPath: e.OldValue as string ?? RootPath);
        }
        catch (Exception)
        {
        }
    }

    public string CurrentPath
    {
        get => (string)GetValue(CurrentPathProperty);
        set => SetValue(CurrentPathProperty, value);
    }

    /// <summary>
    /// Moves the Error subscription from the old core to the new one, reloads without forcing, then
    /// refreshes every command because CanPerformOperation depends on the core being set.
    /// </summary>
    private static async void CoreChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FileTransferPanel panel)
        {
            return;
        }

        if (e.NewValue is IFileTransferCore newCore)
        {
            newCore.Error += panel.OnCoreError;
        }

        if (e.OldValue is IFileTransferCore oldCore)
        {
            oldCore.Error -= panel.OnCoreError;
        }

        await panel.UpdateNodes(force: false);

        panel.InvalidateAllCommands();
    }

    /// <summary>
    /// Only RelayCommand instances are notified; any other ICommand is skipped.
    /// </summary>
    private void InvalidateCommands(params ICommand[] args)
    {
        foreach (var command in args.OfType<RelayCommand>())
        {
            command.OnCanExecuteChanged();
        }
    }

    private void InvalidateAllCommands()
    {
        InvalidateCommands(UpCommand, DeleteCommand, MakeDirCommand, RefreshCommand, EditCommand);
    }

    private void OnCoreError(object? sender, FileTransferErrorEventArgs e)
    {
        _lastError = e.Message;
    }

    public IFileTransferCore FileTransferCore
    {
        get => (IFileTransferCore)GetValue(FileTransferCoreProperty);
        set => SetValue(FileTransferCoreProperty, value);
    }

    /// <summary>
    /// A change to Undefined reloads nothing, since UpdateNodes returns early for that side.
    /// </summary>
    private static async void SidePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FileTransferPanel panel)
        {
            return;
        }

        await panel.UpdateNodes(force: false);
    }

    public FileTransferSide Side
    {
        get => (FileTransferSide)GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    public ICommand EditCommand => (ICommand)GetValue(EditCommandProperty);

    public ICommand DeleteCommand => (ICommand)GetValue(DeleteCommandProperty);

    public ICommand UpCommand => (ICommand)GetValue(UpCommandProperty);

    public ICommand MakeDirCommand => (ICommand)GetValue(MakeDirCommandProperty);

    public ICommand RefreshCommand => (ICommand)GetValue(RefreshCommandProperty);

    internal bool IsOnTopLevel => CurrentPath == RootPath;

    public ObservableCollection<FileSystemNodeModel> Nodes
    {
        get => (ObservableCollection<FileSystemNodeModel>)GetValue(NodesProperty);
        private set => SetValue(NodesPropertyKey, value);
    }

    public ICollectionView NodesSource
    {
        get => (ICollectionView)GetValue(NodesSourceProperty);
        private set => SetValue(NodesSourcePropertyKey, value);
    }

    private Func<InfoRequestContext, InfoRequestResult>? _askDialog;

    /// <summary>
    /// A non-null delegate replaces the built-in AskNameDialog for every name prompt; passing null
    /// restores the dialog.
    /// </summary>
    internal void Init(Func<InfoRequestContext, InfoRequestResult>? askDialog)
    {
        _askDialog = askDialog;
    }
    
    /// <summary>
    /// With no fallback, a failed listing sends the panel to the root, unless the root was itself
    /// the last failed path.
    /// </summary>
    internal Task UpdateNodes(bool force)
    {
        return UpdateNodes(CurrentPath, force);
    }

    /// <summary>
    /// Throws when no core is set; otherwise passes the target path and this panel's CurrentPath to
    /// the core.
    /// </summary>
    internal Task CopyFiles(ICollection<FileTransferInfo> fileInfos, string pathToTarget)
    {
        if (FileTransferCore == null)
        {
            throw new InvalidOperationException(
                $"{nameof(FileTransferCore)} should be accessed before copying files");
        }

        // The direction follows Side: a Local panel uploads, a Remote panel downloads, and
        // Undefined throws.
        return Side switch
        {
            FileTransferSide.Local => FileTransferCore.Upload(fileInfos, pathToTarget, CurrentPath),
            FileTransferSide.Remote => FileTransferCore.Download(fileInfos, pathToTarget, CurrentPath),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// Setting CurrentPath triggers PathChangedCallback, which performs the reload.
    /// </summary>
    private void GoUp()
    {
        if (IsOnTopLevel)
        {
            return;
        }

        CurrentPath = GetLevelUpPath();
    }

    /// <summary>
    /// Example: "docs/a" gives "docs", while "docs" has no slash and gives the root "/".
    /// </summary>
    private string GetLevelUpPath()
    {
        var lastSlashIndex = CurrentPath.LastIndexOf('/');
        return lastSlashIndex < 0 ? RootPath : CurrentPath[..lastSlashIndex];
    }

    /// <summary>
    /// Without a core or with an Undefined side, this returns without loading anything.
    /// </summary>
    private async Task UpdateNodes(string path, bool force, string? fallbackPath = null)
    {
        if (FileTransferCore == null || Side == FileTransferSide.Undefined)
        {
            return;
        }
        
        // A listing counts as failed only if the core raises Error before GetFileSystemEntries
        // completes, so the flag must be cleared first.
        _lastError = default;
        var nodes = await FileTransferCore.GetFileSystemEntries(Side, path, force);

        if (_lastError != null)
        {
            // Stops when the failing folder is itself the fallback, or when the fallback is the
            // folder that failed just before (compared ignoring case), so CurrentPath is not set
            // again to the same folder and two failing folders do not take turns.
            if (path.Equals(fallbackPath, StringComparison.CurrentCultureIgnoreCase)
                || (fallbackPath ?? RootPath).Equals(_failedPath, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            // Example: at "docs", opening "docs/x" fails and the panel returns to "docs" with
            // "docs/x" recorded; if "docs" then fails too, its fallback "docs/x" matches
            // _failedPath and the panel stops there.
            _failedPath = path;
            // Setting CurrentPath re-enters UpdateNodes through PathChangedCallback, with the
            // failed path as the new fallback.
            CurrentPath = fallbackPath ?? RootPath;
            return;
        }

        _failedPath = null;
        InvalidateView(nodes);
        // Asks WPF's CommandManager to re-query command states, since the new listing and path
        // change what the commands allow.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Builds a fresh CollectionViewSource on each listing, with live sorting requested: folders
    /// come first because IsFolder sorts descending, then entries sort by name ascending.
    /// </summary>
    private void InvalidateView(IEnumerable<FileSystemNodeModel> nodes)
    {
        var collectionView = new CollectionViewSource
        {
            IsLiveSortingRequested = true,
            Source = nodes,
        };

        collectionView.SortDescriptions.Add(
            new SortDescription(propertyName: nameof(FileSystemNodeModel.IsFolder), direction: ListSortDirection.Descending));
        collectionView.SortDescriptions.Add(
            new SortDescription(propertyName: nameof(FileSystemNodeModel.Name), direction: ListSortDirection.Ascending));
        
        NodesSource = collectionView.View;
    }
    
    /// <summary>
    /// Prompts with "New folder" as the initial name; a cancelled, empty or whitespace answer
    /// creates nothing, otherwise the folder is made under CurrentPath and the listing is
    /// force-reloaded.
    /// </summary>
    private async Task MakeDir()
    {
        var newName = GetNewFolderName("New folder");
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        await MakeDir(ConstructPath(newName));
        await UpdateNodes(true);
    }

    /// <summary>
    /// Side picks the local or remote create call, and Undefined throws.
    /// </summary>
    private Task MakeDir(string path)
    {
        if (FileTransferCore == null)
        {
            throw new InvalidOperationException("FT core is not set");
        }

        return Side switch
        {
            FileTransferSide.Local => FileTransferCore.LocalFolderCreate(path),
            FileTransferSide.Remote => FileTransferCore.RemoteFolderCreate(path),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
    
    /// <summary>
    /// Deletes every selected item in the current folder, then force-reloads; without an applied
    /// template it does nothing.
    /// </summary>
    private async void Delete(object? _)
    {
        if (ListView == null)
        {
            return;
        }

        var fileInfos = ListView.SelectedItems.Cast<FileSystemNodeModel>().Select(n => n.ToFileInfo()).ToList();
        await DeleteFiles(fileInfos, CurrentPath);
        await UpdateNodes(force: true);
    }

    private Task DeleteFiles(ICollection<FileTransferInfo> fileInfos, string path)
    {
        if (FileTransferCore == null)
        {
            throw new InvalidOperationException("FT core is not set");
        }

        return Side switch
        {
            FileTransferSide.Local => FileTransferCore.LocalFilesDelete(fileInfos, path),
            FileTransferSide.Remote => FileTransferCore.RemoteFilesDelete(fileInfos, path),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// Works on the single SelectedItem, and the new name is carried in a FileTransferInfo built
    /// from the name alone, for files as well as folders.
    /// </summary>
    private async void Rename(object? _)
    {
        if (ListView?.SelectedItem is not FileSystemNodeModel selectedNode)
        {
            return;
        }

        var newName = GetNewFolderName(selectedNode.Name);
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        var src = selectedNode.ToFileInfo();
        var dst = new FileTransferInfo(newName);
        await RenameFile(src, dst, CurrentPath);
        await UpdateNodes(force: true);
    }

    private Task RenameFile(FileTransferInfo src, FileTransferInfo dst, string path)
    {
        if (FileTransferCore == null)
        {
            throw new InvalidOperationException("FT core is not set");
        }

        return Side switch
        {
            FileTransferSide.Local => FileTransferCore.LocalFilesRename(src, dst, path),
            FileTransferSide.Remote => FileTransferCore.RemoteFilesRename(src, dst, path),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// At the root "/", Up and MakeDir stay disabled even when a core is set.
    /// </summary>
    private bool CanPerformOperation(object? _)
    {
        return FileTransferCore != null && !IsOnTopLevel;
    }

    /// <summary>
    /// Exactly one item must be selected; with no ListView the count comparison is false.
    /// </summary>
    private bool CanRename(object? _)
    {
        return ListView?.SelectedItems.Count == 1 && !IsOnTopLevel;
    }
    
    private bool CanDelete(object? _)
    {
        return !IsOnTopLevel && ListView != null && ListView.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Example: at the root "a" stays "a"; at "docs" it becomes "docs/a".
    /// </summary>
    private string ConstructPath(string path)
    {
        return CurrentPath == RootPath ? path : $"{CurrentPath}/{path}";
    }

    /// <summary>
    /// Without a delegate, Dispatcher.Invoke shows a modal AskNameDialog owned by the main window
    /// and blocks until it closes, then returns its FolderName; with a delegate, the answer's Name
    /// is returned.
    /// </summary>
    private string? GetNewFolderName(string? initialName)
    {
        string? newName = null;
        if (_askDialog == null)
        {
            Dispatcher.Invoke(() =>
            {
                AskNameDialog dialog = new AskNameDialog()
                {
                    Owner = Application.Current.MainWindow,
                    InitialName = initialName,
                };
                dialog.ShowDialog();
                    
                newName = dialog.FolderName;
            });
            return newName;
        }

        var context = new InfoRequestContext()
        {
            InitialName = initialName,
        };
        newName = _askDialog.Invoke(context).Name;

        return newName;
    }

    /// <summary>
    /// Only a double-click on a folder row navigates; the row is found through the DataContext of
    /// the element that was clicked, and setting CurrentPath reloads the listing.
    /// </summary>
    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement element)
        {
            return;
        }

        if (element.DataContext is not FileSystemNodeModel node)
        {
            return;
        }

        if (!node.IsFolder)
        {
            return;
        }

        CurrentPath = ConstructPath(node.Name);
    }
}
