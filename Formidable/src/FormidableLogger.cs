using Common.Logging;

namespace Formidable
{
    /// <summary>
    /// The program's one log; App.config sends it to the file Formidable.log.
    /// </summary>
    static class FormidableLogger
    {
        public static readonly ILog Logger = LogManager.GetLogger("Formidable");
    }
}
