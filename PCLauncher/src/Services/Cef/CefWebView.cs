/*
 * Hosts a Chromium browser control that is found at run time by type name and driven entirely
 * through reflection. Create makes the control, and can clear its background for transparency. It
 * then subscribes to loading, frame-start and, if asked, JavaScript message events. The handlers
 * read event arguments by property name and post results to the control's dispatcher. Navigate
 * sets the Address property; Dispose disposes the control when it is disposable.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace PCLauncher.Services.Cef
{
    /// <summary>
    /// CefSharp.Wpf 的 ChromiumWebBrowser 包装，全程反射（与 CefBootstrap 一致，不编译期引用 CefSharp）。
    /// CefSharp 不在时 Create 返回 null。事件均切回 UI 线程抛出。
    /// </summary>
    public sealed class CefWebView : IDisposable
    {
        private readonly object _browser;

        public UIElement Control => (UIElement)_browser;

        /// <summary>主文档加载完成。</summary>
        public event Action? DocumentLoaded;
        /// <summary>主框架开始导航到新地址。</summary>
        public event Action<string>? AddressChanged;
        /// <summary>页面 JS 桥消息（仅 jsBridge 时）。</summary>
        public event Action<JsBridgeMessage>? MessageReceived;

        private CefWebView(object browser) { _browser = browser; }

        /// <param name="jsBridge">接收页面 CefSharp.PostMessage 消息。</param>
        /// <param name="transparent">透明背景（叠在启动器背景上）。</param>
        public static CefWebView? Create(bool jsBridge, bool transparent)
        {
            // Only assemblies already loaded into the domain are searched, so the type is found
            // only after its assembly has been loaded.
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("CefSharp.Wpf.ChromiumWebBrowser", false))
                .FirstOrDefault(t => t != null);
            if (type == null)
            {
                Logger.Warn("找不到 CefSharp.Wpf.ChromiumWebBrowser，网页宿主不可用");
                return null;
            }
            try
            {
                var view = new CefWebView(Activator.CreateInstance(type));
                if (transparent)
                {
                    var bs = type.GetProperty("BrowserSettings")?.GetValue(view._browser);
                    // Zero in every channel, alpha included, makes the background transparent. A
                    // missing BrowserSettings or BackgroundColor property is skipped silently.
                    bs?.GetType().GetProperty("BackgroundColor")?.SetValue(bs, 0u);
                }
                // Handlers are looked up by method name, so nameof keeps a rename from breaking
                // the hookup.
                view.Hook("LoadingStateChanged", nameof(OnLoadingStateChanged));
                view.Hook("FrameLoadStart", nameof(OnFrameLoadStart));
                if (jsBridge) view.Hook("JavascriptMessageReceived", nameof(OnJsMessage));
                return view;
            }
            catch (Exception ex)
            {
                // Reflection wraps constructor exceptions in TargetInvocationException, so the
                // inner message is logged when there is one.
                Logger.Warn("ChromiumWebBrowser 创建失败: " + (ex.InnerException ?? ex).Message);
                return null;
            }
        }

        /// <summary>
        /// A control without an Address property makes this throw.
        /// </summary>
        public void Navigate(string url) => _browser.GetType().GetProperty("Address")!.SetValue(_browser, url);

        private void Hook(string evt, string handler)
        {
            var e = _browser.GetType().GetEvent(evt);
            var m = typeof(CefWebView).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!;
            // An event that does not exist is skipped. The handlers take (object, EventArgs),
            // which binds to more specific event-args delegates through parameter contravariance.
            e?.AddEventHandler(_browser, Delegate.CreateDelegate(e.EventHandlerType, this, m));
        }

        /// <summary>
        /// This returns null for a null object or a missing property, so nested lookups like
        /// Frame.IsMain never throw.
        /// </summary>
        private static object? Prop(object? o, string name) => o?.GetType().GetProperty(name)?.GetValue(o);

        /// <summary>
        /// BeginInvoke queues the call on the UI thread and returns at once, so browser threads do
        /// not wait for subscribers.
        /// </summary>
        private void OnUi(Action a) => Control.Dispatcher.BeginInvoke(a);

        private void OnLoadingStateChanged(object sender, EventArgs e)
        {
            // Only a boxed false matches; a missing IsLoading value raises nothing.
            if (Prop(e, "IsLoading") is false) OnUi(() => DocumentLoaded?.Invoke());
        }

        private void OnFrameLoadStart(object sender, EventArgs e)
        {
            // Subframe loads and a non-string Url are ignored.
            if (Prop(Prop(e, "Frame"), "IsMain") is true && Prop(e, "Url") is string url)
                OnUi(() => AddressChanged?.Invoke(url));
        }

        private void OnJsMessage(object sender, EventArgs e)
        {
            // 页面可发 JSON 字符串或对象
            var m = Prop(e, "Message");
            // A non-string message is serialized back to JSON first. A null message serializes to
            // "null", which parses to null, so no event is raised.
            var msg = JsBridgeMessage.Parse(m as string ?? JsonSerializer.Serialize(m));
            if (msg != null) OnUi(() => MessageReceived?.Invoke(msg));
        }

        /// <summary>
        /// The control is disposed only when it implements IDisposable.
        /// </summary>
        public void Dispose() => (_browser as IDisposable)?.Dispose();
    }
}
