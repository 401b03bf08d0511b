/*
 * Lists six ink values; Text, being first, is the zero default.
 */
namespace Cylavel
{
    internal enum Ink
    {
        Text,
        Muted,
        Success,
        Warning,
        Error,
        Primary,
    }
}
