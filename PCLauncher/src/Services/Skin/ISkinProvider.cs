/*
 * Declares the asynchronous skin lookup, which yields a SkinPack or null for a local id or remote
 * address.
 */
using System.Threading;
using System.Threading.Tasks;
using PCLauncher.Models.Skin;

namespace PCLauncher.Services.Skin
{
    /// <summary>皮肤来源：本地 id 或远程清单地址，失败返回 null。</summary>
    public interface ISkinProvider
    {
        Task<SkinPack?> TryLoadAsync(string? idOrUrl, CancellationToken ct = default);
    }
}
