using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Drawing;

namespace MetaCollect
{
    public class EmguTools
    {
        public Mat SkBitmapToMat(SkiaSharp.SKBitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            // BytesPerPixel is taken as the channel count, e.g. 4 for a 32-bit bitmap.
            int channels = bitmap.BytesPerPixel;

            // Create a new Emgu CV Mat with appropriate depth and channels
            var mat = new Mat(height, width, DepthType.Cv8U, 3);

            // Allocate bytes for the mat data
            var bytes = new byte[height * width * 3];

            // Convert the SKBitmap pixel data to BGR format for the Mat
            if (channels == 1)
            {
                // For grayscale images, convert to BGR (H, W, 1) to (H, W, 3)
                var bitmapBytes = bitmap.Bytes;

                // Each gray byte is written three times, so j advances 3 per source byte.
                for (int i = 0, j = 0; i < bitmapBytes.Length; i++, j += 3)
                {
                    bytes[j] = bitmapBytes[i];
                    bytes[j + 1] = bitmapBytes[i];
                    bytes[j + 2] = bitmapBytes[i];
                }
            }
            else if (channels == 3 || channels == 4)
            {
                // For RGB (H, W, 3) or RGBA (H, W, 4) images, convert to BGR
                var bitmapBytes = bitmap.Bytes;

                // Source bytes are read as R, G, B order; with 4 bytes per pixel the stride skips
                // the fourth byte.
                for (int i = 0, j = 0; i < bitmapBytes.Length; i += channels, j += 3)
                {
                    bytes[j] = bitmapBytes[i + 2];     // Blue
                    bytes[j + 1] = bitmapBytes[i + 1]; // Green
                    bytes[j + 2] = bitmapBytes[i];     // Red
                                                       // Alpha channel is ignored
                }
            }
            else
            {
                throw new InvalidOperationException("Неправильна кількість каналів зображення для конвертації у внутрішній формат");
            }

            // Copy the pixel data to the Mat
            mat.SetTo(bytes);

            return mat;
        }

        public Rectangle FindBoundingBox(Mat mask)
        {
            // Only a single-channel 8-bit mask is accepted; anything else yields Rectangle.Empty,
            // unlike the whole-image result returned when no contours are found.
            if (mask.Depth != DepthType.Cv8U || mask.NumberOfChannels != 1)
            {
                return Rectangle.Empty;
            }

            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            using (var hierarchy = new Mat())
            {
                // RetrType.List returns nested contours too, without hierarchy; nesting does not
                // matter because only the union of all bounding boxes is kept.
                CvInvoke.FindContours(mask, contours, hierarchy, RetrType.List, ChainApproxMethod.ChainApproxSimple);

                int minX = int.MaxValue;
                int minY = int.MaxValue;
                int maxX = 0;
                int maxY = 0;

                for (int i = 0; i < contours.Size; i++)
                {
                    Rectangle rect = CvInvoke.BoundingRectangle(contours[i]);
                    minX = Math.Min(minX, rect.Left);
                    minY = Math.Min(minY, rect.Top);
                    maxX = Math.Max(maxX, rect.Right);
                    maxY = Math.Max(maxY, rect.Bottom);
                }

                // if no contours found, return the entire image area
                if (minX == int.MaxValue || minY == int.MaxValue || maxX == 0 || maxY == 0)
                {
                    return new Rectangle(0, 0, mask.Width, mask.Height);
                }

                // Right and Bottom are exclusive, so a contour with Left 10 and Right 20 gives
                // width 10.
                return new Rectangle(minX, minY, maxX - minX, maxY - minY);
            }
        }
    }
}
