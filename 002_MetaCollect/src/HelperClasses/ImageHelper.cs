/*
 * Bundles one instance of each image tool class, built once in the constructor so all callers
 * share them, and maps the supported formats to their lowercase extensions. ImageCompositingTools
 * gets the same loader/saver instance exposed here, and the size-limit tool receives this helper
 * itself.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MetaCollect;

public class ImageHelper
{
    private readonly ImageAITools _imageAiTools;
    private readonly EmguTools _emguMatConverters;
    private readonly ImageMaskShadowTools _imageMaskShadowTools;
    private readonly ImageLoadersSavers _imageLoadersSavers;
    private readonly ImageSizeLimitTools _imageSizeLimitTools;
    private readonly ImageCompositingTools _imageCompositingTools;

    public ImageHelper(IAppLogger appLogger)
    {
        _imageAiTools = new ImageAITools();
        _emguMatConverters = new EmguTools();
        _imageMaskShadowTools = new ImageMaskShadowTools();
        _imageLoadersSavers = new ImageLoadersSavers(appLogger);
        // Field initializers such as the format map run before this constructor body, so passing
        // this already gives a working format lookup. The compositing tool assigned on the next
        // line is still null at this point.
        _imageSizeLimitTools = new ImageSizeLimitTools(appLogger, this);
        _imageCompositingTools = new ImageCompositingTools(_imageLoadersSavers);
    }

    public ImageAITools ImageAiTools => _imageAiTools;
    public EmguTools EmguMat => _emguMatConverters;
    public ImageMaskShadowTools ImageMaskShadowTools => _imageMaskShadowTools;
    public ImageLoadersSavers ImageLoadersSavers => _imageLoadersSavers;
    public ImageSizeLimitTools ImageSizeLimit => _imageSizeLimitTools;
    public ImageCompositingTools ImageCompositing => _imageCompositingTools;

    private readonly Dictionary<Formats, string> FormatsStringMapping = new()
    {
        { Formats.Jpg, ".jpg" },
        { Formats.Jpeg, ".jpeg" },
        { Formats.Png, ".png" },
    };

    /// <summary>
    /// Throws KeyNotFoundException for any Formats value missing from the map.
    /// </summary>
    public string GetFormat(Formats format)
    {
        return FormatsStringMapping[format];
    }

    /// <summary>
    /// Yields "*.jpg", "*.jpeg" and "*.png", usable as directory search patterns.
    /// </summary>
    public List<string> GetFormatsPatterns()
    {
        return FormatsStringMapping.Select(v => "*" + v.Value).ToList();
    }

    /// <summary>
    /// Lowercasing first makes "Photo.JPG" pass; a name without an extension gives an empty string
    /// and fails.
    /// </summary>
    public bool IsAllowedFormat(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLower();
        return extension == GetFormat(Formats.Jpg) || extension == GetFormat(Formats.Jpeg) || extension == GetFormat(Formats.Png);
    }
}
