// Stand-in for Emgu.CV (not served by NuGet here): Mat, Image<TColor, TDepth> and the input-array
// interface, only the members MetaCollect calls, each handing the work to OpenCvSharp.
using System;
using System.IO;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>Something OpenCV can read as an input array (a Mat or a scalar).</summary>
    public interface IInputArray
    {
        /// <summary>A new OpenCvSharp input array over this object; the caller disposes it.</summary>
        Cv.InputArray GetInputArray();
    }

    /// <summary>An n-dimensional dense array, held as an OpenCvSharp Mat.</summary>
    public class Mat : IInputArray, IDisposable
    {
        internal Cv.Mat CvMat { get; }

        internal Mat(Cv.Mat cvMat)
        {
            CvMat = cvMat;
        }

        public Mat()
            : this(new Cv.Mat())
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
            : this(new Cv.Mat(rows, cols, Cv.MatType.MakeType((int)type, channels)))
        {
        }

        /// <summary>Reads an image file; an unreadable file gives an empty Mat, as in OpenCV.</summary>
        public Mat(string fileName, ImreadModes loadType = ImreadModes.Color)
            : this(Cv.Cv2.ImRead(fileName, (Cv.ImreadModes)loadType))
        {
        }

        public bool IsEmpty => CvMat.Empty();

        public System.Drawing.Size Size => new(CvMat.Cols, CvMat.Rows);

        public int Width => CvMat.Cols;

        public int Height => CvMat.Rows;

        public DepthType Depth => (DepthType)CvMat.Depth();

        public int NumberOfChannels => CvMat.Channels();

        public Cv.InputArray GetInputArray() => Cv.InputArray.Create(CvMat);

        /// <summary>Splits a multi-channel Mat into one single-channel Mat per channel.</summary>
        public Mat[] Split() => Array.ConvertAll(CvMat.Split(), channel => new Mat(channel));

        /// <summary>Converts to another depth (same number of channels): dst = this * alpha + beta.</summary>
        public void ConvertTo(Mat dst, DepthType rtype, double alpha = 1, double beta = 0)
        {
            CvMat.ConvertTo(dst.CvMat, Cv.MatType.MakeType((int)rtype, NumberOfChannels), alpha, beta);
        }

        /// <summary>A new header over the same data with another channel count and/or row count.</summary>
        public Mat Reshape(int cn, int rows = 0) => new(CvMat.Reshape(cn, rows));

        /// <summary>Copies the raw array into the Mat's data; the sizes in bytes must match.</summary>
        public unsafe void SetTo<T>(T[] data) where T : unmanaged
        {
            long bytes = CvMat.Total() * CvMat.ElemSize();
            if (!CvMat.IsContinuous() || (long)data.Length * sizeof(T) != bytes)
            {
                throw new ArgumentException($"The array holds {(long)data.Length * sizeof(T)} bytes, the Mat {bytes}.", nameof(data));
            }

            data.AsSpan().CopyTo(new Span<T>((void*)CvMat.Data, data.Length));
        }

        /// <summary>The value of the first channel at (row, col), as a double.</summary>
        public double GetValue(int row, int col) => CvMat.Depth() switch
        {
            Cv.MatType.CV_8U => CvMat.Get<byte>(row, col),
            Cv.MatType.CV_8S => CvMat.Get<sbyte>(row, col),
            Cv.MatType.CV_16U => CvMat.Get<ushort>(row, col),
            Cv.MatType.CV_16S => CvMat.Get<short>(row, col),
            Cv.MatType.CV_32S => CvMat.Get<int>(row, col),
            Cv.MatType.CV_32F => CvMat.Get<float>(row, col),
            Cv.MatType.CV_64F => CvMat.Get<double>(row, col),
            _ => throw new NotSupportedException($"Depth {CvMat.Depth()} is not supported."),
        };

        /// <summary>A copy as an Image: the channel count must match TColor; the depth is converted without scaling.</summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>()
            where TColor : struct, IColor
            where TDepth : new()
        {
            return Image<TColor, TDepth>.ConvertedFrom(CvMat);
        }

        /// <summary>Writes the Mat as an image file (BGR order); the extension picks the format.</summary>
        public void Save(string fileName)
        {
            if (!Cv.Cv2.ImWrite(fileName, CvMat))
            {
                throw new IOException($"Could not write the image '{fileName}'.");
            }
        }

        public void Dispose()
        {
            CvMat.Dispose();
        }
    }

    /// <summary>An image with colour type TColor and depth TDepth, held in its own continuous data.</summary>
    public class Image<TColor, TDepth> : IInputArray, IDisposable
        where TColor : struct, IColor
        where TDepth : new()
    {
        private readonly Cv.Mat _data;
        private Mat? _mat;

        private Image(Cv.Mat data)
        {
            _data = data;
        }

        public int NumberOfChannels => _data.Channels();

        public int Width => _data.Cols;

        public int Height => _data.Rows;

        public Cv.InputArray GetInputArray() => Cv.InputArray.Create(_data);

        /// <summary>The row step and the pointer to the first pixel.</summary>
        public MIplImage MIplImage => new(_data.Data, (int)_data.Step());

        /// <summary>A Mat header over this image's data (owned by the image).</summary>
        public Mat Mat => _mat ??= new Mat(new Cv.Mat(_data, new Cv.Rect(0, 0, _data.Cols, _data.Rows)));

        /// <summary>A copy with another depth; the stand-in converts depth only, not colour.</summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : new()
        {
            if (typeof(TOtherColor) != typeof(TColor))
            {
                throw new NotSupportedException("The Emgu.CV stand-in converts the depth only, not the colour type.");
            }

            return Image<TOtherColor, TOtherDepth>.ConvertedFrom(_data);
        }

        internal static Image<TColor, TDepth> ConvertedFrom(Cv.Mat source)
        {
            int channels = new TColor().Dimension;
            if (source.Channels() != channels)
            {
                throw new NotSupportedException($"The Emgu.CV stand-in needs {channels} channels for {typeof(TColor).Name}, got {source.Channels()}.");
            }

            var data = new Cv.Mat();
            source.ConvertTo(data, Cv.MatType.MakeType((int)DepthOf(typeof(TDepth)), channels));
            return new Image<TColor, TDepth>(data);
        }

        private static DepthType DepthOf(Type depth)
        {
            if (depth == typeof(byte)) return DepthType.Cv8U;
            if (depth == typeof(float)) return DepthType.Cv32F;
            throw new NotSupportedException($"The Emgu.CV stand-in has no image depth {depth.Name}.");
        }

        public void Dispose()
        {
            _mat?.Dispose();
            _data.Dispose();
        }
    }
}
