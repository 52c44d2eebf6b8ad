/*
 * Edits the reframe settings: the target aspect size, a padding percentage and the find-object
 * flag. The aspect size is edited through an embedded SizeExcludeFormViewModel built from the
 * current AspectRatioSize. Its OnUpdated event copies each valid edit back into the settings and
 * refreshes the reduced Ratio text. Dispose detaches that handler and disposes the form.
 */
using MetaCollect;
using System.Collections.Generic;
using System.Drawing;

namespace TorneRex
{
    internal class ReframeSettingsViewModel : BaseViewModel
    {
        private readonly ReframeSettings _reframeSettings;
        private readonly SizeExcludeFormViewModel _sizeRatioSettings;

        private bool _disposed;

        public ReframeSettingsViewModel(ReframeSettings reframeSettings)
        {
            _reframeSettings = reframeSettings;
            // The form is created with its create and edit parts hidden. Its constructor clamps
            // each stored dimension to at least 10, but the handler is attached only afterwards,
            // so that clamping reaches _reframeSettings only after a user edit.
            _sizeRatioSettings = new SizeExcludeFormViewModel(new ExcludeSize(_reframeSettings.AspectRatioSize.Height, _reframeSettings.AspectRatioSize.Width, MetaCollect.ExludeSizeComparsionType.LessOrEqual, new List<string>()), false, false);
            _sizeRatioSettings.OnUpdated += UpdateSettingsSize;
        }

        public SizeExcludeFormViewModel SizeRatioViewModel => _sizeRatioSettings;
        public string Ratio
        {
            get => GetRatio(_reframeSettings.AspectRatioSize);
        }


        /// <summary>
        /// Reduces the width and height by their greatest common divisor; for 1920x1080 the GCD is
        /// 120, which gives "16:9". A zero side returns an empty string before any division, which
        /// also avoids dividing by a zero GCD when both sides are 0.
        /// </summary>
        private string GetRatio(Size size)
        {
            if (size.Width == 0 || size.Height == 0)
            {
                return "";
            }

            int gcd = GCD(size.Width, size.Height);
            int reducedWidth = size.Width / gcd;
            int reducedHeight = size.Height / gcd;

            return $"{reducedWidth}:{reducedHeight}";
        }

        /// <summary>
        /// Euclid's algorithm replaces (a, b) with (b, a mod b) until b is 0:
        /// (1920,1080)→(1080,840)→(840,240)→(240,120)→(120,0) returns 120.
        /// </summary>
        private int GCD(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }


        private void UpdateSettingsSize(ExcludeSize size)
        {
            _reframeSettings.AspectRatioSize = new Size(size.Width, size.Height);
            OnPropertyChanged(nameof(Ratio));
        }

        /// <summary>
        /// One value sets both the horizontal and the vertical padding; the getter reports only the
        /// horizontal one.
        /// </summary>
        public int HorizontalPaddings
        {
            get => _reframeSettings.SidePercentPadding.Horizontal;
            set
            {
                _reframeSettings.SidePercentPadding.Horizontal = value;
                _reframeSettings.SidePercentPadding.Vertical = value;
                OnPropertyChanged(nameof(HorizontalPaddings));
            }
        }

        public bool IsFindObject
        {
            get => _reframeSettings.FindObject;
            set
            {
                _reframeSettings.FindObject = value;
                OnPropertyChanged(nameof(IsFindObject));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _sizeRatioSettings.OnUpdated -= UpdateSettingsSize;
                _sizeRatioSettings.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
