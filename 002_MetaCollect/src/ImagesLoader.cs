using SkiaSharp;

namespace MetaCollect
{
    /// <summary>
    /// Reads image files of the allowed formats into <see cref="ImageMeta"/>: byte size, dimensions and original hash.
    /// </summary>
    public class ImagesLoader
    {
        private readonly ImageHelper _imageHelper;
        private readonly FileOperations _fileOperations;

        public ImagesLoader(ImageHelper imageHelper, FileOperations fileOperations)
        {
            _imageHelper = imageHelper;
            _fileOperations = fileOperations;
        }

        /// <summary>
        /// Loads the meta of every image in the folder, keyed by file name.
        /// </summary>
        /// <param name="folder">Images folder.</param>
        /// <param name="onPercent">Receives the load percent.</param>
        public async Task<Dictionary<string, ImageMeta>> GetPhotoMetaAsync(string folder, Action<int>? onPercent)
        {
            var result = new Dictionary<string, ImageMeta>();
            if (!Directory.Exists(folder))
                return result;

            // The list is built first so that its count can serve as the percent denominator.
            List<FileInfo> files = new DirectoryInfo(folder).EnumerateFiles()
                .Where(file => _imageHelper.IsAllowedFormat(file.Name))
                .ToList();
            int loaded = 0;
            foreach (FileInfo file in files)
            {
                // File names are unique within one folder, so the name is used as the key.
                result[file.Name] = await GetSinglePhotoAsync(file);
                // The running count is passed by ref so the helper can keep it across calls.
                onPercent?.Invoke(_fileOperations.CreatePercent(ref loaded, files.Count));
            }
            // 100 is always reported at the end, even when no files match. A missing folder
            // returns before any percent is reported.
            onPercent?.Invoke(100);
            return result;
        }

        /// <summary>
        /// Loads the meta of one image file; a file that can't be read gets its <see cref="ImageMeta.ErrorReason"/>.
        /// </summary>
        public async Task<ImageMeta> GetSinglePhotoAsync(FileInfo file)
        {
            // FileInfo.Length throws for a file that doesn't exist, so a missing file is recorded
            // with size 0.
            var image = new ImageMeta(file.Name, file.FullName, file.Extension, file.Exists ? file.Length : 0);
            if (!_imageHelper.IsAllowedFormat(file.Name))
            {
                image.ErrorReason = ErrorReasons.WrongFormat;
                return image;
            }

            // The header is read on the thread pool so the caller's thread isn't blocked by file
            // I/O.
            SKImageInfo? info = await Task.Run(() => ReadImageInfo(file.FullName));
            if (info == null)
            {
                image.ErrorReason = ErrorReasons.MetaLoadError;
                return image;
            }
            image.Meta = new DetailedImageMeta(info.Value.Width, info.Value.Height)
            {
                OriginalImageHash = await _imageHelper.ImageLoadersSavers.GetImageHashAsync(file.FullName)
            };
            // The dimensions are kept, but the meta is still marked as errored.
            if (image.Meta.OriginalImageHash == null)
                image.ErrorReason = ErrorReasons.HashLoadError;
            return image;
        }

        private static SKImageInfo? ReadImageInfo(string path)
        {
            try
            {
                using var codec = SKCodec.Create(path);
                // An unrecognised file makes SKCodec.Create return null. That null, and any
                // exception, both lead to MetaLoadError.
                return codec?.Info;
            }
            catch
            {
                return null;
            }
        }
    }
}
