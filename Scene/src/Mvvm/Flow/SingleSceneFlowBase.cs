/*
 * Flow that drives one scene, Current: Attach, Detach and Start forward to it, and the flow's
 * nested input blocking reaches it as a single block for as long as the flow's count is above
 * zero. Dump prints the flow name and then the scene one tab deeper, marked active.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Scene.Mvvm.View;
using Zalritia.Common;
using Zalritia.Common.Util;

namespace Scene.Mvvm.Flow
{
    /// <summary>
    /// 単一のシーンを制御するフローの基底クラスです。
    /// </summary>
    public class SingleSceneFlowBase<THost, TScene> : FlowBase<THost>
        where THost : IFlowHost
        where TScene : IScene
    {
        #region constructors&destructor

        public SingleSceneFlowBase(THost host)
            : base(host)
        {
        }

        /// <summary>
        /// 現在のシーンを取得します。
        /// </summary>
        public TScene Current
        {
            get;
            protected set;
        }

        protected override void Dispose(bool disposing)
        {
            // Current is replaced by what CleanUp returns, before the base clears the flow's
            // context.
            Current = Current.CleanUp();
            base.Dispose(disposing);
        }
        #endregion

        #region BlockInput handling
        /// <summary>
        /// このビューに対する操作が無効になった時に呼び出されます。
        /// </summary>
        protected override void OnInputBlocked()
        {
            base.OnInputBlocked();
            // Read once into a local so the null check and the call act on the same scene.
            var current = Current;
            if(current!=null)
            {
                current.BlockInput();
            }
        }

        /// <summary>
        /// このビューに対する操作が有効になった時に呼び出されます。
        /// </summary>
        protected override void OnInputUnblocked()
        {
            base.OnInputUnblocked();
            var current = Current;
            if (current != null)
            {
                // ネストしていないのでブロックは1回だけ
                current.UnblockInput(false);
            }
        }
        #endregion

        /// <summary>
        /// Current のビューを開始します。
        /// </summary>
        public virtual UIElement Start()
        {
            // Current must be set first; the view is taken by casting Current to IViewController,
            // so a scene of any other kind throws InvalidCastException.
            if (Current == null)
            {
                throw new InvalidOperationException("Current is null");
            }
            Current.Attach();
            return ((IViewController)Current).View;
        }

        #region IFlow Members

        /// <summary>
        /// Requires Current to be set.
        /// </summary>
        public override void Attach()
        {
            Current.Attach();
        }
        public override void Detach()
        {
            Current.Detach();
        }
        #endregion

        #region IFlow Members

        /// <summary>
        /// ダンプを出力します。
        /// </summary>
        /// <param name="w">出力先</param>
        /// <param name="indent"></param>
        public override void Dump(System.IO.TextWriter w, string indent)
        {
            DumpFlow(w, Name, indent);
            // E.g. a flow named MainFlow whose Current is a view controller named Login, at indent
            // "", writes "MainFlow" and then "\tView:Login(Active)".
            DumpScene(w, Current, true, indent + "\t");
        }
        #endregion
    }
}
