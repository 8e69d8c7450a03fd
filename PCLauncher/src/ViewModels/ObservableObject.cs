/*
 * Provides two MVVM building blocks. The first is a base class that raises PropertyChanged only
 * when a value actually changes. The second is an ICommand wrapping a synchronous or an
 * asynchronous delegate. RelayCommand blocks re-entry during a run by reporting CanExecute false,
 * and it raises CanExecuteChanged at the start and end so bound controls disable themselves in
 * between.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PCLauncher.ViewModels
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Uses the default equality comparer, so setting an equal value raises nothing and
            // returns false. Callers such as IsBusy use that result to decide whether to refresh
            // commands.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Func<Task> _asyncExecute;
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private bool _running;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Func<Task> asyncExecute, Func<bool> canExecute = null)
        {
            _asyncExecute = asyncExecute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // _running stays true until an awaited delegate finishes, so a second click cannot
            // start an overlapping run.
            if (_running) return false;
            return _canExecute?.Invoke() ?? true;
        }

        /// <summary>
        /// async void because ICommand.Execute returns void. Exceptions from the delegate are not
        /// caught here, and the finally only resets the running flag.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            try
            {
                _running = true;
                RaiseCanExecuteChanged();
                // Each constructor sets only one of the two delegates, and the async one is
                // checked first.
                if (_asyncExecute != null)
                    await _asyncExecute();
                else
                    _execute?.Invoke();
            }
            finally
            {
                _running = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
