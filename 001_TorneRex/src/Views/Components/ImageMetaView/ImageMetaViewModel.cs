/*
 * Exposes one image's metadata for display, optionally with its byte-size change against a
 * processed counterpart. It also has a command that opens Explorer with the original or processed
 * file selected.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace TorneRex
{
    class ImageMetaViewModel : BaseViewModel
    {
        private readonly ImageMeta _meta;
        private readonly PhotoListService _photoListService;

        public bool ShowOriginal { get; set; }
        public string DifferenceSymbol { get; private set; } = "";
        public long SizeDifference { get; private set; }
        public bool IsShowSizeDifference { get; private set; }

        public ImageMetaViewModel(ImageMeta meta, PhotoListService photoListService, ImageMeta processedMeta = null) {
            _meta = meta;
            _photoListService = photoListService;
            OpenFileFolder = new RelayCommand(Showfile);

            // The difference is processed minus original and is shown when either side is
            // processed: 2,000,000 to 1,500,000 bytes gives -500,000 and "-". Zero gets "+".
            if (processedMeta != null) {
                if (processedMeta.IsProcessed || meta.IsProcessed) {
                    IsShowSizeDifference = true;
                    SizeDifference = processedMeta.ByteSize - _meta.ByteSize;
                    DifferenceSymbol = 0 > SizeDifference ? "-" : "+";

                }
            }
        }

        public ICommand OpenFileFolder { get; }

        private void Showfile() {
            // The path comes from PhotoListService, not from _meta; a null or missing file does
            // nothing.
            var src = ShowOriginal
                ? _photoListService.OriginalImageSource
                : _photoListService.ProcessedImageSource;

            if (src == null || !File.Exists(src))
                return;
        
            // /select with the quoted path makes Explorer open the folder with the file
            // highlighted; the quotes keep paths with spaces intact.
            string argument = "/select, \"" + src + "\"";

            Process.Start("explorer.exe", argument);
        }

        public ImageMeta ImageMeta => _meta;
        private bool _disposed;

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
