/*
 * Lists three button styles; Primary, being first, is the zero default.
 */
namespace Cylavel
{
    internal enum ButtonStyle
    {
        Primary,
        Secondary,
        Destructive,
    }
}
