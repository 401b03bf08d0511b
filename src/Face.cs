namespace Cylavel
{
    // Which text face a control takes.
    internal enum Face
    {
        CardTitle,
        Status,
        Body,
        Button,
        Small,
        Code,
        Mono,
    }
}
