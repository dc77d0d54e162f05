/*
 * Adapts the view service's alert dialog to the WPF MessageBoxResult and MessageBoxImage values.
 * Each helper wraps the caller's handler, so the dialog's button result is translated before the
 * handler sees it. Each also maps the requested default button onto the first or second dialog
 * button and takes its button texts from the shared UI text resources. A null handler produces a
 * null wrapper, which is passed to the dialog as is.
 */
using System;
using System.Windows;
using Scene.Mvvm.View;
using Scene.Resources;

namespace Scene.ViewModels {

    public static class ViewModelExtensions {
        public static void ShowMessageBoxOkCancel(this IViewService viewService, Action<MessageBoxResult> handler, string message, string caption, AlertDialogIcon icon, MessageBoxResult defaultButton) {
            Action<AlertDialogResult> wrapper = null;
            if (handler != null) {
                wrapper = (res) => {
                    // Any result other than Button1, including a dismissed dialog, reaches the
                    // handler as Cancel.
                    MessageBoxResult r = MessageBoxResult.Cancel;
                    if (res == AlertDialogResult.Button1) {
                        r = MessageBoxResult.OK;
                    }
                    handler(r);
                };
            }

            // OK maps to Button1 and Cancel to Button2, which matches the order of the button
            // texts passed below. Any other value, such as Yes, leaves the default as Canceled.
            AlertDialogResult def = AlertDialogResult.Canceled;
            switch (defaultButton) {
                case MessageBoxResult.OK:
                    def = AlertDialogResult.Button1;
                    break;
                case MessageBoxResult.Cancel:
                    def = AlertDialogResult.Button2;
                    break;
            }
            // The third button text is null, so only two buttons are given.
            viewService.ShowAlertDialog(wrapper, message, caption, UITexts.Common_Ok, UITexts.Common_Cancel, null, icon, def);
        }

        public static void ShowMessageBoxOk(this IViewService viewService, Action<MessageBoxResult> handler, string message, string caption, AlertDialogIcon icon) {
            Action<AlertDialogResult> wrapper = null;
            if (handler != null) {
                wrapper = (res) => {
                    MessageBoxResult r = MessageBoxResult.Cancel;
                    if (res == AlertDialogResult.Button1) {
                        r = MessageBoxResult.OK;
                    }
                    handler(r);
                };
            }

            // Only an OK text is given, and the default stays Canceled.
            viewService.ShowAlertDialog(wrapper, message, caption, UITexts.Common_Ok, null, null, icon, AlertDialogResult.Canceled);
        }

        public static void ShowMessageBoxYesNo(this IViewService viewService, Action<MessageBoxResult> handler, string message, string caption, AlertDialogIcon icon, MessageBoxResult defaultButton) {
            Action<AlertDialogResult> wrapper = null;
            if (handler != null) {
                wrapper = (res) => {
                    // Button1 becomes Yes and Button2 becomes No. Anything else, such as a
                    // dismissed dialog, is reported as Cancel, not No.
                    MessageBoxResult r = MessageBoxResult.Cancel;
                    switch(res) {
                        case AlertDialogResult.Button1:
                            r = MessageBoxResult.Yes;
                            break;
                        case AlertDialogResult.Button2:
                            r = MessageBoxResult.No;
                            break;
                    }
                    handler(r);
                };
            }

            AlertDialogResult def = AlertDialogResult.Canceled;
            // Yes and No select Button1 and Button2; any other value keeps the default as
            // Canceled.
            switch (defaultButton) {
                case MessageBoxResult.Yes:
                    def = AlertDialogResult.Button1;
                    break;
                case MessageBoxResult.No:
                    def = AlertDialogResult.Button2;
                    break;
            }
            viewService.ShowAlertDialog(wrapper, message, caption, UITexts.Common_Yes, UITexts.Common_No, null, icon, def);
        }

        /// <summary>
        /// The argument order differs from ShowMessageBoxOk, since the message comes before the
        /// handler here.
        /// </summary>
        public static void ShowError(this IViewService viewService, string message, Action<MessageBoxResult> handler) {
            viewService.ShowMessageBoxOk(handler, message, UITexts.Caption_Error, AlertDialogIcon.Error);
        }

        public static MessageBoxImage ToMessageBoxImage(this AlertDialogIcon icon) {
            switch(icon) {
                case AlertDialogIcon.Error:
                    return MessageBoxImage.Error;
                case AlertDialogIcon.Warning:
                    return MessageBoxImage.Warning;
                case AlertDialogIcon.Info:
                    return MessageBoxImage.Information;
                default:
                    // Icons other than Error, Warning and Info map to None.
                    return MessageBoxImage.None;
            }
        }
    }
}
