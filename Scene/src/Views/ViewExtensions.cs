using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Zalritia.Common;
using Scene.Mvvm.Commands;
using Scene.Mvvm.View;
using Scene.Views;
using Scene.ViewModels;

namespace Scene.Views {
	/// <summary>
	///  WPF コントロールを操作するためのユーティリティ集です。
	/// </summary>
	public static class ViewExtensions {
		
		/// <summary>
		/// UIがデザインモードで動作しているかどうかを判定します。
		/// </summary>
		public static bool IsInDesignMode(this UIElement element) {
			return DesignerProperties.GetIsInDesignMode(element);
		}
		
		/// <summary>
		/// エラー発生時の動作を束縛します。
		/// </summary>
		public static void BindError(this IAsyncCommand cmd, IViewService service) {
			cmd.BeginExecute += op => {
				op.Completed += () => {
					if(op.Status == AsyncOperationStatus.Failed) service.ShowError(Util.UIUtil.GetErrorMessage(op.Error), null);
				};
			};
		}
		
		/// <summary>
		/// The view's form of BindError, for a command of its view model.
		/// </summary>
		public static void BindError(this UIElement view, IAsyncCommand cmd, IViewService service) {
			cmd.BindError(service);
		}

		/// <summary>
		/// The view's form of BindProgress, for a command of its view model.
		/// </summary>
		public static void BindProgress(this UIElement view, IAsyncCommand cmd, IViewService service) {
			cmd.BindProgress(service);
		}

		/// <summary>
		/// 実行中はプログレスが表示されるように束縛します。
		/// </summary>
		public static void BindProgress(this IAsyncCommand cmd, IViewService service) {
			BindProgress(cmd, service, null);
		}
		
		/// <summary>
		/// 実行中はプログレスが表示されるように束縛します。
		/// </summary>
		public static void BindProgress(this IAsyncCommand cmd, IViewService service, string message) {
			cmd.BeginExecute += op => {
				// Progress is shown only for an operation that is still running; one that finished
				// synchronously would show nothing useful.
				if(!op.Status.IsCompleted()) {
					service.ShowProgress(op, message, ProgressType.Auto);
				}
				// A failure shows its error message here, so BindError on the same command would
				// report the same failure twice.
				op.Completed += () => {
					if(op.Status == AsyncOperationStatus.Failed) service.ShowError(Util.UIUtil.GetErrorMessage(op.Error), null);
				};
			};
		}
		
		/// <summary>
		/// コマンド成功で、指定したメッセージを表示するように束縛します。
		/// </summary>
		public static void BindSucceeded(this IAsyncCommand cmd, IViewService service, string message) {
			cmd.BeginExecute += op => {
				op.Completed += () => {
					// The message appears only on success; failure and cancellation show nothing.
					if(op.Status == AsyncOperationStatus.Succeeded) service.ShowMessageBoxOk(null, message, null, AlertDialogIcon.None);
				};
			};
		}
		
		/// <summary>
		/// 祖先要素であるかどうかを判定します。
		/// </summary>
		public static bool IsAncesterOrSelf(this DependencyObject from, DependencyObject child, DependencyObject stop) {
			for(;;) {
				// Walks up the visual tree from child and returns true on reaching from; reaching
				// the root or stop returns false, and from itself is checked before stop, so stop
				// is never matched as from.
				if(from == child) return true;
				child = VisualTreeHelper.GetParent(child);
				if(child == null || child == stop) return false;
			}
		}

	}
}
