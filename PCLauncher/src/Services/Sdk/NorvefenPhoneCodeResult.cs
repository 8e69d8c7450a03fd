/*
 * Plain data returned from a phone-code request; Success decides whether ErrorMessage or SessionId
 * is the value to read.
 */
namespace PCLauncher.Services.Sdk
{
    /// <summary>发送手机验证码的结果；SessionId 交给验证码登录。</summary>
    public class NorvefenPhoneCodeResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string Phone { get; set; } = "";
        public string? SessionId { get; set; }
    }
}
