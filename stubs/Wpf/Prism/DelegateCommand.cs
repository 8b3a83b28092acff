// Stand-in for Prism.Commands.DelegateCommand and DelegateCommand<T> (Prism 8): ICommands that run a
// delegate and can always execute.
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        // The commands can always execute, so this never fires.
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object? parameter) => true;

        void ICommand.Execute(object? parameter) => Execute(parameter);

        protected abstract void Execute(object? parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;

        /// <summary>
        /// A null executeMethod is accepted here and fails only on Execute, unlike Prism, whose
        /// constructor throws ArgumentNullException.
        /// </summary>
        public DelegateCommand(Action executeMethod)
        {
            _executeMethod = executeMethod;
        }

        public void Execute()
        {
            _executeMethod();
        }

        protected override void Execute(object? parameter)
        {
            Execute();
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;

        public DelegateCommand(Action<T> executeMethod)
        {
            _executeMethod = executeMethod;
        }

        public void Execute(T parameter)
        {
            _executeMethod(parameter);
        }

        protected override void Execute(object? parameter)
        {
            Execute((T)parameter!);
        }
    }
}
