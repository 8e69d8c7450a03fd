/*
 * None is the enum's zero value, so an unset result keeps the popup open.
 */
namespace PCLauncher.Services.Cef
{
    /// <summary>网页弹窗的地址过滤结果：继续浏览或关闭弹窗。</summary>
    public enum WebHostCloseAction
    {
        None,
        Close,
    }
}
