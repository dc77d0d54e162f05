/*
 * A window that hosts popup content and sizes itself to that content. The constructor picks the
 * chrome from the PopupType; for dialogs, once the native handle exists, Win32 calls remove the
 * minimize and maximize buttons and the icon. OnShowing may hide ContentArea by setting its
 * opacity to 0 while the window settles its size. OnContentRendered then fades the content back in
 * on a short timer and fixes the window's size limits from the rendered layout. SetMinWindowSize
 * derives the minimum size from the content's children, and OnContentChanged reapplies it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
//
using global::Scene.Mvvm;
using global::Scene.Mvvm.Commands;
using global::Scene.Mvvm.View;
using global::Scene.Util;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Views.Popup {
	/// <summary>
	/// PopupWindow.xaml 的相互作用逻辑
	/// </summary>
	public partial class PopupWindow:Window, IPopupWindow {
		/// <summary>
		/// Fixed at construction; decides the window style, whether the native chrome is trimmed,
		/// and whether the Windows 10 resize workaround applies.
		/// </summary>
		private readonly PopupType _type;
		public PopupWindow() : this(PopupType.Dialog) { }
		public PopupWindow(PopupType type) {
			_type=type;
			base.SizeToContent=SizeToContent.WidthAndHeight;
			// SizeToContent is set before InitializeComponent so the first layout fits the
			// content. _sizeToContentOnLoad tells OnContentRendered to switch to Manual
			// afterwards, and it tells OnShowing to hide the content until then. Progress popups
			// clear it, so they keep sizing to content and are never hidden.
			_sizeToContentOnLoad=true;
			switch(type) {
			case PopupType.Progress:
				_sizeToContentOnLoad=false;
				base.WindowStyle=WindowStyle.None;
				break;
			case PopupType.NoTitle:
				base.WindowStyle=WindowStyle.None;
				break;
			case PopupType.Dialog:
				base.WindowStyle=WindowStyle.SingleBorderWindow;
				break;
			}

			this.InitializeComponent();
			if(type==PopupType.Dialog) {
				// HideMinimizeAndMaximizeButtons needs a native window handle, which exists only
				// from SourceInitialized onward.
				this.SourceInitialized+=onSourceInitialized;
			}
		}

		/// <summary>提供更新窗口图标的入口，但目前不知道为什么，对话框并没有图标，故暂不实现</summary>
		void IPopupWindow.UpdateIcon(ImageSource icon) {
		}

		/// <summary>
		/// 修改窗口的最小大小，防止最小化
		/// </summary>
		protected override Size MeasureOverride(Size availableSize) {
			var ret=base.MeasureOverride(availableSize);
			// Reports one unit more in each direction than the base measure, e.g. a measured
			// 300×200 becomes 301×201.
			return new Size(ret.Width+1d, ret.Height+1d);
		}

		/// <summary>
		/// Set by OnShowing when a Windows 10 NoResize dialog is temporarily switched to CanResize.
		/// It makes OnContentRendered pin the size with equal Min and Max values instead of running
		/// the normal minimum-size logic.
		/// </summary>
		private bool _fixNoResize;
		/// <summary>
		/// 将内容修改为透明，以支撑窗口内部的大小调整。<br/>
		/// 因为SizeToContent机制（即使后续设置了自适应SizeMode=Manual）无法让修改Max/MinWidth后窗口进行重新调整。<br/>
		/// 已知问题：若显示窗口时存在其他子窗口，会导致子窗口闪烁，暂不理会了
		/// </summary>
		public void OnShowing() {
			_fixNoResize=false;
			if(_type==PopupType.Dialog && Scene.Resources.ResKeys.IsWindows10OrGreater && this.ResizeMode==ResizeMode.NoResize) {	//fix win10 do not resize the window correctly without actual resize event
				_fixNoResize=true;
				this.ResizeMode=ResizeMode.CanResize;
			}
			// Both paths change the size after the first render, so the content stays invisible
			// until OnContentRendered fades it in.
			if(_fixNoResize || _sizeToContentOnLoad) {
				this.ContentArea.Opacity=0d;	//太难看了，先不显示
			}
		}
		private void onSourceInitialized(object sender, EventArgs e) {
			if(_type==PopupType.Dialog) {
				try {
					// The native style change is best-effort; if it throws, the window keeps its
					// default caption buttons and still opens.
					NativeApi.HideMinimizeAndMaximizeButtons(this);
				} catch {
					//giveup
				}
			}
		}
		protected override void OnClosed(EventArgs e) {
			// Cancels any fade still pending from OnContentRendered before the window finishes
			// closing.
			_showOp=RxTypeUtil.SafeCancel(_showOp);
			base.OnClosed(e);
		}
		private bool _sizeToContentOnLoad;
		/// <summary>
		/// Sizes at or below this count as "no size yet", and the same amount is taken off computed
		/// minimums.
		/// </summary>
		private const double MinSizeGap=1d;
		private ICancelable _showOp;
		protected override void OnContentRendered(EventArgs e) {
			if(this.ContentArea.Opacity<1.0d) {
				// The callback clears _showOp first and returns early if it is already null, so a
				// run after cancellation does nothing.
				_showOp=UIExecutors.Schedule(()=> {
					if(_showOp==null) {     //的确，使用Unschedule()的话会直接触发后续的
						return;
					} else {
						_showOp=null;
					}

					double opacity=this.ContentArea.Opacity;
					if(opacity<1.0d) {
						// Fades from the current opacity to 1 over 20 ms. On completion the clock
						// is removed and a plain local value of 1 is set, so later writes to
						// Opacity are not overridden by a held animation.
						var show=new DoubleAnimation(opacity, 1d, new Duration(TimeSpan.FromMilliseconds(20d)), FillBehavior.HoldEnd);
						show.Completed+=(_, __)=> {
							this.ContentArea.ApplyAnimationClock(UIElement.OpacityProperty, null);
							this.ContentArea.Opacity=1d;
						};
						this.ContentArea.BeginAnimation(UIElement.OpacityProperty, show);
					}
				}, 10);
			}

			if(_fixNoResize) {
				// Pins Min and Max to the rendered size; for example, 420×260 becomes
				// MinWidth=MaxWidth=420 and MinHeight=MaxHeight=260. This way the CanResize mode
				// set in OnShowing cannot actually change the size. Sizes not above MinSizeGap
				// mean layout has not run yet, so they are skipped.
				var width=this.ActualWidth;
				var height=this.ActualHeight;
				if(width>MinSizeGap && height>MinSizeGap) {
					this.MinWidth=this.MaxWidth=width;		//SizeToContent的水平部分是先设置MaxWidth再指定MinWidth/Width的，故窗口大小调整也要同样考虑
					this.MinHeight=this.MaxHeight=height;
					this.UpdateLayout();
				}
 			} else {
				SetMinWindowSize();
				if(_sizeToContentOnLoad && this.SizeToContent==SizeToContent.WidthAndHeight) {	// 因为显示时间过早，必须提前指定SizeToContent，然后窗口会自适应尺寸。要同步早期启动的SizeToContent异步动画
					this.SizeToContent=SizeToContent.Manual;
				}
            }
			base.OnContentRendered(e);
		}
		public void OnContentChanged() {
			SetMinWindowSize();
		}
		/// <summary>
		/// 遍历标题部分和内容部分，取最大宽高，作为窗口的最小宽高
		/// </summary>
		protected virtual void SetMinWindowSize() {
			// Example: a child with MinWidth 200 and margins of 10 on each side gives 220. With
			// the window 450 wide and ContentArea 430, the frame adds 20, giving 240. Subtracting
			// MinSizeGap yields MinWidth 239.
			double minWidth=0d;
			double minHeight=0d;
			getMaxMinWH(ContentArea.Children, ref minWidth, ref minHeight, 1);
			if(minWidth>MinSizeGap) {
				//遍历得到的实际大小小于窗口边框范围（因为边框不算在窗口里面），故需要调整
				if(ActualWidth>0 && ContentArea.ActualWidth>0) {   //不添加依赖于MinWidth等的绑定，因为我们只调整使它大一点
					minWidth+=ActualWidth-ContentArea.ActualWidth;
				}
				this.MinWidth=minWidth-MinSizeGap;
			} else {
				// No child asks for a real minimum, so the local value is cleared and the style or
				// default minimum applies again.
				this.ClearValue(MinWidthProperty);
			}
			if(minHeight>MinSizeGap) {
				if(ActualHeight>0 && ContentArea.ActualHeight>0) {   //不添加依赖于MinWidth等的绑定，因为我们只调整使它大一点
					minHeight+=ActualHeight-ContentArea.ActualHeight;
				}
				this.MinHeight=minHeight-MinSizeGap;
			} else {
				this.ClearValue(MinHeightProperty);
			}
		}
		/// <summary>
		/// Collapsed children are skipped, but Hidden ones still count because they keep their
		/// layout space. Only Grid children are recursed, and the depth of 1 passed from
		/// SetMinWindowSize reaches children of top-level Grids but nothing deeper. Children that
		/// are not FrameworkElements are ignored.
		/// </summary>
		private static void getMaxMinWH(System.Windows.Controls.UIElementCollection list, ref double minWidth, ref double minHeight, int maxDepth) {
			for(int i=0, cnt=list.Count; i<cnt; i++) {
				var child=list[i] as FrameworkElement;
				if(child!=null && child.Visibility!=Visibility.Collapsed) {
					var margin=child.Margin;
					minWidth=Math.Max(child.MinWidth+margin.Left+margin.Right, minWidth);
					minHeight=Math.Max(child.MinHeight+margin.Top+margin.Bottom, minHeight);
					if(maxDepth>0) {
						var grid=child as Grid;
						if(grid!=null) {
							getMaxMinWH(grid.Children, ref minWidth, ref minHeight, maxDepth-1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls to Trace are removed at compile time unless the NONE symbol is defined where they
		/// are made.
		/// </summary>
		[Conditional("NONE")]
		private static void Trace(string message, params object[] args) {
			Log.Info(message, args);
		}
		internal static ILogger Log {
			get {
				// Creates the logger lazily; CompareExchange keeps the first stored instance if
				// threads race, so every caller sees the same logger.
				if(_log==null) { Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof(PopupWindow)), null); }
				return _log;
			}
		}private static ILogger _log;
		#region NativeApi
		private static class NativeApi {

			private const int GWL_STYLE=-16;
			private const long WS_MAXIMIZEBOX=0x00010000L;
			private const long WS_MINIMIZEBOX=0x00020000L;

			private const int GWL_EXSTYLE=-20;
			private const int WS_EX_DLGMODALFRAME=0x00000001;

			private const uint WM_SETICON=0x0080;

			[DllImport("user32.dll", EntryPoint="SendMessage", CharSet=CharSet.Auto)]
			private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll", EntryPoint="SetWindowLong")]
			private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
			[DllImport("user32.dll", EntryPoint="SetWindowLongPtr")]
			private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
			[DllImport("user32.dll", EntryPoint="GetWindowLong")]
			private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);
			[DllImport("user32.dll", EntryPoint="GetWindowLongPtr")]
			private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

			/// <summary>
			/// SetWindowLongPtr is exported only by 64-bit user32, so pointer size picks the entry
			/// point; the 32-bit path narrows the value to int.
			/// </summary>
			public static IntPtr SetWindowLongPtr(IntPtr hWnd, Int32 nIndex, IntPtr dwNewLong) {
				if(IntPtr.Size==8) {
					return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
				} else {
					int newLong=SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32());
					return new IntPtr(newLong);
				}
			}
			public static IntPtr GetWindowLongPtr(IntPtr hWnd, Int32 nIndex) {
				if(IntPtr.Size==8) {
					return GetWindowLongPtr64(hWnd, nIndex);
				} else {
					return GetWindowLongPtr32(hWnd, nIndex);
				}
			}

			/// <summary>the Close Button will be kept</summary>
			/// <param name="window"></param>
			public static void HideMinimizeAndMaximizeButtons(Window window) {
				var hwnd=new WindowInteropHelper(window).Handle;
				//remove buttons
				long value=((IntPtr)GetWindowLongPtr(hwnd, GWL_STYLE)).ToInt64();
				value&=~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX);   //hide buttons
				// The value is narrowed to int on 32-bit processes to match the 32-bit
				// SetWindowLong signature.
				SetWindowLongPtr(hwnd, GWL_STYLE, System.IntPtr.Size==8 ? new IntPtr(value) : new IntPtr((int)value));

				//remove icon
				value=((IntPtr)GetWindowLongPtr(hwnd, GWL_EXSTYLE)).ToInt64();
				value|=WS_EX_DLGMODALFRAME;    //hide icon by making the title bar like fixedtoolwindow style
				SetWindowLongPtr(hwnd, GWL_EXSTYLE, System.IntPtr.Size==8 ? new IntPtr(value) : new IntPtr((int)value));

				HideIcon(hwnd);
			}
			public static void HideIcon(IntPtr hwnd) {
				// Clears both icon sizes, which works together with the modal-frame style so the
				// caption shows no icon.
				SendMessage(hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);	//ICON_BIG
				SendMessage(hwnd, WM_SETICON, IntPtr.Zero, IntPtr.Zero);		//ICON_SMALL
			}
		}
		#endregion //NativeApi

	}
}
