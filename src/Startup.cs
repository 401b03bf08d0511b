/*
 * Lists five startup modes; Normal, being first, is the zero default.
 */
namespace Cylavel
{
    internal enum Startup
    {
        Normal,
        SignIn,
        Link,
        Update,
        AfterUpdate,
    }
}
