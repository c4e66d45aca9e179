/*
 * Log severities numbered from Debug 0 up to Fatal 4, stored as integers.
 */
namespace Melrinix.Logger.Utilities
{
    public class Enums
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error,
            Fatal,
        }
    }
}
