/*
 * Lists UI services: progress display tied to an asynchronous operation, alert dialogs, opening
 * URLs and opening folders. ProgressType selects the progress style.
 */
using Zalritia.Common;
using System;
using System.Windows;

namespace Scene.Mvvm.View
{
     public interface IViewService
     {
          void ShowProgress(IRxAsyncOperation operation, string message, ProgressType type);
          /// <summary>
          /// Takes up to three button labels and an icon; the handler receives an
          /// AlertDialogResult, and focused takes a value of that same type.
          /// </summary>
          void ShowAlertDialog(Action<AlertDialogResult> handler,
               string message, string caption,
               string buttonLabel1, string buttonLabel2, string buttonLabel3,
               AlertDialogIcon icon, AlertDialogResult focused);
          IRxAsyncOperation OpenUrl(PredefinedUrls url, params string[] args);
          IRxAsyncOperation OpenUrl(string url);
          void OpenFolder(string path);
     }

     public enum ProgressType
     {
          Auto, Busy, Count
     }
}
