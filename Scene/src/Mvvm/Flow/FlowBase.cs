/*
 * Base class for flows: it keeps the host it was built with and a FlowContext chained to the
 * host's context, so entries registered on Context are found first and other lookups fall back to
 * the host. View navigation, popups and the view service pass straight to the host, and Model and
 * UserSettings are resolved lazily through the host's context. Input blocking is a nesting counter
 * whose hooks fire only on the first BlockInput and on the matching final UnblockInput. Subclasses
 * supply Attach, Detach and Dump.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using Scene.Runtime;
using Scene.Mvvm.View;
using Scene.Model.UI;
using Zalritia.Common;
using Zalritia.Common.Configuration;
using Zalritia.Common.Logging;

namespace Scene.Mvvm.Flow
{
    /// <summary>
    /// Flow の基底クラス。
    /// 
    /// Sample
    /// 
    /// class MyFlow : MyFlowBase&lt;MyHostContext&gt;
    /// {
    ///     // 初期化
    ///     public MyFlow(MyHostContext host) : base(host) { ... }
    ///     
    ///     // サブ Flow
    ///     private IScene _subScene1 = null;
    ///     private IScene _subSceme2 = null;
    ///     
    ///     // IFlow の実装
    ///     public override void Attach() 
    ///     {
    ///         _subScene1.Attach();
    ///         _subScene2.Attach();
    ///     }
    ///     public override void Detach()
    ///     {
    ///         _subScene1.Detach();
    ///         _subScene2.Detach();
    ///     }
    /// }
    /// </summary>
    public abstract class FlowBase<T> : IFlow,  ISupportBlockInput, IViewControllerHost, IFlowHost
        where T : IFlowHost
    {
        #region constructors&destructor

        /// <summary>
        /// Per-flow registry whose parent is the host's context; Dispose clears its registered
        /// instances.
        /// </summary>
        private readonly FlowContext _context;

        private IUIModelAccessor _model = null;
        private IUserSettings _userSettings = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="host">
        /// アプリケーションホスト
        /// </param>
        protected FlowBase(T host)
        {
            // Host must be assigned first because the context is built from Host.Context, so a
            // null host fails here.
            Host = host;
            _context = new FlowContext(Host.Context);
        }

        /// <summary>
        /// Finalizer path; it passes false so overrides can tell it apart from an explicit Dispose.
        /// </summary>
        ~FlowBase()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// 廃棄します。
        /// </summary>
        public void Dispose()
        {
            // Cleanup runs before the flag is set, so overrides of Dispose(bool) still see
            // IsDisposed as false; SuppressFinalize then keeps the finalizer from repeating it.
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 廃棄済みが判定します。
        /// </summary>
        public bool IsDisposed
        {
            // Stored as an int so it can be written with Interlocked.Exchange: 1 for true, 0 for
            // false.
            get { return _disposed > 0; }
            protected set 
            {
                Interlocked.Exchange(ref _disposed, value ? 1 : 0);
            }
        }

        /// <summary>
        /// サブクラスで クリーンアップ処理を実装する場合、
        /// このメソッドをオーバーライドして呼び出してください。
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            _context.Clear();
        }

        #endregion

        #region IFlow

        /// <summary>
        /// フローのアタッチを要求します。
        /// </summary>
        public abstract void Attach();

        /// <summary>
        /// フローのデタッチを要求します。
        /// </summary>
        public abstract void Detach();

        /// <summary>
        /// フローの実行状態のダンプを出力します。
        /// </summary>
        /// <param name="w">
        /// ダンプの出力先
        /// </param>
        /// <param name="indent">
        /// インデント
        /// </param>
        public abstract void Dump(TextWriter w, string indent);

        #endregion

        #region ISupportBlockInput Members

        /// <summary>
        /// Hook called only when the block count rises from 0 to 1.
        /// </summary>
        protected virtual void OnInputBlocked()
        {
        }

        /// <summary>
        /// Hook called only when the block count returns to 0 through a balanced or a forced
        /// unblock.
        /// </summary>
        protected virtual void OnInputUnblocked()
        {
        }

        /// <summary>
        /// 入力がロックされているかを取得します。
        /// </summary>
        public bool IsInputBlocked
        {
            get { return _inputBlocked > 0; }
        }
        #endregion

        #region IRxViewService Members

        /// <summary>
        /// ビューをプッシュします。
        /// </summary>
        /// <param name="element">
        /// プッシュするビュー
        /// </param>
        public virtual void PushView(UIElement element, ViewTransition transition, Action completed)
        {

            // Passed to the host unchanged; the flow adds nothing.
            Host.PushView(element, transition, completed);
        }

        /// <summary>
        /// ビューをポップします。
        /// </summary>
        public virtual void PopView(ViewTransition transition, Action<UIElement> completed)
        {

            Host.PopView(transition, completed);
        }

        #endregion

        #region IRxViewService Members

        /// <summary>
        /// このフローで有効な ViewService を取得します。
        /// </summary>
        public virtual IViewService ViewService
        {
            get
            {
                return Host.ViewService;
            }
        }

        #endregion

        #region DumpFlow/DumpScene

        /// <summary>
        /// 指定されたフローの実行状態のダンプを出力します。
        /// </summary>
        /// <param name="w">ダンプの出力先</param>
        /// <param name="name">フロー名</param>
        /// <param name="indent">インデント</param>
        protected virtual void DumpFlow(TextWriter w, string name, string indent)
        {
            // Writes one line made of the indent and the name, e.g. indent "\t" and name "MyFlow"
            // give "\tMyFlow".
            writeIndent(w, indent);
            w.Write(name);
            w.WriteLine();
        }

        /// <summary>
        /// 指定されたシーンの実行状態のダンプを出力します。
        /// </summary>
        /// <param name="w">ダンプの出力先</param>
        /// <param name="scene">有効なシーン</param>
        /// <param name="indent">インデント</param>
        protected virtual void DumpScene(TextWriter w, IScene scene, bool active, string indent)
        {
            // A scene that is itself a flow dumps itself at the same indent; any other scene gets
            // one labelled line, e.g. a view controller named Login, active, at indent "\t" gives
            // "\tView:Login(Active)".
            if (scene == null)
            {
                return;
            }
            IFlow f = scene as IFlow;
            if (f != null)
            {
                f.Dump(w, indent);
                return;
            }
            writeIndent(w, indent);
            if (scene is IViewController)
            {
                w.Write("View:");
            }
            else if (scene is IFlow)
            {
                w.Write("Flow:");
            }
            else
            {
                w.Write("Other:");
            }
            w.Write(scene.Name);
            if (active)
            {
                w.Write("(Active)");
            }
            w.WriteLine();
        }

        private void writeIndent(System.IO.TextWriter w, string indent)
        {
            if (!string.IsNullOrEmpty(indent))
            {
                w.Write(indent);
            }
        }
        #endregion

        #region HostedComponents
        protected readonly T Host;
        /// <summary>
        /// Resolved through the host's context, not this flow's Context, on first use; two threads
        /// racing here may both resolve, and the last Exchange wins.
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

        #region IViewControllerHost Members

        /// <summary>
        /// Popup containers come from the host; the flow adds no handling.
        /// </summary>
        public virtual IPopupViewContainer BeginPopup(PopupType type)
        {
            return Host.BeginPopup(type);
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
            // Only the first of nested calls triggers the hook, e.g. two BlockInput calls leave
            // the count at 2 with a single OnInputBlocked.
            if (Interlocked.Increment(ref _inputBlocked) == 1)
            {
                OnInputBlocked();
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
            // Non-forced path decrements once: from 2 it goes to 1 and returns false; from 1 to 0
            // it runs OnInputUnblocked and returns true. An unblock with no matching block goes to
            // -1, logs a warning, resets to 0 and returns true without the hook.
            if (!force)
            {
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
                // Forced path resets the count to 0 at once; the hook runs only if input was
                // blocked beforehand.
                if (Interlocked.Exchange(ref _inputBlocked, 0) <= 0)
                {
                    return true;
                }
            }
            OnInputUnblocked();
            return true;
        }

        #endregion
        #region logging
        protected virtual ILogger Log
        {
            get
            {
                // Lazy per-type logger; a race may create it twice and keep either.
                ILogger result = _log;
                if (result == null)
                {
                    _log = result = LoggerFactory.GetLogger(GetType());
                }
                return result;
            }
        }
        #endregion
        public override string ToString()
        {
            return Name;
        }
        #region private members
        private int _disposed = 0;
        private int _inputBlocked = 0;
        private ILogger _log = null;
        #endregion

        /// <summary>
        /// Defaults to the runtime class name, which ToString also returns.
        /// </summary>
        public virtual string Name
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// このフローに登録されている各種ファクトリを取得します。
        /// </summary>
        public IFlowContext Context
        {
            get { return _context; }
        }

    }
}
