/*
 * Base for view models that adds change notification, a disposal flag and per-property validation
 * errors for WPF binding. The errors live in one dictionary keyed by property name. SetError,
 * SetErrors and ClearErrors change that dictionary, then raise ErrorsChanged for the property and
 * change notices for HasErrors and AllErrors, so bound error templates and summary views refresh
 * together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

namespace TorneRex
{
    internal class BaseViewModel : ObservableObject, IDisposable, INotifyDataErrorInfo
    {
        private bool _disposed;

        /// <summary>
        /// A key with an empty list still counts toward HasErrors; only ClearErrors, or SetError
        /// with null or empty text, removes the key.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records disposal, so repeated calls return early; overrides can release their own
        /// resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        public bool HasErrors => _errors.Any();

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, List<string>> AllErrors => _errors;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or unknown name gets a new empty list, so callers never receive null.
            if (propertyName == null || !_errors.ContainsKey(propertyName))
            {
                return new List<string>();
            }
            return _errors[propertyName];
        }

        protected void SetErrors(string propertyName, List<string> errors)
        {
            // Replaces any earlier list for the property instead of appending to it.
            _errors[propertyName] = errors;

            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));

            OnPropertyChanged(nameof(HasErrors));
            OnPropertyChanged(nameof(AllErrors));
        }

        /// <summary>
        /// Raises no events when the property had no entry.
        /// </summary>
        protected void ClearErrors(string propertyName)
        {
            if (_errors.ContainsKey(propertyName))
            {
                _errors.Remove(propertyName);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));

                OnPropertyChanged(nameof(HasErrors));
                OnPropertyChanged(nameof(AllErrors));
            }
        }

        protected void SetError(string propertyName, string error)
        {
            if (!String.IsNullOrEmpty(error))
            {
                SetErrors(propertyName, new List<string>() { error });
            }
            else
            {
                ClearErrors(propertyName);
            }
        }
    }

}
