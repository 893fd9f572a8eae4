/*
 * Asks for a name in a small window. On load it centres itself over Owner, fills the box with
 * InitialName and selects the text. Create, by button or Enter, copies the text into FolderName
 * and closes; Cancel closes and leaves FolderName as it was. Callers read FolderName after the
 * dialog closes.
 */
using GalreRo.RemoteCoreSDK.Viewer.WPF.Models;
using System.Windows;
using System.Windows.Input;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Dialogs
{
  /// <summary>
  /// Interaction logic for AskNameDialog.xaml
  /// </summary>
  public partial class AskNameDialog
  {
    public string FolderName { get; set; }
    public string InitialName { get; set; }

    public AskNameDialog()
    {
      InitializeComponent();
      Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      // Owner must be set before the dialog is shown, or this throws; e.g. owner Left 100 and
      // Width 800 with dialog Width 400 gives Left 300.
      Left = Owner.Left + ((Owner.Width - Width) / 2);
      Top = Owner.Top + ((Owner.Height - Height) / 2);

      FolderNameBox.Text = InitialName;
      FolderNameBox.Focus();
      FolderNameBox.SelectAll(); 
    }

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      string name = FolderNameBox.Text;

      // The null check covers TextChanged firing before CreateButton exists.
      if(CreateButton != null) CreateButton.IsEnabled = !string.IsNullOrWhiteSpace(name);
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
      FolderName = FolderNameBox.Text;
      Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(FolderNameBox.Text))
      {
        OnCreateClick(this, null);
      }
    }
  }
}
