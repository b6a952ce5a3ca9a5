/*
 * Passes a format string and its arguments straight to string.Format.
 */
namespace System
{
    public static class StringUtility
    {
        public static string FormatString(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
