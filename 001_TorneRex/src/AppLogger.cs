/*
 * Adapts application error reports to an NLog logger. Every ErrorReasons overload turns the reason
 * into display text through ErrorToTextConverter and forwards it to the matching string or
 * exception overload. The image overloads also put the image name and path in front of that text.
 * Warnings go straight to NLog.
 */
using MetaCollect;
using System;
using System.Text;

namespace TorneRex
{
    public class AppLogger : IAppLogger
    {
        private readonly ErrorToTextConverter _errorToTextConverter;
        private readonly NLog.Logger _logger;

        public AppLogger()
        {
            // GetCurrentClassLogger names the logger after this class, so every entry comes from
            // one logger whoever the caller is.
            _logger = NLog.LogManager.GetCurrentClassLogger();
            _errorToTextConverter = new ErrorToTextConverter();
        }

        public void Error(string message)
        {
            _logger.Error(message);
        }
        public void Error(Exception ex, string message)
        {
            _logger.Error(ex, message);
        }
        public void Error(ErrorReasons errorReason)
        {
            Error(GetErrorMessage(errorReason));
        }
        public void Error(Exception ex, ErrorReasons errorReason)
        {
            Error(ex, GetErrorMessage(errorReason));
        }
        public void Error(ImageMeta image, ErrorReasons errorReason)
        {
            Error(GetErrorMessage(image, errorReason));
        }
        public void Error(Exception ex, ImageMeta image, ErrorReasons errorReason)
        {
            Error(ex, GetErrorMessage(image, errorReason));
        }

        public void Warning(string message)
        {
            _logger.Warn(message);
        }

        private string GetErrorMessage(ImageMeta image, ErrorReasons errorReason)
        {
            // For an image named a.jpg at C:\p\a.jpg this yields "a.jpg - C:\p\a.jpg: " followed
            // by the reason text.
            return $"{image.Name} - {image.FullPath}: {GetErrorMessage(errorReason)}";
        }
        private string GetErrorMessage(ErrorReasons errorReason)
        {
            return (string)_errorToTextConverter.Convert(errorReason, typeof(string), new object(), new System.Globalization.CultureInfo("uk-UA"));
        }
    }
}
