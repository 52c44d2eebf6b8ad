/*
 * Turns each performance update from ResourceStatistics into one bindable text line. It shows the
 * CPU value alone when the memory string is empty or whitespace, and both values otherwise.
 * Disposing unsubscribes from the statistics source.
 */
namespace TorneRex
{
	internal class ResourceUsageViewModel : BaseViewModel
	{
		public ResourceUsageViewModel(ResourceStatistics resourceStatistics)
		{
			_resourceStatistics = resourceStatistics;
			_resourceStatistics.OnPerformanceUpdate += UpdateStatistics;
		}

		private readonly ResourceStatistics _resourceStatistics;
		private string _usageInfo = string.Empty;

		private void UpdateStatistics(string cpuUsage, string memoryUsage)
		{
			if (string.IsNullOrWhiteSpace(memoryUsage))
			{
				UsageInfo = $"Процесор:{cpuUsage}";
			}
			else
			{
				// The escaped backslash in this interpolated string produces a single backslash
				// between the two values.
				UsageInfo = $"Процесор:{cpuUsage} \\ Пам'ять:{memoryUsage}";
			}
		}

		public string UsageInfo 
		{ 
			get
			{
				return _usageInfo;
			}
			set
			{
				_usageInfo = value;
				OnPropertyChanged(nameof(UsageInfo));
			}
		}


		private bool _disposed = false;
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				_resourceStatistics.OnPerformanceUpdate -= UpdateStatistics;
			}
			_disposed = true;
			base.Dispose(disposing);
		}
	}
}
