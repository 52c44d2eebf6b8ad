using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace TorneRex
{
    /// <summary>
    /// This class is specifically for loading original and backup files on the front end for display purposes
    /// There is no processing here, the original file may also not be available, etc.
    /// </summary>
    class FrontendImageLoader
    {
        /// <summary>
        /// Returns null for a blank path, an unreadable file, or data that cannot be decoded.
        /// Cancellation before the task starts throws. Cancellation during the read is swallowed by
        /// the catch and also yields null.
        /// </summary>
        public async Task<BitmapSource> LoadAndAutoOrientImageAsync(string imagePath, CancellationToken cancellationToken)
        {
            // Use microsoft native decoder to read metadata and attempt to apply a photos orientation.

            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            return await Task.Run(async () =>
            {
                try
                {
                    byte[] imageData;
                    // The whole file is read and the handle closed before decoding, so the file is
                    // not held open while the image is displayed.
                    using (var fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
                    {
                        imageData = new byte[fileStream.Length];
                        await fileStream.ReadAsync(imageData, 0, imageData.Length, cancellationToken);
                    }

                    using (var memoryStream = new MemoryStream(imageData))
                    {
                        // OnLoad decodes pixels immediately, so the memory stream can be disposed
                        // when this block ends.
                        var decoder = BitmapDecoder.Create(memoryStream,
                                                           BitmapCreateOptions.IgnoreImageCache,
                                                           BitmapCacheOption.OnLoad);

                        var originalImage = decoder.Frames.FirstOrDefault();
                        if (originalImage is not null)
                        {
                            var metadata = originalImage.Metadata as BitmapMetadata;
                            var requiredTransform = GetTransformForOrientation(metadata);

                            var transformedImage = new TransformedBitmap(originalImage, requiredTransform);
                            // Freezing is required because the bitmap is created on a pool thread
                            // but used on the UI thread.
                            transformedImage.Freeze();
                            return transformedImage;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return null;

            }, cancellationToken); // Pass the cancellation token to Task.Run
        }
        /// <summary>
        /// Retrieves the appropriate WPF Transform to correct image orientation based on EXIF metadata.
        /// </summary>
        private Transform GetTransformForOrientation(BitmapMetadata? metadata)
        {
            if (metadata is null || !metadata.ContainsQuery("System.Photo.Orientation"))
            {
                return Transform.Identity;
            }

            // The cast assumes the tag is stored as ushort. Any other type throws, and the
            // caller's catch turns that into a null image.
            ushort orientationCode = (ushort)metadata.GetQuery("System.Photo.Orientation");

            switch (orientationCode)
            {
                // 1 = Normal, no rotation or flip needed.
                case 1:
                    return Transform.Identity;

                // 2 = Horizontal Flip
                case 2:
                    return new ScaleTransform(-1, 1);

                // 3 = Rotate 180 degrees
                case 3:
                    return new RotateTransform(180);

                // 4 = Vertical Flip
                case 4:
                    return new ScaleTransform(1, -1);

                // 5 = Rotate 90° CCW / Vertical Flip
                // (WPF combination: flip vertical (1, -1), then rotate 90 degrees clockwise)
                case 5:
                    // TransformGroup applies its children in order: the flip first, then the
                    // rotation.
                    TransformGroup flipAndRotate90 = new();
                    flipAndRotate90.Children = new TransformCollection()
                    {
                        new ScaleTransform(1, -1),
                        new RotateTransform(90)
                    };
                    return flipAndRotate90;

                // 6 = Rotate 90 degrees Clockwise (Most common for phone portrait photos)
                case 6:
                    return new RotateTransform(90);

                // 7 = Rotate 270° CCW / Vertical Flip
                // (WPF combination: flip vertical (1, -1), then rotate 270 degrees clockwise)
                case 7:
                    TransformGroup flipAndRotate270 = new();
                    flipAndRotate270.Children = new TransformCollection()
                    {
                        new ScaleTransform(1, -1),
                        new RotateTransform(270)
                    };
                    return flipAndRotate270;

                // 8 = Rotate 270 degrees Clockwise
                case 8:
                    return new RotateTransform(270);

                // Unknown orientation codes show the image unchanged.
                default:
                    return Transform.Identity;
            }
        }
    }
}
