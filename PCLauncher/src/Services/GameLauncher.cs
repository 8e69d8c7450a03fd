/*
 * Launches the game. It first writes the login file next to the exe, or deletes it when there is
 * no user. It then writes the runtime config for the install root. Finally it builds Unity
 * command-line switches and starts the exe, with the exe's own folder as the working directory.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using PCLauncher.Models;
using PCLauncher.Services.Sdk;

namespace PCLauncher.Services
{
    /// <summary>
    /// 启动游戏：写 launcher_login.json（登录态）与 game_runtime_config.json，
    /// 再带上 LaunchArgs 与 Unity 的分辨率/全屏/图形 API 参数启动主程序。
    /// </summary>
    public sealed class GameLauncher
    {
        public Process StartGame(string installRoot, string exeRelPath, string launchArgs,
            int width, int height, bool fullscreen, string graphicsApi,
            SdkUserInfo user, string sdkType, string agentId, string adId, string appId)
        {
            string exe = Path.Combine(installRoot, exeRelPath);
            // 无登录用户时删掉上一局的登录态
            if (user != null) LoginInfoSerializer.Write(exe, user, sdkType, agentId, adId);
            else LoginInfoSerializer.Cleanup(exe);

            // The throwaway config only tells ConfigService which install root to write into; a
            // null graphicsApi is recorded as "auto".
            new ConfigService(null).WriteGameRuntimeConfig(new LauncherConfig { InstallRoot = installRoot }, new
            {
                ScreenWidth = width,
                ScreenHeight = height,
                Fullscreen = fullscreen,
                GraphicsApi = graphicsApi ?? "auto",
                Sdk = sdkType,
                AgentId = agentId,
                AdId = adId,
                AppId = appId,
            });

            // Custom LaunchArgs come first and the screen switches follow; a leading space left by
            // empty LaunchArgs is trimmed when the arguments are passed on.
            var args = new StringBuilder(launchArgs?.Trim() ?? "");
            // Resolution switches are added only when both sides are positive, so 0x0 leaves the
            // size to the game.
            if (width > 0 && height > 0)
                args.Append($" -screen-width {width} -screen-height {height}");
            args.Append(fullscreen ? " -screen-fullscreen 1" : " -screen-fullscreen 0");
            // Any other value, including "auto" or null, adds no force switch.
            switch ((graphicsApi ?? "").ToLowerInvariant())
            {
                case "d3d11": args.Append(" -force-d3d11"); break;
                case "d3d12": args.Append(" -force-d3d12"); break;
                case "vulkan": args.Append(" -force-vulkan"); break;
            }

            // The exe runs directly without the shell, and relative paths inside the game resolve
            // against the exe's folder.
            var psi = new ProcessStartInfo(exe, args.ToString().Trim())
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
            };
            Logger.Info($"启动游戏: {exe} {psi.Arguments}");
            return Process.Start(psi);
        }
    }
}
