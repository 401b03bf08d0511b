namespace Cylavel
{
    // The software updater's progress.
    internal enum UpdateStage
    {
        None,
        Downloading,
        Installing,
    }
}
