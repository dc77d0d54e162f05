/*
 * Provides a runtime derived from CoreRuntime whose UI hooks are no-ops or recorders, so the
 * program's own boot path can run in a test process. Boot runs TestRoot.Ensure, then Prepare and
 * Start; the host comes from CreateCoreServiceHost, built with TestConstants carrying this
 * instance's install id and server URL. Shown errors and boot failures are collected in Errors,
 * activations and logins are counted, and UI dispatches run as thread-pool tasks through UIHost.
 * The collection definition keeps all tests in the Runtime collection from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Scene.Model.Core;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.UI;
using Scene.Model.UI.Impl;
using Scene.Runtime;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Util;
using Xunit;

namespace Scene.Tests.Runtime
{
    /// <summary>
    /// Stands in for the WPF SceneRuntime, which cannot load here: it overrides only CoreRuntime's
    /// abstract UI members. Everything below (CoreServiceHost, CoreService, mappers, SiteManager,
    /// ServerService) is the program's own. The UI thread is the thread pool.
    /// </summary>
    [CollectionDefinition("Runtime", DisableParallelization = true)]
    public class RuntimeCollection
    {
    }

    public class TestRuntime : CoreRuntime
    {
        private readonly string _installId;
        private readonly string _serverUrl;

        /// <summary>
        /// Filled by ShowError and OnBootFailed, which can run off the test thread, so each write
        /// locks the list itself.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Activations and LoggedIn are raised with Interlocked below, because the calls can arrive
        /// on other threads, such as the IPC server's.
        /// </summary>
        public int Activations;
        public int LoggedIn;
        /// <summary>
        /// Set when CreateUIModelAccessor runs, and null before that.
        /// </summary>
        public IUIModelAccessor UIModel;

        public TestRuntime(string installId, string serverUrl = "http://127.0.0.1:9/rest/1")
        {
            _installId = installId;
            _serverUrl = serverUrl;
        }

        /// <summary>
        /// Prepares and starts on the data folder, as SceneRuntime.Prepare and App do.
        /// </summary>
        public bool Boot(string dataDir)
        {
            TestRoot.Ensure();
            // Start runs only if Prepare returned true; a false from either makes Boot return
            // false, and RuntimeTestBase then fails with Errors as the message.
            return Prepare(dataDir, typeof(TestRuntime).Assembly, TestRoot.Root) && Start();
        }

        public IModelMapperRuntime Mappers
        {
            // Exposes the protected mapper runtime so tests can open mappers and read the
            // database.
            get { return ModelMapperRuntime; }
        }

        public override string ApplicationName { get { return "Scene"; } }

        public override string ProductFamilyName { get { return "Scene"; } }

        protected override CoreServiceHost CreateCoreServiceHost(Assembly appAssembly)
        {
            // This instance's install id and server URL reach the host only through these
            // constants.
            return new Host(this, new TestConstants(appAssembly, _installId, _serverUrl));
        }

        protected override UILanguage UILanguage { get { return UILanguage.English; } }

        protected override void SetUILanguageCore(UILanguage lang) { }

        public override void ActivateApplication()
        {
            Interlocked.Increment(ref Activations);
        }

        protected override void ShowError(string caption, string message, bool async)
        {
            lock (Errors) Errors.Add(message);
        }

        protected override void BeginBootUpgrade() { }

        protected override void UpdateBootUpgradeStatus(string statusMessage) { }

        protected override void OnBootFailed(string message)
        {
            lock (Errors) Errors.Add(message);
        }

        protected override IUIModelAccessor CreateUIModelAccessor(CoreService service)
        {
            // Keeps the accessor in UIModel as well as returning it, so tests can reach it.
            return UIModel = new UIModelAccessor(new UIHost(), this);
        }

        protected override void OnLoggedIn()
        {
            Interlocked.Increment(ref LoggedIn);
        }

        protected override void ExitApplicationCore() { }

        protected override void LaunchApplicationCore() { }

        /// <summary>
        /// The sandbox may have no interface but loopback; the stand-in server is on it.
        /// </summary>
        protected override bool QueryNetworkAvailabilityCore()
        {
            return true;
        }

        /// <summary>
        /// Overrides the install id, server URL, product variant and licensee type; the IPC test
        /// expects "Scene Test" back as ProductVariant in its INFO answer.
        /// </summary>
        private class TestConstants : RuntimeConstants
        {
            private readonly string _installId;
            private readonly string _serverUrl;

            public TestConstants(Assembly appAssembly, string installId, string serverUrl) : base(appAssembly)
            {
                _installId = installId;
                _serverUrl = serverUrl;
            }

            protected override string GetInstallId() { return _installId; }

            public override string ModelServerUrl { get { return _serverUrl; } }

            public override string ProductVariant { get { return "Scene Test"; } }

            public override string ServerLicenseeType { get { return null; } }
        }

        /// <summary>
        /// The program's host, less the IPC servers (named events are Windows only).
        /// </summary>
        private class Host : CoreServiceHost
        {
            public Host(CoreRuntime runtime, RuntimeConstants constants) : base(runtime, constants) { }

            /// <summary>
            /// Reports success without starting anything, and OnInitialized does nothing.
            /// </summary>
            public override bool BeginStartApplication() { return true; }

            public override void OnInitialized() { }
        }

        /// <summary>
        /// Acts as host for both the UI model accessor and the dispatcher, which is built with this
        /// same host.
        /// </summary>
        private class UIHost : UIModelAccessor.IHost, UIDispatcher.IHost
        {
            private readonly UIDispatcher _dispatcher;

            public UIHost()
            {
                _dispatcher = new UIDispatcher(this);
            }

            public IUIDispatcher Dispatcher { get { return _dispatcher; } }

            /// <summary>
            /// Always false, since no thread in the tests is a UI thread.
            /// </summary>
            public bool IsInUIThread { get { return false; } }

            public ICancelable DispatchInUIThread(Action action, int delayInMillis)
            {
                var cts = new CancellationTokenSource();
                // Negative delays are clamped to 0 (e.g. -5 becomes 0). The action runs only if
                // the delay completed without cancellation; cancelling before then skips it, and
                // cancelling after it started does not stop it.
                Task.Delay(Math.Max(delayInMillis, 0), cts.Token).ContinueWith(t => action(), TaskContinuationOptions.OnlyOnRanToCompletion);
                // The returned cancelable reports true on each call, whether or not the action had
                // already run.
                return RxTypeUtil.AsCancelable(() => { cts.Cancel(); return true; });
            }
        }
    }
}
