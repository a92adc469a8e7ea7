namespace SoloCamera.Windows;

/// <summary>
/// Feed modes for LocalFeedServer.Mode beside -1, the 2 x 2 grid, and 0 to 3, one camera.
/// </summary>
public static class CameraMode
{
    /// <summary>
    /// The screen-sharing phone of slot 0 alone on the clean feed, with its sound.
    /// </summary>
    public const int Screen = 0;
}
