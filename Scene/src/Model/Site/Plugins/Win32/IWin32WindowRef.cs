using System;
using Zalritia.Common;

namespace Scene.Model.Site.Plugins.Win32 {
    /// <summary>
    /// Win32 HWND message hook utility.
    /// </summary>
    public interface IWin32WindowRef {
        /// <summary>
        /// Adds a Win32 message hook to the application's common message loop.
        /// Note that the callback will be invoked in non-ui context.
        /// </summary>
        /// <param name="hook"></param>
        /// <returns>IntPtr object indicates an IDisposable hook.</returns>
        IRxAsyncOperation<IntPtr> AddMessageHook(System.Windows.Interop.HwndSourceHook hook);
    }
}
