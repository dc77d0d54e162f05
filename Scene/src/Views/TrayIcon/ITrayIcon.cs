/*
 * A disposable tray icon whose status can be set, which can be shown or hidden and can show a
 * balloon with a click callback. TrayStatus lists the states it can display.
 */
using Scene.Mvvm.View;
using System;
using System.Windows.Controls;
using WF = System.Windows.Forms;

namespace Scene.Views.TrayIcon
{
     public interface ITrayIcon : IDisposable
     {
          TrayStatus Status { get; set; }

          void ShowBalloon(string text, AlertDialogIcon icon, string title, Action clicked);
          void Show();
          void Hide();
          bool IsVisible { get; }
     }

     public enum TrayStatus
     {
          Idle, Sync, Suspended, AuthError, NetworkError, QuotaExceeded, ClientObsolete,
          UpdateAvailable,
     }
}
