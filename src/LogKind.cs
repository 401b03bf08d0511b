/*
 * Lists seven log kinds; Plain, being first, is the zero default.
 */
namespace Cylavel
{
    internal enum LogKind
    {
        Plain,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Day,
    }
}
