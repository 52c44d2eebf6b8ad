// Stand-in for Emgu.CV (not served by NuGet here): the enums, structures and vectors MetaCollect uses,
// with OpenCvSharp's values and types underneath.
using System;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>A colour type of an Image: how many channels it has.</summary>
    public interface IColor
    {
        int Dimension { get; }
    }

    /// <summary>A scalar used as an input array (arithmetic with a constant).</summary>
    public class ScalarArray : IInputArray
    {
        private readonly double _value;

        public ScalarArray(double scalar)
        {
            _value = scalar;
        }

        public Cv.InputArray GetInputArray() => Cv.InputArray.Create(_value);
    }
}

namespace Emgu.CV.CvEnum
{
    public enum DepthType
    {
        Cv8U = Cv.MatType.CV_8U,
        Cv32F = Cv.MatType.CV_32F,
    }

    public enum ImreadModes
    {
        Color = (int)Cv.ImreadModes.Color,
    }

    public enum ColorConversion
    {
        Bgr2Rgb = (int)Cv.ColorConversionCodes.BGR2RGB,
        Bgr2Gray = (int)Cv.ColorConversionCodes.BGR2GRAY,
        Bgr2Lab = (int)Cv.ColorConversionCodes.BGR2Lab,
        Rgb2Lab = (int)Cv.ColorConversionCodes.RGB2Lab,
        Lab2Bgr = (int)Cv.ColorConversionCodes.Lab2BGR,
        Lab2Rgb = (int)Cv.ColorConversionCodes.Lab2RGB,
    }

    public enum Inter
    {
        Linear = (int)Cv.InterpolationFlags.Linear,
    }

    public enum BorderType
    {
        Reflect101 = (int)Cv.BorderTypes.Reflect101,
    }

    public enum ThresholdType
    {
        Binary = (int)Cv.ThresholdTypes.Binary,
    }

    public enum KMeansInitType
    {
        PPCenters = (int)Cv.KMeansFlags.PpCenters,
    }

    public enum RetrType
    {
        List = (int)Cv.RetrievalModes.List,
    }

    public enum ChainApproxMethod
    {
        ChainApproxSimple = (int)Cv.ContourApproximationModes.ApproxSimple,
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>The CIE Lab colour (3 channels).</summary>
    public struct Lab : IColor
    {
        public readonly int Dimension => 3;
    }

    /// <summary>Up to four doubles, one per channel.</summary>
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }

    /// <summary>Stop after MaxIter iterations or when the change is below Epsilon.</summary>
    public readonly struct MCvTermCriteria
    {
        public int MaxIter { get; }

        public double Epsilon { get; }

        public MCvTermCriteria(int maxIteration, double eps)
        {
            MaxIter = maxIteration;
            Epsilon = eps;
        }
    }

    /// <summary>The layout of an Image's data: the bytes per row and the first pixel.</summary>
    public readonly struct MIplImage
    {
        public IntPtr ImageData { get; }

        public int WidthStep { get; }

        internal MIplImage(IntPtr imageData, int widthStep)
        {
            ImageData = imageData;
            WidthStep = widthStep;
        }
    }
}

namespace Emgu.CV.Util
{
    /// <summary>A list of Mats (they stay owned by the caller).</summary>
    public class VectorOfMat : IDisposable
    {
        internal Mat[] Mats { get; }

        public VectorOfMat(params Mat[] values)
        {
            Mats = values;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A list of integer points (one contour).</summary>
    public class VectorOfPoint : IDisposable
    {
        internal Cv.Point[] Points { get; }

        internal VectorOfPoint(Cv.Point[] points)
        {
            Points = points;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A list of contours, filled by CvInvoke.FindContours.</summary>
    public class VectorOfVectorOfPoint : IDisposable
    {
        internal Cv.Point[][] Contours { get; set; } = [];

        public int Size => Contours.Length;

        public VectorOfPoint this[int index] => new(Contours[index]);

        public void Dispose()
        {
        }
    }
}
