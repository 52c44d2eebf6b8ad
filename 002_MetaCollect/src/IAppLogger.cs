/*
 * Receives the library's errors and warnings; an error comes as text, an ErrorReasons value, or an
 * image with its reason, with or without the exception.
 */
namespace MetaCollect
{
    public interface IAppLogger
    {
        void Error(string message);
        void Error(Exception ex, string message);
        void Error(ErrorReasons errorReason);
        void Error(Exception ex, ErrorReasons errorReason);
        void Error(ImageMeta image, ErrorReasons errorReason);
        void Error(Exception ex, ImageMeta image, ErrorReasons errorReason);
        void Warning(string message);
    }
}
