/*
 * Base view controller holding a view and its view model, set by Initialize, and a host that
 * supplies the view service and the context for Model and UserSettings. Attach and Detach are
 * idempotent through an attached flag and, when the view implements IFlowView, hand the view model
 * to it or take it back. Input blocking is a nesting counter; the first block and the final
 * unblock pass on to the view model and the view when they implement ISupportBlockInput. Dispose
 * detaches if needed, then passes view and view model to CleanUp.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using Scene.Model.UI;
using Scene.Mvvm.View;
using Scene.Runtime;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Mvvm.Flow
{
    /// <summary>
    /// ViewController の基底クラスです。
    /// 
    /// Sample
    /// 
    /// class MyViewController : ViewController&lt;MyViewModel,MyViewHost&gt;
    /// {
    ///     // 初期化
    ///     public MyViewController(MyViewHost host) : base(host) { ... }
    /// }
    /// 
    /// class MyViewModel : IViewModel, IScene, IBroadcastHandler
    /// {
    ///     // 初期化
    ///     public MyViewModel(IRxSceneController model) : base (model) { ... }
    ///     
    ///     // サブビューモデル
    ///     private MyViewModel2 _vm2 = null;
    /// 
    ///     // IViewModel の実装
    ///     public override void Attach() 
    ///     {
    ///         _vm2.Attach();
    ///     }
    /// 
    ///     public override void Detach()
    ///     {
    ///         _vm2.Detach();
    ///     }
    /// }
    /// 
    /// class MyViewModel2 : IViewModel, IScene, IBroadcastHandler
    /// {
    ///     // 初期化
    ///     public MyViewModel2(IRxSceneController model) : base (model) { ... }
    ///     
    ///     // サブ ViewModel
    ///     private IViewModel _vm3 = null;
    ///     
    ///     // IViewModel の実装
    ///     public override void Attach() 
    ///     {
    ///         _vm3.Attach();
    ///     }
    ///     public override void Detach()
    ///     {
    ///         _vm3.Detach();
    ///     }
    /// }
    /// </summary>
    public class ViewController<TViewModel, THost> : IViewController, IViewHost, ISupportBlockInput where TViewModel : IViewModel where THost : IViewControllerHost
    {
        #region constructors&destructor
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="host">
        /// アプリケーションホスト
        /// </param>
        public ViewController(THost host)
        {
            // The host is fixed for the controller's lifetime; Model, UserSettings and ViewService
            // all go through it.
            Host = host;
        }

        /// <summary>
        /// View と ViewModel を設定します。
        /// </summary>
        /// <param name="view">View</param>
        /// <param name="viewModel">ViewModel</param>
        public virtual void Initialize(UIElement view, TViewModel viewModel)
        {
            // Only stores the pair; if the controller is already attached, the new view is not
            // given its model until Detach and Attach run again.
            _view = view;
            _viewModel = viewModel;
        }
        #endregion
        #region IViewController members
        public virtual string Name
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// このビューに関連付けられているビューモデルをビューにアタッチします。
        /// 既にアタッチされている場合は何も行いません。
        /// </summary>
        public virtual void Attach()
        {
            // The flag is set even when the view is null or not an IFlowView, so a later Attach
            // does nothing until Detach.
            if (IsAttached) return;
            IsAttached = true;

            (_view as IFlowView)?.Attach(_viewModel);
        }
        /// <summary>
        /// このビューに関連付けられているビューモデルをビューからデタッチします。
        /// 既にデタッチされている場合は何も行いません。
        /// </summary>
        public virtual void Detach()
        {

            // The flag is cleared before the view detaches, so it stays cleared even if the view's
            // Detach throws.
            if (IsAttached==false) return;

            IsAttached = false;

            (_view as IFlowView)?.Detach();
        }
        /// <summary>
        /// このビューに関連付けられているビューを取得します。
        /// </summary>
        public virtual UIElement View
        {
            get { return _view; }
        }

        /// <summary>
        /// ビューモデルを取得します。
        /// </summary>
        public virtual TViewModel ViewModel
        {
            get { return _viewModel; }
        }

        /// <summary>
        /// ビューモデルを取得します。
        /// </summary>
        object IViewController.ViewModel
        {
            // Non-generic form of ViewModel for IViewController callers; overrides of ViewModel
            // apply here too.
            get { return ViewModel; }
        }
        /// <summary>
        /// このビューコントローラで有効な ViewService を取得します。
        /// </summary>
        public virtual IViewService ViewService
        {
            get
            {
                // Taken from the host on each access.
                return Host.ViewService;
            }
        }
        #endregion

        #region HostedComponents
        protected readonly THost Host;
        /// <summary>
        /// Resolved through the host's context on first use; concurrent first reads may resolve
        /// twice, and the last write is kept.
        /// </summary>
        protected IUIModelAccessor Model
        {
            get
            {
                if (_model == null)
                {
                    Interlocked.Exchange(ref _model, Host.Context.Resolve<IUIModelAccessor>());
                }
                return _model;
            }
        }
        protected IUserSettings UserSettings
        {
            get
            {
                if (_userSettings == null)
                {
                    Interlocked.Exchange(ref _userSettings, Host.Context.Resolve<IUserSettings>());
                }
                return _userSettings;
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// このビューの占有しているリソースを開放します。
        /// </summary>
        public void Dispose()
        {
            // IsDisposed is set in finally, so it becomes true even if Dispose(true) throws.
            try
            {
                Dispose(true);
            }
            finally
            {
                IsDisposed = true;
            }
        }

        /// <summary>
        /// このビューの占有しているリソースを開放します。
        /// </summary>
        /// <param name="disposing">
        /// マネージ/アンマネージ両方を開放する場合は true。
        /// アンマネージだけを開放する場合は false
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // A failed Detach is logged at Info and does not stop the view and view model from
            // being cleaned up.
            if (IsAttached)
            {
                try
                {
                    Detach();
                }
                catch (Exception ex)
                {
                    LogUtil.Info(Log, ex, "{0}:Detach failed.", Name);
                }
            }
            // The fields take the values CleanUp returns.
            _view = _view.CleanUp();
            _viewModel = _viewModel.CleanUp();
        }
        #endregion

        #region ISupportDisposed Members
        protected bool IsAttached
        {
            get
            {
                // Kept as an int so it can be set with Interlocked.Exchange, 1 meaning attached.
                return _attached > 0;
            }

            set
            {
                Interlocked.Exchange(ref _attached, value ? 1 : 0);
            }
        }

        public bool IsDisposed
        {
            get { return _disposed > 0; }
            protected set 
            {
                Interlocked.Exchange(ref _disposed, value ? 1 : 0);
            }
        }
        #endregion

        #region BlockInput

        /// <summary>
        /// このビューに対する操作を無効にします。
        /// ネストして呼び出しが可能です。呼び出した回数だけ UnblockInput(false) も
        /// 呼び出す必要があります。
        /// </summary>
        public void BlockInput()
        {
            // Only the step from 0 to 1 calls OnInputBlocked, e.g. three nested BlockInput calls
            // forward one block to the view model and the view.
            if (Interlocked.Increment(ref _inputBlocked) == 1)
            {
                OnInputBlocked();
            }
        }

        /// <summary>
        /// このビューに対する操作が無効になった時に呼び出されます。
        /// 
        /// 規定の場合、
        /// ViewModel と View が ISupportBlockInput を実装している場合には、
        /// 合わせて BlockInput を行います。
        /// </summary>
        protected virtual void OnInputBlocked()
        {
            // Each part gets one block per outer block, matched by one UnblockInput(false) in
            // OnInputUnblocked, so the parts' counts stay balanced.
            if (_viewModel is ISupportBlockInput)
            {
                ((ISupportBlockInput)_viewModel).BlockInput();
            }
            if (_view is ISupportBlockInput)
            {
                ((ISupportBlockInput)_view).BlockInput();
            }
        }

        /// <summary>
        /// このビューに対する操作を有効にします。
        /// </summary>
        /// <param name="force">
        /// 強制的にロックを解除する場合は true
        /// </param>
        /// <returns>
        /// ブロックが解除された場合は true
        /// </returns>
        public bool UnblockInput(bool force)
        {
            if (!force)
            {
                // Counts the same way as in FlowBase: from 2 to 1 returns false, from 1 to 0 runs
                // OnInputUnblocked and returns true; going below zero logs a warning, resets to 0
                // and returns true without the hook.
                int count = Interlocked.Decrement(ref _inputBlocked);
                if (count > 0) return false;
                if (count < 0)
                {
                    LoggerFactory.GetLogger(GetType()).Warn("Block/UnblockInput mismatch.");
                    Interlocked.Exchange(ref _inputBlocked, 0);
                    return true;
                }
            }
            else
            {
                // A forced unblock clears any nesting at once; the hook runs only if the count was
                // above 0.
                if (Interlocked.Exchange(ref _inputBlocked, 0) <= 0)
                {
                    return true;
                }
            }
            OnInputUnblocked();
            return true;
        }

        /// <summary>
        /// このビューに対する操作が有効になった時に呼び出されます。
        /// </summary>
        protected virtual void OnInputUnblocked()
        {
            // A non-forced unblock of each part undoes exactly the one block given in
            // OnInputBlocked.
            if (_viewModel is ISupportBlockInput)
            {
                ((ISupportBlockInput)_viewModel).UnblockInput(false);
            }
            if (_view is ISupportBlockInput)
            {
                ((ISupportBlockInput)_view).UnblockInput(false);
            }
        }

        /// <summary>
        /// 入力がロックされているかを取得します。
        /// </summary>
        public bool IsInputBlocked
        {
            // True while at least one BlockInput is unmatched.
            get { return _inputBlocked > 0; }
        }

        #endregion
        #region object members
        public override string ToString()
        {
            return Name;
        }
        #endregion
        #region logging
        protected ILogger Log
        {
            get
            {
                if (_log == null)
                {
                    // CompareExchange keeps the first logger stored if two threads race.
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(GetType()), null);
                }
                return _log;
            }
        }
        #endregion

        #region private members
        private int _disposed = 0;
        private int _attached = 0;
        private int _inputBlocked = 0;
        /// <summary>
        /// Set by Initialize and null until then.
        /// </summary>
        private UIElement _view = null;
        private TViewModel _viewModel;
        private IUIModelAccessor _model = null;
        private IUserSettings _userSettings = null;
        private ILogger _log = null;
        #endregion

    }
}
