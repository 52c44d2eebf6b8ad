/*
 * Drives the photo list by exposing the service's image collection, selection, search term, filter
 * and sort. Whenever one of them changes, it rebuilds the shown list from the service's original
 * images. Filter and sort changes search at once. Typing restarts a 700 ms timer, so the search
 * runs only after input pauses; the timer fires on a thread-pool thread and the search is
 * marshalled back to the UI dispatcher. Events from the image processor and the app events
 * mediator raise property changes and ask the service to refresh its selected image. Dispose
 * detaches every handler and releases the timer.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Timers;

namespace TorneRex
{
    internal class PhotoListViewModel : BaseViewModel
    {
        readonly private PhotoListService _photoListService;
        readonly private AppEventsMediator _appEventsMediator;
        readonly private ImageProcessor _imageProcessor;
        readonly private FilterSettings _filterSettings;
        readonly private SidePreviewsStore _sidePreviewsStore;
        readonly private NavBarViewModelSingleton _navBarViewModel;


        private System.Timers.Timer _debounceTimer;
        /// <summary>
        /// Delay in milliseconds, the unit System.Timers.Timer uses for its interval.
        /// </summary>
        private const double DebounceTime = 700;

        public PhotoListViewModel(PhotoListService photoListService, AppEventsMediator appEventsMediator,
            ImageProcessor imageProcessor, FilterSettings filterSettings, SidePreviewsStore sidePreviewsStore,
            NavBarViewModelSingleton navBarViewModel)
        {            
            _photoListService = photoListService;
            _appEventsMediator = appEventsMediator;
            _imageProcessor = imageProcessor;
            _filterSettings = filterSettings;
            _sidePreviewsStore = sidePreviewsStore;
            _navBarViewModel = navBarViewModel;

			_imageProcessor.OnImageProcessedPercentChanged += OnImageProcessed;
            _imageProcessor.OnProcessingChanged += OnProcessingChanged;

            _appEventsMediator.OnImageListChanged += ListChanged;
            _appEventsMediator.OnImageListLoadingChanged += LoadingChanged;
            _appEventsMediator.OnSelectedImageChanged += SelectedChanged;
            _photoListService.Images.CollectionChanged += InternalListChanged;

			GoToProcessing = new RelayCommand(GoToProcessingPhoto);
        }

        #region props

        public SidePreviewsStore PreviewsStore => _sidePreviewsStore;

        public bool IsLoading => _appEventsMediator.IsImageListLoading;
        public bool IsProcessing => _imageProcessor.IsProcessing;

        public ICommand GoToProcessing {get;}
        /// <summary>
        /// Reuses the nav bar's single-image processing command instead of defining its own.
        /// </summary>
        public ICommand ProcessSingleOnEnter => _navBarViewModel.ProcessSingle;


        /// <summary>
        /// The setter raises no notification; Selected is re-announced only from SelectedChanged,
        /// the handler for the mediator's selection event.
        /// </summary>
        public ImageMeta Selected
        {
            get => _photoListService.SelectedImage;
            set
            {
                _photoListService.SelectedImage = value;
			}
        }

        public string SearchTerm
        {
            get => _photoListService.SearchTerm;
            set
            {
                if (_photoListService.SearchTerm != value)
                {
                    _photoListService.SearchTerm = value;
                    OnPropertyChanged(nameof(SearchTerm));
                    // Unlike filter and sort, a new search term does not search directly; each
                    // change restarts the debounce timer.
                    StartSearchDebounce();
                }
            }
        }

        public Option SelectedFilter
        {
            get => _photoListService.SelectedFilter;
            set
            {
                if (_photoListService.SelectedFilter != value)
                {
                    _photoListService.SelectedFilter = value;
                    OnPropertyChanged(nameof(SelectedFilter));
                    Search();
                }
            }
        }
        
        public Option SelectedSort
        {
            get => _photoListService.SelectedSort;
            set
            {
                if (_photoListService.SelectedSort != value)
                {
                    _photoListService.SelectedSort = value;
                    OnPropertyChanged(nameof(SelectedSort));
                    Search();
                }
            }
        }

		public List<Option> Options => FilterAndSortOptions.FilterOptions;
		public List<Option> Sorts => FilterAndSortOptions.SortOptions;

        public ObservableCollection<ImageMeta> Images => _photoListService.Images;

        /// <summary>
        /// Re-announced from InternalListChanged whenever the service's collection changes.
        /// </summary>
        public int ImagesCount => _photoListService.Images.Count();

		#endregion

		#region notify

		public void InternalListChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(ImagesCount));
		}

		private void ListChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(Images));
			OnPropertyChanged(nameof(ImagesCount));
			_photoListService.UpdateSelectedImage();
		}

		/// <summary>
		/// Forwards a Reset argument with a placeholder sender to the handler above, then raises
		/// ImagesCount and refreshes the selected image again.
		/// </summary>
		private void ListChanged()
        {
			ListChanged("empty", new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			OnPropertyChanged(nameof(ImagesCount));

			_photoListService.UpdateSelectedImage();
		}

		private void LoadingChanged()
        {
            OnPropertyChanged(nameof(IsLoading));

            _photoListService.UpdateSelectedImage();
		}

		private void SelectedChanged(ImageMeta image)
        {
            OnPropertyChanged(nameof(Selected));
        }

        private void StartSearchDebounce()
        {
            if (_disposed)
                return;

            // Dropping the pending timer before starting a new one makes this a debounce: typing
            // "cat" within 700 ms discards two pending searches and runs only one.
            CleanupDebounceTimer();
            
            // Инициализация таймера
            _debounceTimer = new System.Timers.Timer(DebounceTime);
            _debounceTimer.Elapsed += DebounceSearch;
            _debounceTimer.Start();
        }

        private void DebounceSearch(object sender, ElapsedEventArgs e)
        {
            DebounceSearch();
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread. The timer is stopped first because
        /// System.Timers.Timer repeats by default. The search then runs synchronously through the
        /// dispatcher because it rebuilds UI-bound state.
        /// </summary>
        private void DebounceSearch()
        {
            // Остановка таймера
            _debounceTimer?.Stop();
        
            Application.Current.Dispatcher.Invoke(() =>
            {
                Search();
            });
        }



        private void Search()
        {
            // A whitespace-only term counts as no search. With no term and both filter and sort at
            // All, the service is reinitialised with true and no sequence instead of a filtered
            // one.
            bool isSearchTermUsed = !string.IsNullOrWhiteSpace(SearchTerm);
            bool isFilterUsed = SelectedFilter.Value != FilterAndSortOptions.All;
            bool isSortUsed = SelectedSort.Value != FilterAndSortOptions.All;

            if (!isSearchTermUsed && !isFilterUsed && !isSortUsed)
            {
                _photoListService.ReInitImages(true, null);
                return;
            }

            // The predicate is deferred, so it reads SelectedFilter and SearchTerm when the
            // sequence is enumerated, not here. A filter value that matches no case, such as All,
            // leaves isFilterOn true.
            IEnumerable<ImageMeta> filtered = _photoListService.OriginalImages.Where(i =>
            {
                bool isFilterOn = true;

                switch(SelectedFilter.Value)
                {
                    case FilterAndSortOptions.NotOk:
                        isFilterOn = i.IsError;
                        break;
                    case FilterAndSortOptions.OK:
                        isFilterOn = i.IsProcessed;
                        break;
                    case FilterAndSortOptions.IsNotProcessed:
                        // Never processed and not failed; a failed image is listed under NotOk
                        // instead.
                        isFilterOn = !i.LastProcessed.HasValue && !i.IsError;
                        break;
                    case FilterAndSortOptions.IsGloballyExluded:
                        isFilterOn = BaseFilter.CheckIsExcluded(i, _filterSettings.GlobalExcludes);
                        break;
                    case FilterAndSortOptions.IsFilterExluded:
                        isFilterOn = CheckExludeOfAnyFilter(i);
                        break;
                    case FilterAndSortOptions.ReadyToProcess:
                        // Not globally excluded, and either never processed or flagged for
                        // reprocessing.
                        isFilterOn = !BaseFilter.CheckIsExcluded(i, _filterSettings.GlobalExcludes) &&
                        (!i.LastProcessed.HasValue || i.IsNeedToReprocess);
                        break;


                }
                // Matches a substring of the full name, extension included, ignoring case, so
                // "jpg" matches every name ending in .jpg.
                bool isSearchOn = (isSearchTermUsed)? i.Name.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase) : true;

                return isFilterOn && isSearchOn;
            });


            switch(SelectedSort.Value)
            {
                case FilterAndSortOptions.Alphabet:
                    // Sorts by the lower-cased name without extension, so "b.jpg" comes after
                    // "A.png".
                    filtered = filtered.OrderBy(i => Path.GetFileNameWithoutExtension(i.Name).ToLower());
                    break;
                case FilterAndSortOptions.BiggerSizeFirst:
                    // Width first, with height only as a tie-breaker. An image with null Meta has
                    // a null key, which LINQ orders before any value, so it comes last here and
                    // first in the ascending case.
                    filtered = filtered.OrderByDescending(i => i.Meta?.Width).ThenByDescending(i => i.Meta?.Height);
                    break;
                case FilterAndSortOptions.SmallerSizeFirst:
                    filtered = filtered.OrderBy(i => i.Meta?.Width).ThenBy(i => i.Meta?.Height);
                    break;
                case FilterAndSortOptions.BiggerFileSizeFirst:
                    filtered = filtered.OrderByDescending(i => i.ByteSize);
                    break;
                case FilterAndSortOptions.SmallerFileSizeFirst:
                    filtered = filtered.OrderBy(i => i.ByteSize);
                    break;
                default:
                    // Any other value, including All, keeps the filtered order of OriginalImages.
                    break;
                    
            }

            _photoListService.ReInitImages(false, filtered);
        }

        /// <summary>
        /// True when any one of the seven per-filter exclusion lists excludes the image; checking
        /// stops at the first match.
        /// </summary>
        private bool CheckExludeOfAnyFilter(ImageMeta imageMeta)
        {
            return BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.Enchance.Exludes) ||
				BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.BackgroundRemoval.Exludes) ||
				BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.ColorCorrection.Exludes) ||
				BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.Quantize.Exludes) ||
				BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.Sharp.Exludes) ||
                BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.Reframe.Exludes) ||
                BaseFilter.CheckIsExcluded(imageMeta, _filterSettings.Watermark.Exludes);
		}

        #endregion

        #region processed

        /// <summary>
        /// The percentage is unused; each progress step only refreshes the service's selected
        /// image.
        /// </summary>
        private void OnImageProcessed(int percent)
        {
            _photoListService.UpdateSelectedImage();
        }

        private void OnProcessingChanged()
        {
            OnPropertyChanged(nameof(IsProcessing));
        }

        #endregion

		#region go to processing

        /// <summary>
        /// Does nothing unless processing is running. It looks only in the currently shown Images,
        /// so if the image being processed is filtered out, the selection stays as it is.
        /// </summary>
        private void GoToProcessingPhoto()
        {

            if (!IsProcessing) return;

            var processingImage = _photoListService.Images.FirstOrDefault(i => i.IsProcessingNow);

            if (processingImage == null) return;

            _photoListService.SelectedImage = processingImage;

		}

		#endregion


		#region IDisposable

		/// <summary>
		/// The handler is detached first so a discarded timer cannot start another search.
		/// </summary>
		private void CleanupDebounceTimer()
        {
            if (_debounceTimer != null)
            {
                _debounceTimer.Elapsed -= DebounceSearch;
                _debounceTimer.Stop();
                _debounceTimer.Close();
                _debounceTimer.Dispose();
                _debounceTimer = null;
            }
        }

        bool _disposed = false;

        /// <summary>
        /// After this, _disposed makes StartSearchDebounce return without creating a new timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _imageProcessor.OnImageProcessedPercentChanged -= OnImageProcessed;
                _imageProcessor.OnProcessingChanged -= OnProcessingChanged;

                _appEventsMediator.OnImageListChanged -= ListChanged;
                _appEventsMediator.OnImageListLoadingChanged -= LoadingChanged;
                _appEventsMediator.OnSelectedImageChanged -= SelectedChanged;
                _photoListService.Images.CollectionChanged -= InternalListChanged;

                CleanupDebounceTimer();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
        #endregion
    }
}
