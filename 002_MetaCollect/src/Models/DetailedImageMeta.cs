/*
 * Small data types passed between image steps: a bitmap with its tile rectangles, an image's size
 * and hashes, and a filter outcome.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MetaCollect
{
    public class BatchedImage
    {        
        public SkiaSharp.SKBitmap Image { get; set; }
        /// <summary>
        /// Each tuple is one rectangle in pixel coordinates of Image; the list starts empty.
        /// </summary>
        public List<(int x, int y, int width, int height)> Batches { get; set; } = new();
        public int SelectedBatch { get; set; }
        public bool IsCanUpscaleWithoutBatch { get; set; }
    }

    public class DetailedImageMeta
    {
        public DetailedImageMeta(int width, int height)
        {
            Width = width;
            Height = height;
        }
      
        public int Width { get; set; }
        public int Height { get; set; }
        public string? OriginalImageHash { get; set; }    
        public string? ProcessedImageHash { get; set; } 
    }

    public class FilterResult
    {
        /// <summary>
        /// Success means only that no error reason is set, so a plain new FilterResult() counts as
        /// successful.
        /// </summary>
        public bool IsSuccess
        {
            get { return !ErrorReason.HasValue; }
        }

        public ErrorReasons? ErrorReason { get; set; }
    }
}
