/*
 * Manages a stack of screens inside a WPF Grid: a base container grid sits in the given grid, each
 * child flow adds another grid on top, and popups open in separate windows. While popups are
 * shown, an InputBlock tracks them in a set and fades in an overlay layer on the parent's panel;
 * once none remain it fades the layer out and the parent window is activated again. A popup can
 * open nested popups, acting as their parent with its own InputBlock over its content area. Child
 * containers share the root's ViewService, while each popup gets its own, built through the owner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using Zalritia.Common.Configuration;
using Zalritia.Common.Logging;
using Scene.Mvvm.View;
using Scene.Model.UI;
using Scene.Resources;
using Scene.Util;
using Scene.Views.Popup;
using System.Windows.Controls;

namespace Scene.Views {

	/// <summary>
	/// 複数の画面を1つのグリッド上で切り替えて扱うのに使われます．
	/// </summary>
	public class GridViewContainer : GridViewContainerBase, IRootViewContainer, GridViewContainerBase.IPopupParent {

		/// <summary>画面全体を保持するグリッドです。</summary>
		private readonly Grid _root;

		/// <summary>
		/// Covers the whole root grid, so popups opened from the root or from any child flow block
		/// input here.
		/// </summary>
		private readonly InputBlock _inputBlock;
		/// <summary>
		/// Cached by GetWindow; stays null until Container is hosted in a window, so the lookup
		/// repeats on each call until it succeeds.
		/// </summary>
		private          Window    _window;

		/// <summary>
		/// Every log call in InputBlock is gated by this flag, so those calls do nothing while it
		/// is false.
		/// </summary>
		private static readonly bool       Debug = false;
		private static          ILogger    _log;

		/// <summary>
		/// 指定したグリッドを GridViewContainer に変換します。
		/// </summary>
		public GridViewContainer(Grid grid) : base(createRootContainer()) {
			_root = grid;
			// The base container becomes a child of the given grid before the input block can add
			// its overlay, so the overlay is added after it.
			_root.Children.Add(Container);
			_inputBlock = new InputBlock(grid, "root");
		}

		/// <summary>
		/// 子画面表示用のグリッドを作りだして返します。
		/// </summary>
		protected virtual Grid CreateContainer() {
			// Subclasses can override this to change the grids used for child flows; by default it
			// is the same stretching grid as the base container.
			return createRootContainer();
		}

		private static Grid createRootContainer() {
			return new Grid {
							HorizontalAlignment = HorizontalAlignment.Stretch,
							VerticalAlignment = VerticalAlignment.Stretch
			};
		}

		//-------------------------------------------------------------------------
		// Popup
		//-------------------------------------------------------------------------
		/// <summary>
		/// ポップアップ画面への遷移を開始します。
		/// </summary>
		public override IPopupViewContainer BeginPopupFlow(PopupType type) {
			var window = createPopupWindow(type);
			// This container is both owner and popup parent, so first-level popups report to the
			// root's InputBlock.
			return new PopupViewContainer(this, this, window, window.ContentArea);
		}

		void IPopupParent.OnPopupShown(IPopupViewContainer popup) {
			_inputBlock.Begin(popup);
		}

		void IPopupParent.OnPopupClosed(IPopupViewContainer popup) {
			// The window is fetched before End, and it is activated only when End reports that no
			// popups are left.
			var parent = GetWindow();
			if(_inputBlock.End(popup)) parent.Activate();
		}

		/// <summary>
		/// ポップアップ画面Windowオブジェクトを作ります。
		/// </summary>
		private static PopupWindow createPopupWindow(PopupType type) {
			return new PopupWindow(type);
		}

		//-------------------------------------------------------------------------
		// ChildView
		//-------------------------------------------------------------------------
		/// <summary>
		/// 子画面への遷移を開始します。
		/// これにより，子画面用の ViewContainer を返します．
		/// </summary>
		public virtual IViewContainer BeginChildFlow() {
			var nextContainer = CreateContainer();
			// Each new grid is added after the existing children, so it draws over earlier screens
			// until HideChildFlow removes it.
			_root.Children.Add(nextContainer);
			return new ChildViewContainer(this, nextContainer);
		}

		/// <summary>
		/// 子画面の表示を隠します。
		/// </summary>
		protected virtual void HideChildFlow(IViewContainer container) {
			// Expects a container made by BeginChildFlow, whose Container is a direct child of the
			// root grid.
			_root.Children.Remove(((GridViewContainerBase)container).Container);
		}

		//-------------------------------------------------------------------------
		// ViewService
		//-------------------------------------------------------------------------
		/// <summary>
		/// ViewService を作成します。
		/// </summary>
		protected sealed override IViewService CreateViewService() {
			// Sealed so that subclasses customize through the overload below, which popups also
			// call with themselves as the container.
			return CreateViewService(this);
		}

		/// <summary>
		/// 下位階層が ViewService をオーバーライドして使用する場合に使われます。
		/// </summary>
		protected virtual IViewService CreateViewService(GridViewContainerBase container) {
			var host = new ViewServiceHost(container);
			return new DefaultViewService(host);
		}

		private class ViewServiceHost : DefaultViewService.IHost {

			private readonly IViewContainer _container;

			public ViewServiceHost(IViewContainer container) {
				_container = container;
			}

			/// <summary>
			/// Static, so one account is shared by all hosts; it stays null and is looked up again
			/// until the runtime and the accessor both exist.
			/// </summary>
			private static IUIAccount _account;

			private static IUIAccount Account {
				get {
					if(_account == null) {
						var runtime = getRuntime();
						if(runtime != null) {
							var ua = runtime.RootContext.ResolveOrDefault<IUIModelAccessor>();
							if(ua != null) _account = ua.Account;
						}
					}
					return _account;
				}
			}

			private static Runtime.SceneRuntime _runtime;

			private static Runtime.SceneRuntime getRuntime() {
				if(_runtime == null) {
					// Cached only once a non-null runtime is returned, so earlier calls retry.
					_runtime = App.GetRuntime();
				}
				return _runtime;
			}

			public IViewContainer ViewContaier {
				get { return _container; }
			}

			public string PreferredLanguage {
				get {
					var runtime = getRuntime();
					// Without a runtime, the language comes from RuntimeUtil instead of the
					// runtime's UI setting.
					if(runtime == null) return Runtime.RuntimeUtil.GetPreferredLanguageCode();
					return runtime.UILanguageCode;
				}
			}

			public Zalritia.Common.IRxAsyncOperation<string> GetRedirectToken() {
				var acc = Account;
				// Without an account, callers still get an operation, already succeeded with a
				// null token.
				if(acc == null) {
					var ret = UIUtil.CreateAsyncOperation<string>();
					ret.Succeeded(null);
					return ret;
				}
				return acc.GetRedirectToken();
			}
		}

		public string Title {
			get {
				var w = GetWindow();
				return (w == null) ? string.Empty : w.Title;
			}
			set {
				var w = GetWindow();
				// A null title falls back to the application name; the call is ignored if no
				// window is found yet.
				if(w != null) w.Title = value ?? UITexts.AppName;
			}
		}

		public virtual Window GetWindow() {
			if(_window == null) _window = Window.GetWindow(Container);
			return _window;
		}

		/// <summary>
		/// ポップアップ表示中に下の画面の入力をブロックするための制御オブジェクト。
		/// </summary>
		private class InputBlock {
			private readonly Panel                            _root;
			private readonly string                           _debug;
			/// <summary>
			/// Popups currently shown over this panel; created on the first Begin, and a popup
			/// already in the set is not added twice.
			/// </summary>
			private          HashSet<IPopupViewContainer>     _popups;
			/// <summary>
			/// Created once and then toggled between visible and hidden rather than being removed
			/// from the panel.
			/// </summary>
			private          InputBlockLayer                  _blockLayer;

			public InputBlock(Panel root, string debug) {
				_root = root;
				_debug = debug;
			}

			private AnimationTimeline createFade(bool fadeIn) {
				// Continues from the current opacity only when the layer is visible and laid out;
				// for example, a fade-out interrupted at 0.4 fades in from 0.4 to 1 over 50 ms,
				// while a hidden layer starts from 0.
				var from = _blockLayer.Visibility == Visibility.Visible && _blockLayer.ActualWidth > 0 ? _blockLayer.Opacity : 0;
				var to = fadeIn ? 1 : 0;
				// HoldEnd keeps the final value after the animation ends, so an opacity of 1 or 0
				// persists.
				return new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(50)), FillBehavior.HoldEnd);
			}
			
			/// <summary>
			/// 入力ブロック処理を開始します。
			/// </summary>
			public bool Begin(IPopupViewContainer popup) {
				// Returns true only when a new fade-in is started.
				if(Debug) Log.Debug("BlockBegin({0}): enter {1}", _debug, popup.GetHashCode());
				
				if(_popups == null) _popups = new HashSet<IPopupViewContainer>();
				if(!_popups.Add(popup)) {
					if(Debug) Log.Debug("BlockBegin({0}): skipped. already added.", _debug);
					return false;
				}
				// If the layer is already fully opaque, any clock is detached and the local value
				// is pinned to 1, so no fade restarts.
				if(_blockLayer != null && _blockLayer.Visibility == Visibility.Visible && _blockLayer.Opacity == 1) {
					_blockLayer.ApplyAnimationClock(UIElement.OpacityProperty, null, HandoffBehavior.SnapshotAndReplace);
					_blockLayer.Opacity = 1;
					if(Debug) Log.Debug("BlockBegin({0}): skipped. opacity=1, popups={1}", _debug, _popups.Count);
					return false;
				}

				if(_blockLayer == null) {
					if(Debug) Log.Debug("BlockBegin({0}): initial", _debug);
					// Created hidden and added last to the panel, so it lies above the children
					// present at that time.
					_blockLayer = new InputBlockLayer();
					_blockLayer.Visibility = Visibility.Hidden;
					_root.Children.Add(_blockLayer);
				}
				
				var anim = createFade(true);
				_blockLayer.Visibility = Visibility.Visible;
				_blockLayer.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
				if(Debug) Log.Debug("BlockBegin({0}): started. popup={1}", _debug, popup.GetHashCode());
				return true;
			}

			/// <summary>
			/// 入力ブロック処理を解除します。
			/// </summary>
			public bool End(IPopupViewContainer popup) {
				// Returns true when the parent window should be activated because no popups
				// remain.
				if(Debug) Log.Debug("BlockEnd({0}): enter {1}", _debug, popup.GetHashCode());
				if(_popups == null) {
					// End before any Begin does nothing.
					if(Debug) Log.Debug("BlockEnd({0}): not begun. popup={1}", _debug, popup.GetHashCode());
					return false;
				}
				if(!_popups.Remove(popup)) {
					if(Debug) Log.Debug("BlockEnd({0}): invalid window. popup={1}", _debug, popup.GetHashCode());
					// An unknown or already removed popup still reports true once the set is
					// empty.
					return (_popups.Count == 0);
				}
				// Other popups are still open, so the overlay stays.
				if(_popups.Count > 0) {
					if(Debug) Log.Debug("BlockEnd({0}): skipped. popup={1}", _debug, popup.GetHashCode());
					return false;
				}
				// Nothing to fade, but the popup set is empty, so it still reports true; a Hidden
				// layer is not Collapsed and still fades.
				if(_blockLayer == null || _blockLayer.Visibility == Visibility.Collapsed) {
					if(Debug) Log.Debug("BlockEnd({0}): skipped. hidden", _debug);
					return true;
				}
				
				var anim = createFade(false);
				anim.Completed += (s, e) => {
					// If popups were added while fading out, opacity is restored to 1; otherwise
					// the layer is hidden so it no longer takes input.
					if(_popups.Count > 0) {
						if(Debug)
							Log.Debug("BlockEnd({0}): restarted. visibility={1}, opacity={2}", _debug, _blockLayer.Visibility, _blockLayer.Opacity);
						_blockLayer.Opacity = 1;
					} else {
						_blockLayer.Visibility = Visibility.Hidden;
						if(Debug) Log.Debug("BlockEnd({0}): completed.", _debug);
					}
				};
				_blockLayer.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
				if(Debug) Log.Debug("BlockEnd({0}): started.", _debug);
				return true;
			}
		}

		/// <summary>
		/// 子遷移を開始した際に生成するコンテナ。
		/// </summary>
		protected class ChildViewContainer : GridViewContainerBase {

			/// <summary>
			/// The owning root, used to hide this grid, to share its ViewService and to open
			/// popups.
			/// </summary>
			private readonly GridViewContainer _owner;

			/// <summary>
			/// 指定したコンテナ用の ViewContainer を作成します。
			/// </summary>
			public ChildViewContainer(GridViewContainer owner, Grid container) : base(container) {
				_owner = owner;
			}

			public override void Remove(UIElement view, ViewTransition transition, Action completed) {
				base.Remove(view, transition, completed);
				// When the last view leaves, the owner removes this grid from the root.
				hideIfEmpty();
			}

			private void hideIfEmpty() {
				if(Container.Children.Count == 0) _owner.HideChildFlow(this);
			}

			public override bool Pop(ViewTransition transition, Action<UIElement> completed) {
				// A failed pop leaves the container as it was.
				if(!base.Pop(transition, completed)) return false;
				hideIfEmpty();
				return true;
			}

			protected override IViewService CreateViewService() {
				return _owner.ViewService;
			}

			public override IPopupViewContainer BeginPopupFlow(PopupType type) {
				// Popups from a child flow are parented to the root, so the root's InputBlock
				// blocks them.
				return _owner.BeginPopupFlow(type);
			}

		}

		/// <summary>
		/// ポップアップ画面を生成するコンテナ。
		/// </summary>
		protected class PopupViewContainer : GridViewContainerBase, IPopupViewContainer, IPopupParent {

			/// <summary>
			/// The root or an enclosing popup; it receives this popup's shown and closed
			/// notifications.
			/// </summary>
			private readonly IPopupParent _parent;
			private readonly GridViewContainer _owner;
			private readonly Window        _window;
			private readonly Grid          _root;
			private readonly InputBlock    _inputBlock;
			/// <summary>
			/// The resize mode to restore when IsResizable is set back to true.
			/// </summary>
			private ResizeMode _lastResizeMode = ResizeMode.CanResize;

			/// <summary>
			/// 指定したコンテナ用のポップアップ ViewContaier を作成します。
			/// </summary>
			public PopupViewContainer(GridViewContainer owner, IPopupParent parent, Window window, Grid container) : base(createRootContainer()) {
				_owner = owner;
				_parent = parent;
				_window = window;
				_root = container;
				_root.Children.Add(Container);
				// Any close, whether by Close, by hideIfEmpty or by the user, reaches OnClosed
				// through this handler.
				_window.Closed += (_, __) => {
					OnClosed();
				};
				// Blocks input in this popup's content area while nested popups are shown.
				_inputBlock = new InputBlock(container, "child");
			}
			
			protected virtual void OnClosed() {
				// The parent is notified before the Closed subscribers run.
				_parent.OnPopupClosed(this);
				var h = Closed;
				if(h != null) h();
			}

			/// <summary>
			/// このポップアップ画面を表示します。
			/// </summary>
			public void Show() {
				// The parent starts blocking and becomes the owner window before the window is
				// shown.
				_parent.OnPopupShown(this);
				_window.Owner = _parent.GetWindow();
				var pw = (_window as IPopupWindow);
				if(pw != null) pw.OnShowing();
				_window.Show();
			}

			// 子画面の表示

			/// <summary>
			/// ポップアップ画面への遷移を開始します。
			/// </summary>
			public override IPopupViewContainer BeginPopupFlow(PopupType type) {
				var window = createPopupWindow(type);
				// This popup becomes the parent, so nested popups block this window rather than
				// the root.
				return new PopupViewContainer(_owner, this, window, window.ContentArea);
			}

			public override void Remove(UIElement view, ViewTransition transition, Action completed) {
				base.Remove(view, transition, completed);
				hideIfEmpty();
			}

			private void hideIfEmpty() {
				// An empty popup closes its window, which in turn runs OnClosed.
				if(Container.Children.Count == 0) _window.Close();
			}

			protected override IViewService CreateViewService() {
				// Each popup gets a new view service with itself as the host, unlike child flows,
				// which share the root's.
				return _owner.CreateViewService(this);
			}

			// ポップアップ

			protected override void OnContentChanged() {
				base.OnContentChanged();
				var pw = (_window as IPopupWindow);
				if(pw != null) pw.OnContentChanged();
			}

			public override bool Pop(ViewTransition transition, Action<UIElement> completed) {
				if(!base.Pop(transition, completed)) return false;
				hideIfEmpty();
				return true;
			}

			public string Title {
				get { return _window.Title; }
				// A null title becomes empty here, unlike the root, which falls back to the
				// application name.
				set { _window.Title = value ?? String.Empty; }
			}

			public System.Windows.Media.ImageSource Icon {
				get { return _window.Icon; }
				set { 
					var pw = (_window as IPopupWindow);
					// Windows implementing IPopupWindow apply the icon themselves.
					if(pw != null) pw.UpdateIcon(value);
					else _window.Icon = value; }
			}

			public void Close() {
				_window.Close();
			}

			public event Action Closed;

			public bool IsResizable {
				get { return (_window.ResizeMode != ResizeMode.NoResize); }
				set {
					// For example, with CanResizeWithGrip, setting false stores it and sets
					// NoResize, and setting true restores CanResizeWithGrip.
					if(value == IsResizable) return;
					if(value) {
						_window.ResizeMode = _lastResizeMode;
					} else {
						_lastResizeMode = _window.ResizeMode;
						_window.ResizeMode = ResizeMode.NoResize;
					}
				}
			}

			void IPopupParent.OnPopupShown(IPopupViewContainer popup) {
				_inputBlock.Begin(popup);
			}

			void IPopupParent.OnPopupClosed(IPopupViewContainer popup) {
				// Activates this popup's window once its last nested popup has closed.
				if(_inputBlock.End(popup)) GetWindow().Activate();
			}

			public Window GetWindow() {
				return _window;
			}
		}
		
		internal static ILogger Log {
			get {
				// CompareExchange keeps a single logger if several first calls race; a losing
				// call's logger is discarded.
				if(_log == null) Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(GridViewContainer)), null);
				return _log;
			}
		}
	}
}
