/*
 * Edits one ExcludeSize through text fields for height and width and a comparison choice, with
 * create and delete commands. Each valid text edit and each comparison change updates the shared
 * ExcludeSize in place and raises OnUpdated. Text that does not parse sets a validation error
 * instead and leaves the object unchanged. Create and delete change nothing themselves; they raise
 * OnCreated or OnDeleted with the same object for the owner to handle.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System;
using System.Collections.Generic;
using System.Windows.Input;


namespace TorneRex
{
    internal class SizeExcludeFormViewModel : BaseViewModel
    {
        private ExcludeSize _size;
        /// <summary>
        /// Read back only through IsShowCreate and IsShowEdit, which decide which parts the view
        /// shows.
        /// </summary>
        private bool _isCreate;
        private bool _isEdit;

        private bool _disposed;

        public event Action<ExcludeSize> OnCreated;
        public event Action<ExcludeSize> OnDeleted;
        public event Action<ExcludeSize> OnUpdated;


        private string _height = string.Empty;
        private string _width = string.Empty;

        public SizeExcludeFormViewModel(ExcludeSize size, bool isCreate, bool isEdit)
        {
            _isCreate = isCreate;
            _isEdit = isEdit;

            Create = new RelayCommand(OnCreate);
            Delete = new RelayCommand(OnDelete);

            _size = size;

            // These go through the setters, so parsing and clamping apply to the initial values,
            // e.g. a Height of 0 is stored back as 10. No handler can be attached yet, so
            // OnUpdated reaches no one here.
            Height = $"{size.Height}";
            Width = $"{size.Width}";
        }

        private void OnCreate()
        {
            // The Height and Width setters report text that does not parse through SetError; while
            // errors are present, creation is skipped without notice.
            if (HasErrors)
            {
                return;
            }
            OnCreated?.Invoke(_size);
        }

        private void OnDelete()
        {
            OnDeleted?.Invoke(_size);
        }

        public bool IsShowCreate => _isCreate;
        public bool IsShowEdit => _isEdit;
        public ExcludeSize Size => _size;
        public ICommand Create { get; }
        public ICommand Delete { get; }
        public List<Option> Comparsions => ComparsionOptions.Comparsions;
        public Option SelectedComparsion
        {
            get
            {
                return ComparsionOptions.Find(_size.ComparsionType, false);
            }
            set
            {
                _size.ComparsionType = (ExludeSizeComparsionType)value.Value;
                OnUpdated?.Invoke(_size);
                OnPropertyChanged(nameof(SelectedComparsion));
            }
        }
        public string Height
        {
            get => _height;
            set
            {
                // The raw text is kept for display even when the stored number differs: typing "5"
                // shows 5 but stores 10.
                _height = value;

                (bool success, int number) = ParseSize(value);
                if (success)
                {
                    _size.Height = number;
                    OnUpdated?.Invoke(_size);
                }
                SetError(nameof(Height), success ? null : TorneRex.Properties.Resources.ValueMustBeNumber);

                OnPropertyChanged(nameof(Height));
            }
        }
        public string Width
        {
            get => _width;
            set
            {
                _width = value;

                (bool success, int number) = ParseSize(value);
                if (success)
                {
                    _size.Width = number;
                    OnUpdated?.Invoke(_size);
                }
                SetError(nameof(Width), success ? null : TorneRex.Properties.Resources.ValueMustBeNumber);

                OnPropertyChanged(nameof(Width));
            }
        }

        /// <summary>
        /// Returns whether the text parses as an int, together with that number raised to at least
        /// 10. On failure result is 0, so Number is 10, but the setters ignore it. Negative input
        /// such as "-3" parses and becomes 10.
        /// </summary>
        private (bool Success, int Number) ParseSize(string number)
        {
            int.TryParse(number, out int result);
            return (int.TryParse(number, out _), Math.Max(10, result));
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
