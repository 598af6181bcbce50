/*
 * Property-change plumbing and a command that runs an async action, shared by the sign-in view
 * models.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FenbeLio.UI.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _errorMessage;
        public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

        /// <summary>
        /// Always raises PropertyChanged, even when the value is unchanged. CallerMemberName fills
        /// in the calling property's name, so the ErrorMessage setter raises "ErrorMessage".
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Lets its action run once at a time: CanExecute is false from the start of the awaited action
    /// until it ends.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _run;
        private bool _running;

        public AsyncCommand(Func<Task> run) { _run = run; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => !_running;

        /// <summary>
        /// Execute is async void because ICommand.Execute returns void, and it does not check
        /// _running itself. The finally turns the command back on even when the action throws, and
        /// that exception then surfaces on the captured synchronization context instead of reaching
        /// the caller of Execute.
        /// </summary>
        public async void Execute(object parameter)
        {
            _running = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try { await _run(); }
            finally
            {
                _running = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
