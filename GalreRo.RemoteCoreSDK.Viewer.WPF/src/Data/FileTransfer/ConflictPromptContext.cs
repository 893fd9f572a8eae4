/*
 * Wraps a file conflict for a prompt view. It exposes the source and target files as node models,
 * along with the target path and an apply-to-all flag. FinishCommand passes the chosen action back
 * to the conflict context.
 */
using System.Windows.Input;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Data.FileTransfer;

public class ConflictPromptContext
{
    private readonly FilesConflictContext _conflictContext;

    public ConflictPromptContext(FilesConflictContext conflictContext)
    {
        _conflictContext = conflictContext;

        FinishCommand = new RelayCommand(ConfirmAction);

        SourceFileModel = new FileSystemNodeModel(conflictContext.SourceFileInfo, null);
        TargetFileModel = new FileSystemNodeModel(conflictContext.TargetFileInfo, null);
    }

    private void ConfirmAction(object o)
    {
        // A command parameter that is not a TargetFileExistAction, such as null, is treated as
        // Cancel.
        var state = o is TargetFileExistAction param ? param : TargetFileExistAction.Cancel;

        _conflictContext.ConfirmAction(state, ShouldApplyToOtherConflicts);
    }

    public FileSystemNodeModel SourceFileModel { get; }
    public FileSystemNodeModel TargetFileModel { get; }
    public string PathToTargetFile => _conflictContext.PathToTargetFile;
    public bool ShouldApplyToOtherConflicts { get; set; }
    public ICommand FinishCommand { get; }
}
