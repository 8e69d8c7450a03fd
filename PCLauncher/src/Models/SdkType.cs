namespace PCLauncher.Models
{
    /// <summary>渠道接入的账号 SDK；None 表示无需登录。</summary>
    public enum SdkType
    {
        None,
        Norvefen,
    }
}
