/*
 * Plain data for one login attempt; Success decides whether User or Error is the field to read.
 */
namespace PCLauncher.Services.Sdk
{
    /// <summary>一次登录的结果：成功时带 User，失败时带 Error。</summary>
    public class SdkLoginResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public SdkUserInfo? User { get; set; }
    }
}
