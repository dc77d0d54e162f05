/*
 * Shows the application in the notification area through a WinForms NotifyIcon. Setting Status
 * picks the icon; for Sync, a 250 ms DispatcherTimer steps through the eight sync frames until
 * another status stops it. A left click runs the owner's action. A click on a balloon runs the
 * action given to the most recent ShowBalloon, at most once.
 */
using System;
using System.Windows.Threading;
using Scene.Mvvm.View;
using Scene.Resources;
using WF = System.Windows.Forms;

namespace Scene.Views.TrayIcon
{
     /// <summary>
     /// The tray icon over WinForms' NotifyIcon. Its icon follows Status (the sync icons in turn
     /// while syncing); the menu and the click on the icon are the owner's.
     /// </summary>
     public class TrayIcon : ITrayIcon
     {
          private static readonly System.Drawing.Icon[] SyncIcons =
          {
               UIIcons.Tray_Sync1, UIIcons.Tray_Sync2, UIIcons.Tray_Sync3, UIIcons.Tray_Sync4,
               UIIcons.Tray_Sync5, UIIcons.Tray_Sync6, UIIcons.Tray_Sync7, UIIcons.Tray_Sync8,
          };

          private readonly WF.NotifyIcon _icon;
          private readonly DispatcherTimer _timer;
          private TrayStatus _status;
          private int _frame;
          private Action _balloonClicked;

          public TrayIcon(WF.ContextMenuStrip menu, Action clicked)
          {
               _icon = new WF.NotifyIcon { ContextMenuStrip = menu, Icon = UIIcons.Tray_Normal };
               // Only left clicks reach the owner here, since NotifyIcon opens its
               // ContextMenuStrip on a right click by itself.
               _icon.MouseClick += (s, e) =>
               {
                    if (e.Button == WF.MouseButtons.Left) clicked();
               };
               _icon.BalloonTipClicked += (s, e) =>
               {
                    // The action is taken and cleared before it runs, so a second click on the
                    // same balloon does nothing.
                    var action = _balloonClicked;
                    _balloonClicked = null;
                    if (action != null) action();
               };
               _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
               _timer.Tick += (s, e) =>
               {
                    // The index wraps around, so after frame 7 the next tick shows frame 0; it is
                    // kept across stops, so a later sync resumes where the last one left off.
                    _frame = (_frame + 1) % SyncIcons.Length;
                    _icon.Icon = SyncIcons[_frame];
               };
          }

          public TrayStatus Status
          {
               get { return _status; }
               set
               {
                    _status = value;
                    switch (value)
                    {
                         case TrayStatus.Sync:
                              // The current frame is shown at once rather than after the first 250
                              // ms tick, and the return skips the Stop below.
                              _icon.Icon = SyncIcons[_frame];
                              _timer.Start();
                              return;
                         case TrayStatus.Idle:
                         case TrayStatus.UpdateAvailable:
                              _icon.Icon = UIIcons.Tray_Normal;
                              break;
                         case TrayStatus.Suspended:
                              _icon.Icon = UIIcons.Tray_Suspend;
                              break;
                         // Any status not listed above, including values added later, shows the
                         // error icon.
                         default:
                              _icon.Icon = UIIcons.Tray_Error;
                              break;
                    }
                    _timer.Stop();
               }
          }

          /// <summary>
          /// The tooltip.
          /// </summary>
          public string Text
          {
               set { _icon.Text = value; }
          }

          public void ShowBalloon(string text, AlertDialogIcon icon, string title, Action clicked)
          {
               // This replaces the action of any earlier balloon, even one that was never clicked.
               _balloonClicked = clicked;
               var tipIcon = icon == AlertDialogIcon.Error ? WF.ToolTipIcon.Error
                    : icon == AlertDialogIcon.Warning ? WF.ToolTipIcon.Warning
                    : icon == AlertDialogIcon.Info ? WF.ToolTipIcon.Info : WF.ToolTipIcon.None;
               _icon.ShowBalloonTip(5000, title, text, tipIcon);
          }

          public void Show()
          {
               _icon.Visible = true;
          }

          public void Hide()
          {
               _icon.Visible = false;
          }

          public bool IsVisible
          {
               get { return _icon.Visible; }
          }

          public void Dispose()
          {
               // The timer is stopped first so that a tick cannot set Icon on the disposed
               // NotifyIcon.
               _timer.Stop();
               _icon.Visible = false;
               _icon.Dispose();
          }
     }
}
