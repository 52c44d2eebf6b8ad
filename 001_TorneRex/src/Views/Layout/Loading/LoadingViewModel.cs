/*
 * Holds a title and a percentage for a loading display. Changing the percentage also refreshes
 * IsPercentMoreThanZero, so going from 0 to 5 flips that value to true.
 */
namespace TorneRex
{
	internal class LoadingViewModel : BaseViewModel
	{

		public LoadingViewModel()
		{
		}
		public LoadingViewModel(string loadingTitle)
		{
			LoadingTitle = loadingTitle;
		}

		private int _loadingPercent;
		private bool _disposed;
		private string _loadingTitle = string.Empty;

		public string LoadingTitle
		{
			get { return _loadingTitle; }
			set
			{
				SetProperty(ref _loadingTitle, value);
			}
		}

		public int LoadingPercent
		{
			get { return _loadingPercent; }
			set
			{
				// The equality check skips both notifications when the value is unchanged.
				if(_loadingPercent != value)
				{
					SetProperty(ref _loadingPercent, value);
					OnPropertyChanged(nameof(IsPercentMoreThanZero));
				}
			}
		}

		public bool IsPercentMoreThanZero
		{
			get => LoadingPercent > 0;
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
