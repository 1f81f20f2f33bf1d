/*
 * Adapts a delegate to WPF's ICommand. It wraps either a synchronous action with an optional
 * enabling predicate, or an asynchronous function with no predicate, which then always counts as
 * executable. Execute runs the synchronous action first and then awaits the async one. Because
 * Execute is async void, it returns to its caller at the first await that has not completed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> ExecuteAction;
        private readonly Func<Task> ExecuteAsync;
        private readonly Predicate<object> CanExecuteCommand;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute) : this(execute, null) { }

        public DelegateCommand(Func<Task> executeAsync) { ExecuteAsync = executeAsync; }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            ExecuteAction = execute;
            CanExecuteCommand = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if (CanExecuteCommand == null)
            {
                return true;
            }

            return CanExecuteCommand(parameter);
        }

        public async void Execute(object parameter)
        {
            if (ExecuteAction != null)
            {
                ExecuteAction(parameter);
            }

            if (ExecuteAsync != null)
            {
                await ExecuteAsync();
            }
        }

        /// <summary>
        /// Bound controls re-read CanExecute only when this event fires, so call this after
        /// anything the predicate depends on changes.
        /// </summary>
        public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }
}
