/*
 * Reduces an image to a palette of at most 256 colours found by k-means clustering in Lab space,
 * optionally adds edge-aware smoothing, and saves the result. BaseProcess loads the file as 8-bit
 * BGR and converts it to Lab in place. QuantizeImage clusters a downscaled copy, then maps every
 * full-size pixel to its nearest palette colour through a KD-tree. With smoothing enabled,
 * ApplySmartSmooth filters the quantized image guided by the original, after both are converted to
 * RGB. Errors are logged and returned as QuantizationCriticalError.
 */
using Accord.Collections;
using Accord.Math.Distances;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.XImgproc;
using Size = System.Drawing.Size;


namespace MetaCollect
{
    public class Quantization : BaseFilter
    {
        private readonly ImageHelper _imageHelper;
        private readonly FilterSettings _filterSettings;
        private readonly IAppLogger _appLoger;

        /// <summary>
        /// Serves both as the palette size and as the side length of the sample image used for
        /// clustering.
        /// </summary>
        const int Colors = 256;
        public Quantization(FileOperations fileOperations, FilterSettings filterSettings, ImageHelper imageHelper, IAppLogger appLoger) : base(FiltersTypes.qunatization, fileOperations, filterSettings, imageHelper, appLoger)
        {
            _imageHelper = imageHelper;
            _filterSettings = filterSettings;
            _appLoger = appLoger;
        }
        #region work
        public override Task<FilterResult> BaseProcess(ImageMeta image, string imageForProcessing, string imageForSaving, string maskTempPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var originalImage = new Mat(imageForProcessing, ImreadModes.Color))
                    {
                        if (originalImage == null || originalImage.IsEmpty)
                            return new FilterResult { ErrorReason = ErrorReasons.TempLoadError };

                        // From here originalImage holds OpenCV's 8-bit Lab encoding, which
                        // QuantizeImage both samples and remaps.
                        CvInvoke.CvtColor(originalImage, originalImage, ColorConversion.Bgr2Lab);

                        using var quantImage = QuantizeImage(originalImage);

                        if (_filterSettings.Quantize.SmoothEnabled)
                        {
                            using var smoothImage = ApplySmartSmooth(originalImage, quantImage);
                            // The smoothed data is in RGB order; swapping R and B gives the BGR
                            // order that Mat.Save writes.
                            CvInvoke.CvtColor(smoothImage, smoothImage, ColorConversion.Bgr2Rgb);
                            smoothImage.Save(imageForSaving);
                        }
                        else
                        {
                            using (Mat quantImageSave = new Mat())
                            {
                                // Decodes the quantized Lab pixels back to BGR for saving.
                                CvInvoke.CvtColor(quantImage, quantImageSave, ColorConversion.Lab2Bgr);

                                quantImageSave.ConvertTo(quantImageSave, DepthType.Cv8U);
                                quantImageSave.Save(imageForSaving);
                            }
                        }
                        return new FilterResult();
                    }
                }
                catch (Exception ex)
                {
                    _appLoger.Error(ex, image, ErrorReasons.QuantizationCriticalError);

                    return new FilterResult { ErrorReason = ErrorReasons.QuantizationCriticalError };
                }
            });
        }
        #endregion

        /// <summary>
        /// Clusters at most 256×256 samples and recolours the full-size image. Example: a 1000×100
        /// image is resized to 256×256, giving 65,536 samples with the aspect not kept. A 100×50
        /// image stays as it is with 5,000 samples. Both get 256 clusters.
        /// </summary>
        private unsafe Image<Lab, byte> QuantizeImage(Mat originalImage)
        {
            var newSize = new Size(Colors, Colors);

            if (originalImage.Width <= newSize.Width && originalImage.Height <= newSize.Height)
                newSize = new Size(originalImage.Width, originalImage.Height);

            using (var resizedImage = new Mat())
            {
                CvInvoke.Resize(originalImage, resizedImage, newSize, 0, 0, Inter.Linear);

                // Reshapes to one row per pixel with three columns (L, a, b), the layout Kmeans
                // takes, then converts to 32-bit float.
                using (var resizedReshapedImage = resizedImage.Reshape(1, resizedImage.Width * resizedImage.Height))
                {
                    resizedReshapedImage.ConvertTo(resizedReshapedImage, DepthType.Cv32F);
                    // a small image has fewer pixels than palette colours to cluster
                    int colors = Math.Min(Colors, resizedImage.Width * resizedImage.Height);

                    using (var labels = new Mat())
                    {
                        using (var centers = new Mat())
                        {
                            // Stops after 100 iterations or a move under 0.2, keeps the best of 3
                            // attempts and uses k-means++ seeding. centers receives one row of
                            // three floats per cluster.
                            CvInvoke.Kmeans(resizedReshapedImage, colors, labels, new MCvTermCriteria(100, 0.2), 3, KMeansInitType.PPCenters, centers);

                            double[][] matCenters = new double[colors][];

                            for (int j = 0; j < colors; j++)
                                matCenters[j] = new double[] { centers.GetValue(j, 0), centers.GetValue(j, 1), centers.GetValue(j, 2) };

                            // A KD-tree over the centres makes each pixel's nearest-colour lookup
                            // cheaper than comparing it with every centre.
                            var tree = KDTree.FromData(matCenters, new Euclidean(), false);

                            using var quantImageF = originalImage.ToImage<Lab, float>();

                            int channels = quantImageF.NumberOfChannels;
                            int step = quantImageF.MIplImage.WidthStep;

                            if (channels != 3)
                                throw new Exception($"Не правильна кількість каналів для квантизації, очікувалося 3 канали, отримано {channels}.");

                            // WidthStep is in bytes and may include row padding. It is divided by
                            // 4, the bytes in a float, and used to address rows instead of Width ×
                            // 3.
                            int stepInFloats = step / 4;

                            float* data = (float*)quantImageF.MIplImage.ImageData.ToPointer();

                            for (int y = 0; y < quantImageF.Height; y++)
                            {
                                float* row = data + y * stepInFloats;

                                for (int x = 0; x < quantImageF.Width; x++)
                                {
                                    float* pixel = row + x * channels;

                                    float L = pixel[0];
                                    float A = pixel[1];
                                    float B = pixel[2];

                                    double[] pixelData = { L, A, B };

                                    // Uses Euclidean distance in Lab, so each pixel takes the
                                    // palette colour closest to it in that space.
                                    double[] colorCluster = tree.Nearest(pixelData).Position;

                                    pixel[0] = (float)colorCluster[0];
                                    pixel[1] = (float)colorCluster[1];
                                    pixel[2] = (float)colorCluster[2];
                                }
                            }
                            // Converts back to 8-bit Lab, the encoding the caller decodes with
                            // Lab2Bgr.
                            return quantImageF.Convert<Lab, byte>();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Smooths the quantized image with the fast global smoother, using the original as the
        /// guide, lambda 3 and the configured factor clamped to 3..30 as sigma colour. For example,
        /// 50 becomes 30 and 1 becomes 3. AdjustColorAndDepth converts both inputs to RGB in place,
        /// so they are no longer Lab afterwards. The caller owns the returned Mat.
        /// </summary>
        private Mat ApplySmartSmooth(Mat originalImage, Image<Lab, byte> quantImage)
        {
            using (var originalImageF = AdjustColorAndDepth(originalImage))
            {
                using (var quantImageF = AdjustColorAndDepth(quantImage.Mat))
                {
                    var factor = Math.Max(3, Math.Min(30, _filterSettings.Quantize.SmoothFactor));

                    Mat smoothedImage = new Mat();

                    XImgprocInvoke.FastGlobalSmootherFilter(originalImageF, quantImageF, smoothedImage, 3, factor);

                    return smoothedImage;
                }
            }
        }

        /// <summary>
        /// Converts the given Mat from Lab to RGB in place and returns an 8-bit copy that the
        /// caller disposes.
        /// </summary>
        private Mat AdjustColorAndDepth(Mat image)
        {
            Mat imageF = new Mat();

            CvInvoke.CvtColor(image, image, ColorConversion.Lab2Rgb);

            image.ConvertTo(imageF, DepthType.Cv8U);

            return imageF;
        }
    }
}
