/*
 * Supplies the original and processed image viewers, and their meta panels, for the selected
 * photo. A selection change loads at once. Image-list changes are debounced by a one-second timer.
 * A preview update after processing reloads only when its path matches the selection. Each load
 * sets the viewer paths on the calling thread, then reads meta on a background task, and an
 * increasing load id lets only the newest load publish its meta view models. Dispose unsubscribes
 * from every event and releases the viewers, the meta view models and the timer.
 */
using TorneRex.Properties;
using System.IO;
using System.Timers;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using Settings = TorneRex.Properties.Settings;

namespace TorneRex
{
	internal class PhotoResultViewModel : BaseViewModel
	{
		private readonly ImageViewerViewModel _originalImageViewerViewModel;
		private readonly ImageViewerViewModel _processedImageViewerViewModel;
		private readonly NavBarViewModelSingleton _navBarViewModel;
		private readonly PhotoListService _photoListService;
		private readonly ImagesLoader _imagesLoader;
		private readonly AppEventsMediator _appEventsMediator;
		private readonly SidePreviewsStore _previewStore;

		/// <summary>
		/// Holds the pending debounce timer. A new one is created on each image-list change, and
		/// the field is null when nothing is pending.
		/// </summary>
		private System.Timers.Timer? _debounceTimer;
		/// <summary>
		/// Milliseconds, because System.Timers.Timer takes its interval in milliseconds.
		/// </summary>
		private const double DebounceTime = 1000;
		private ImageMetaViewModel _processedImageMetaViewModel;
		private ImageMetaViewModel _originalImageMetaViewModel;
		private readonly object _metaLock = new();
		/// <summary>
		/// Incremented once per meta load. Inside _metaLock a finished load compares its own id
		/// with this value to tell whether it is still the newest.
		/// </summary>
		private int _metaLoadId;

		public PhotoResultViewModel(
			ImageViewerViewModel originalImageViewerViewModel,
			ImageViewerViewModel processedImageViewerViewModel,
			PhotoListService photoListService,
			ImagesLoader imagesLoader,
			AppEventsMediator appEventsMediator,
			SidePreviewsStore previewStore,
			NavBarViewModelSingleton navBarViewModel)
		{
			_originalImageViewerViewModel = originalImageViewerViewModel;
			_processedImageViewerViewModel = processedImageViewerViewModel;
			_navBarViewModel = navBarViewModel;
			_imagesLoader = imagesLoader;
			_appEventsMediator = appEventsMediator;
			_photoListService = photoListService;
			_previewStore = previewStore;

			_appEventsMediator.OnImageListChanged += ReloadCurrentImageMetaInfo;
			_appEventsMediator.OnSelectedImageChanged += LoadImageMetaInfo;
			_previewStore.OnPreviewUpdatedAfterProcessing += OnSelectedImageProcessed;

			ChangeSyncedView = new RelayCommand(ChangeIsSyncedView);

			// Loads meta once for any photo already selected when the view model is built.
			ReloadMetaForSelectedImage();
		}

		public ICommand ChangeSyncedView { get; }
		public ICommand ProcessSingleOnEnter { get => _navBarViewModel.ProcessSingle; }
		public string SyncedViewIcon
		{
			get
			{
				if (Settings.Default.SyncedImageView)
				{
					return "ArrowShuffle28";
				}
				else
				{
					return "ArrowShuffleOff28";
				}
			}
		}

		/// <summary>
		/// False when nothing is selected. Otherwise true only when the photo is processed and no
		/// processing run is active on it.
		/// </summary>
		public bool IsShowProcessed
		{
			get
			{
				if (_photoListService.SelectedImage is not null)
				{
					return !_photoListService.SelectedImage.IsProcessingNow && _photoListService.SelectedImage.IsProcessed;
				}
				return false;
			}
		}

		public ImageMetaViewModel? ProcessedImageMetaViewModel
		{
			get 
			{
				return _processedImageMetaViewModel;
			}
			set
			{
				// The setter disposes the previous meta view model before replacing it, so
				// anything still holding the old instance holds a disposed object.
				_processedImageMetaViewModel?.Dispose();
				_processedImageMetaViewModel = value;
				OnPropertyChanged(nameof(ProcessedImageMetaViewModel));
			}
		}
		
		public ImageMetaViewModel? OriginalImageMetaViewModel 
		{
			get
			{
				return _originalImageMetaViewModel;
			}
			set
			{
				_originalImageMetaViewModel?.Dispose();
				_originalImageMetaViewModel = value;
				OnPropertyChanged(nameof(OriginalImageMetaViewModel));
			}
		}

		public ImageViewerViewModel OriginalImageViewerViewModel { get => _originalImageViewerViewModel; }
		public ImageViewerViewModel ProcessedImageViewerViewModel { get => _processedImageViewerViewModel; }

		/// <summary>
		/// Ignores completions for other photos. If processing finishes for photo B while photo A
		/// is selected, the paths differ and nothing reloads.
		/// </summary>
		private void OnSelectedImageProcessed(string? processedImagePath)
		{
			var selectedImage = _photoListService.SelectedImage;
			if (selectedImage is null)
			{
				return;
			}
			if(selectedImage.FullPath != processedImagePath)
			{
				return;
			}

			LoadImageMetaInfo(selectedImage);
			_processedImageViewerViewModel.ForceReloadPreview();
		}

		/// <summary>
		/// Restarting the timer on every call coalesces bursts. Three list changes within one
		/// second give a single reload one second after the last change.
		/// </summary>
		private void ReloadCurrentImageMetaInfo()
		{
			if (_disposed)
			{
				return;
			}

			// Immediately cancel any pending execution if a new change occurs
			CleanupDebounceTimer();

			_debounceTimer = new System.Timers.Timer(DebounceTime);
			_debounceTimer.Elapsed += DebouncedReloadOfCurrentImageMeta;
			_debounceTimer.Start();
		}

		private void DebouncedReloadOfCurrentImageMeta(object? sender, ElapsedEventArgs e)
		{
			DebouncedReloadOfCurrentImageMeta();
		}

		private void DebouncedReloadOfCurrentImageMeta()
		{
			// AutoReset stays at its default of true, so without this Stop the reload would repeat
			// every second. Elapsed runs on a thread-pool thread, not the UI thread.
			_debounceTimer?.Stop();
			ReloadMetaForSelectedImage();
		}

		private void ReloadMetaForSelectedImage()
		{
			if (_photoListService.SelectedImage is not null)
			{
				LoadImageMetaInfo(_photoListService.SelectedImage);
			}
		}

		/// <summary>
		/// Picks the viewer paths by state. A processed, idle photo shows both sources. A photo
		/// being processed shows OriginalImageSource with the processed viewer cleared. Any other
		/// case, including null, puts ProcessedImageSource in the original viewer and clears the
		/// processed one.
		/// </summary>
		private async void LoadImageMetaInfo(ImageMeta? meta)
		{
			if (meta is not null && meta.IsProcessed && !meta.IsProcessingNow)
			{
				OriginalImageViewerViewModel.ImagePath = _photoListService.OriginalImageSource;
				ProcessedImageViewerViewModel.ImagePath = _photoListService.ProcessedImageSource;
			}
			else
			{
				OriginalImageViewerViewModel.ImagePath = meta is not null && meta.IsProcessingNow ? _photoListService.OriginalImageSource : _photoListService.ProcessedImageSource;
				ProcessedImageViewerViewModel.ImagePath = null;
			}

			await LoadOriginalAndProcessedImageMeta(meta);
			// Raised after the meta load has finished, so the processed panel's visibility updates
			// together with its data.
			OnPropertyChanged(nameof(IsShowProcessed));
		}

		private System.Threading.Tasks.Task LoadOriginalAndProcessedImageMeta(ImageMeta? meta)
		{
			// Interlocked gives each call a unique id. Suppose load A gets id 5 and load B gets id
			// 6. If A finishes after B, 5 differs from 6, so A returns without touching the
			// panels.
			var loadId = System.Threading.Interlocked.Increment(ref _metaLoadId);
			return System.Threading.Tasks.Task.Run(async () => {

				ImageMeta? originalMetaToUse = null;
				if (meta is not null)
				{
					originalMetaToUse = meta;
				}
				else
				{
					// With no meta passed in, the original meta is read from the file at
					// OriginalImageSource when that file exists; otherwise it stays null and the
					// original panel is cleared.
					if (!string.IsNullOrEmpty(_photoListService.OriginalImageSource) && File.Exists(_photoListService.OriginalImageSource))
					{
						FileInfo originalImageInfo = new FileInfo(_photoListService.OriginalImageSource);
						originalMetaToUse = await _imagesLoader.GetSinglePhotoAsync(originalImageInfo);
					}
				}

				ImageMeta? processedMeta = null;
				if (!string.IsNullOrEmpty(_photoListService.ProcessedImageSource) && System.IO.File.Exists(_photoListService.ProcessedImageSource))
				{
					FileInfo processedImageInfo = new FileInfo(_photoListService.ProcessedImageSource);
					processedMeta = await _imagesLoader.GetSinglePhotoAsync(processedImageInfo);
				}


				lock (_metaLock)
				{
					// a newer selection's load has started: its meta is the one to show
					if (loadId != _metaLoadId)
					{
						return;
					}

					if (originalMetaToUse is not null)
					{
						// The original panel also receives the processed meta, so it can show
						// both.
						OriginalImageMetaViewModel = new ImageMetaViewModel(originalMetaToUse, _photoListService, processedMeta) { ShowOriginal = true };
					}
					else
					{
						OriginalImageMetaViewModel = null;
					}

					if (processedMeta is not null)
					{
						ProcessedImageMetaViewModel = new ImageMetaViewModel(processedMeta, _photoListService, null) { ShowOriginal = false };
					}
					else
					{
						ProcessedImageMetaViewModel = null;
					}
				}
			});
		}

		/// <summary>
		/// Flips the persisted sync setting and saves it. It then refreshes the icon binding and
		/// broadcasts the new value through the mediator, which PhotoResultView handles.
		/// </summary>
		private void ChangeIsSyncedView()
		{
			Settings.Default.SyncedImageView = !Settings.Default.SyncedImageView;
			Settings.Default.Save();
			OnPropertyChanged(nameof(SyncedViewIcon));
			_appEventsMediator.ViewSyncChanged(Settings.Default.SyncedImageView);
		}

		/// <summary>
		/// Detaches the handler before stopping and disposing, so this timer cannot trigger another
		/// reload. Nulling the field lets the next change create a fresh timer.
		/// </summary>
		private void CleanupDebounceTimer()
		{
			if (_debounceTimer is not null)
			{
				_debounceTimer.Elapsed -= DebouncedReloadOfCurrentImageMeta;
				_debounceTimer?.Stop();
				_debounceTimer?.Close();
				_debounceTimer?.Dispose();
				_debounceTimer = null;
			}
		}


		private bool _disposed = false;
		/// <summary>
		/// Setting _disposed also makes ReloadCurrentImageMetaInfo return early, so no new timer is
		/// created after disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				_appEventsMediator.OnImageListChanged -= ReloadCurrentImageMetaInfo;
				_appEventsMediator.OnSelectedImageChanged -= LoadImageMetaInfo;
				_previewStore.OnPreviewUpdatedAfterProcessing -= OnSelectedImageProcessed;

				_originalImageViewerViewModel.Dispose();
				_processedImageViewerViewModel.Dispose();
				_originalImageMetaViewModel?.Dispose();
				_processedImageMetaViewModel?.Dispose();

				CleanupDebounceTimer();
			}
			_disposed = true;
			base.Dispose(disposing);
		}

	}
}
