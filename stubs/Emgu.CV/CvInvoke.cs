// Stand-in for Emgu.CV (not served by NuGet here): CvInvoke and XImgprocInvoke, only the calls
// MetaCollect makes, each handing the work to OpenCvSharp's Cv2 and CvXImgProc.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        public static void Resize(IInputArray src, Mat dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            using var input = src.GetInputArray();
            Cv.Cv2.Resize(input, dst.CvMat, new Cv.Size(dsize.Width, dsize.Height), fx, fy, (Cv.InterpolationFlags)interpolation);
        }

        public static void CvtColor(IInputArray src, Mat dst, ColorConversion code)
        {
            using var input = src.GetInputArray();
            Cv.Cv2.CvtColor(input, dst.CvMat, (Cv.ColorConversionCodes)code);
        }

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev)
        {
            using var input = arr.GetInputArray();
            Cv.Cv2.MeanStdDev(input, out Cv.Scalar m, out Cv.Scalar s);
            mean = new MCvScalar(m.Val0, m.Val1, m.Val2, m.Val3);
            stdDev = new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
        }

        public static void Merge(VectorOfMat mv, Mat dst)
        {
            Cv.Cv2.Merge(System.Array.ConvertAll(mv.Mats, m => m.CvMat), dst.CvMat);
        }

        public static void Add(IInputArray src1, IInputArray src2, Mat dst)
        {
            using var a = src1.GetInputArray();
            using var b = src2.GetInputArray();
            Cv.Cv2.Add(a, b, dst.CvMat);
        }

        public static void Subtract(IInputArray src1, IInputArray src2, Mat dst)
        {
            using var a = src1.GetInputArray();
            using var b = src2.GetInputArray();
            Cv.Cv2.Subtract(a, b, dst.CvMat);
        }

        public static void Multiply(IInputArray src1, IInputArray src2, Mat dst)
        {
            using var a = src1.GetInputArray();
            using var b = src2.GetInputArray();
            Cv.Cv2.Multiply(a, b, dst.CvMat);
        }

        public static void Divide(IInputArray src1, IInputArray src2, Mat dst)
        {
            using var a = src1.GetInputArray();
            using var b = src2.GetInputArray();
            Cv.Cv2.Divide(a, b, dst.CvMat);
        }

        public static void Sobel(IInputArray src, Mat dst, DepthType ddepth, int xorder, int yorder,
            int kSize = 3, double scale = 1, double delta = 0, BorderType borderType = BorderType.Reflect101)
        {
            using var input = src.GetInputArray();
            Cv.Cv2.Sobel(input, dst.CvMat, (int)ddepth, xorder, yorder, kSize, scale, delta, (Cv.BorderTypes)borderType);
        }

        public static void Pow(IInputArray src, double power, Mat dst)
        {
            using var input = src.GetInputArray();
            Cv.Cv2.Pow(input, power, dst.CvMat);
        }

        public static void Sqrt(IInputArray src, Mat dst)
        {
            using var input = src.GetInputArray();
            Cv.Cv2.Sqrt(input, dst.CvMat);
        }

        public static double Threshold(IInputArray src, Mat dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            using var input = src.GetInputArray();
            return Cv.Cv2.Threshold(input, dst.CvMat, threshold, maxValue, (Cv.ThresholdTypes)thresholdType);
        }

        /// <summary>k-means of the rows of data (CV_32F); returns the compactness.</summary>
        public static double Kmeans(IInputArray data, int k, Mat bestLabels, MCvTermCriteria termcrit, int attempts,
            KMeansInitType flags, Mat? centers = null)
        {
            using var input = data.GetInputArray();
            var criteria = new Cv.TermCriteria(Cv.CriteriaTypes.MaxIter | Cv.CriteriaTypes.Eps, termcrit.MaxIter, termcrit.Epsilon);
            Cv.OutputArray? centersOutput = centers is null ? null : Cv.OutputArray.Create(centers.CvMat);
            using (centersOutput)
            {
                return Cv.Cv2.Kmeans(input, k, bestLabels.CvMat, criteria, attempts, (Cv.KMeansFlags)flags, centersOutput);
            }
        }

        public static void FindContours(IInputArray image, VectorOfVectorOfPoint contours, Mat hierarchy,
            RetrType mode, ChainApproxMethod method)
        {
            using var input = image.GetInputArray();
            Cv.Cv2.FindContours(input, out Cv.Mat[] found, hierarchy.CvMat, (Cv.RetrievalModes)mode, (Cv.ContourApproximationModes)method);
            contours.Contours = System.Array.ConvertAll(found, contour =>
            {
                using (contour)
                {
                    contour.GetArray(out Cv.Point[] points);
                    return points;
                }
            });
        }

        public static Rectangle BoundingRectangle(VectorOfPoint points)
        {
            Cv.Rect rect = Cv.Cv2.BoundingRect(points.Points);
            return new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}

namespace Emgu.CV.XImgproc
{
    public static class XImgprocInvoke
    {
        /// <summary>Edge-preserving smoothing of src guided by guide (fast global smoother).</summary>
        public static void FastGlobalSmootherFilter(IInputArray guide, IInputArray src, Mat dst, double lambda, double sigmaColor,
            double lambdaAttenuation = 0.25, int numIter = 3)
        {
            using var guideInput = guide.GetInputArray();
            using var srcInput = src.GetInputArray();
            Cv.XImgProc.CvXImgProc.FastGlobalSmootherFilter(guideInput, srcInput, dst.CvMat, lambda, sigmaColor, lambdaAttenuation, numIter);
        }
    }
}
