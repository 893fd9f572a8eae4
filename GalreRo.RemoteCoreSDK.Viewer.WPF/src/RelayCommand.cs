using System.Windows.Input;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF
{
    /// <summary>
    /// A command made of two delegates; OnCanExecuteChanged makes WPF ask CanExecute again.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go to CommandManager.RequerySuggested, which holds them weakly, so
            // subscribers must keep their own reference.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate, the command can always execute.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        public void OnCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
