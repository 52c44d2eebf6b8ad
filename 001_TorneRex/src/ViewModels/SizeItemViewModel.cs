/*
 * Backs one row of a size exclusion list: editable height and width, a comparison symbol, a delete
 * command, and a toggle that adds the selected image's name to the size's ExcludeNames or removes
 * it. It reads the selected image from PhotoListService and listens to AppEventsMediator for
 * selection changes, so the toggle matches the newly selected image. Edits change the ExcludeSize
 * in place and raise OnUpdated; toggling also tells the mediator that the selected image's state
 * changed. The mediator subscription is made in the constructor and removed in Dispose.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System;
using System.Collections.Generic;
using System.Windows.Input;


namespace TorneRex
{
    internal class SizeItemViewModel : BaseViewModel
    {
        private ExcludeSize _size;

        private readonly PhotoListService _photoListService;
        private readonly AppEventsMediator _appEventsMediator;

        private bool _disposed;

        public event Action<ExcludeSize> OnDeleted;
        public event Action<ExcludeSize> OnUpdated;

        /// <summary>
        /// True means the selected image is not excluded by name; it stays true while no image is
        /// selected.
        /// </summary>
        private bool _isCurrentImageActive = true;
        private string _height = string.Empty;
        private string _width = string.Empty;

        public SizeItemViewModel(ExcludeSize size, PhotoListService photoListService, AppEventsMediator appEventsMediator)
        {
            _photoListService = photoListService;
            _appEventsMediator = appEventsMediator;

            Delete = new RelayCommand(OnDelete);

            _size = size;

            // The setters clamp each stored dimension to at least 10 here, before anyone can
            // subscribe to OnUpdated.
            Height = $"{size.Height}";
            Width = $"{size.Width}";

            // The subscription makes later selection changes re-evaluate the toggle, and the
            // direct call sets the initial state. The mediator holds a reference to this row until
            // Dispose removes the handler.
            _appEventsMediator.OnSelectedImageChanged += InitIsExcludedByName;
            InitIsExcludedByName();
        }

        public bool IsShowCurrentExludedByName => _photoListService.SelectedImage != null;
        public bool IsCurrentImageActive 
        { 
            get => _isCurrentImageActive;
            set
            {
                // When an image is selected, SetUnsetExcludeByName overwrites the assigned value
                // with the result of its flip, so the setter toggles membership whatever value is
                // passed; with no selection, the value is kept.
                _isCurrentImageActive = value;
                SetUnsetExcludeByName();
                OnPropertyChanged(nameof(IsCurrentImageActive));
                OnPropertyChanged(nameof(IsShowCurrentExludedByName));
            }
        }


        /// <summary>
        /// If the name is already listed, it is removed and the image becomes active; otherwise it
        /// is added and becomes inactive. OnUpdated then lets the owner see the changed list, and
        /// the mediator is told the selected image's state changed.
        /// </summary>
        private void SetUnsetExcludeByName()
        {
            if (_photoListService.SelectedImage == null)
            {
                return;
            }

            if (BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _size.ExcludeNames))
            {
                _ = _size.ExcludeNames.Remove(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = true;
            } else
            {
                _size.ExcludeNames.Add(_photoListService.SelectedImage.Name);
                _isCurrentImageActive = false;
            }

            OnUpdated?.Invoke(_size);
            _appEventsMediator.StateChangedForSelectedImage(_photoListService.SelectedImage);
        }

        /// <summary>
        /// The ImageMeta parameter is ignored; the selection is always read from _photoListService,
        /// and both flags are re-announced.
        /// </summary>
        private void InitIsExcludedByName(ImageMeta imageMeta = null)
        {
            if (_photoListService.SelectedImage == null)
            {
                _isCurrentImageActive = true;
            } else
            {
                _isCurrentImageActive = !BaseFilter.CheckIsExcludedByName(_photoListService.SelectedImage, _size.ExcludeNames);
            }
            OnPropertyChanged(nameof(IsCurrentImageActive));
            OnPropertyChanged(nameof(IsShowCurrentExludedByName));
        }



        public ExcludeSize Size => _size;
        public ICommand Delete { get; }
        private void OnDelete()
        {
            OnDeleted?.Invoke(_size);
        }

        /// <summary>
        /// Uses the symbol list and passes true to Find, where SizeExcludeFormViewModel uses
        /// Comparsions and false.
        /// </summary>
        public List<Option> Comparsions => ComparsionOptions.ComparsionsSymbols;
        public Option SelectedComparsion
        {
            get
            {
                return ComparsionOptions.Find(_size.ComparsionType, true);
            }
            set
            {
                _size.ComparsionType = (ExludeSizeComparsionType) value.Value;
                OnUpdated?.Invoke(_size);
                OnPropertyChanged(nameof(SelectedComparsion));
            }
        }
        public string Height
        {
            get => _height;
            set
            {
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
        /// Same rule as in SizeExcludeFormViewModel: success only when the text parses, and the
        /// number is at least 10.
        /// </summary>
        private (bool Success, int Number) ParseSize(string number)
        {
            int.TryParse(number, out int result);
            return (int.TryParse(number, out _), Math.Max(10, result));
        }
        /// <summary>
        /// Removing the mediator handler when disposing is true drops the mediator's reference to
        /// this row; repeated calls return at the guard.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _appEventsMediator.OnSelectedImageChanged -= InitIsExcludedByName;
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
