using System;
using System.Windows.Input;

namespace ZalreFen.ViewModels
{
    /// <summary>
    /// CanExecuteChanged follows WPF's CommandManager, so bound controls re-query CanExecute
    /// whenever WPF suggests it.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _exec;
        private readonly Func<bool>? _can;
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
        public RelayCommand(Action exec, Func<bool>? can = null) { _exec = exec; _can = can; }
        /// <summary>
        /// Without a predicate the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;
        public void Execute(object? parameter) => _exec();
    }
}
