/*
 * Names the main screen's states, from idle through updating to ready, playing, offline or error.
 */
namespace PCLauncher.Models
{
    /// <summary>主界面状态机。</summary>
    public enum LauncherState
    {
        Idle,
        Preparing,
        Checking,
        UpdateAvailable,
        Downloading,
        Installing,
        Ready,
        Playing,
        Offline,
        Error,
    }
}
