/*
 * Provides a view model for a message dialog with a message, caption, icon and up to three
 * labelled buttons. Each button command reports a fixed AlertDialogResult to the host passed to
 * the constructor. The icon object comes from LoadIcon through a SyncLazy and is reset on dispose.
 * A parameterless constructor exists for design mode and throws otherwise.
 */
namespace Scene.ViewModels.Popup {
    using Zalritia.Common.Util;
    using Scene.Mvvm.Commands;
    using Scene.Mvvm.View;
    using Scene.Mvvm.ViewModel;
    using Scene.Resources;
    using System;

    public class AlertDialogViewModel : ViewModelBase {
        private readonly IHost _host;
        /// <summary>
        /// Filled by LoadIcon on demand; Dispose resets it and disposes whatever Reset returns when
        /// that is IDisposable.
        /// </summary>
        private readonly SyncLazy<object> _icon;
        private string _message;
        private string _caption;
        private AlertDialogIcon _iconType;
        private string _buttonLabel1;
        private RelayCommand _button1Execute;
        private string _buttonLabel2;
        private RelayCommand _button2Execute;
        private string _buttonLabel3;
        private RelayCommand _button3Execute;

        /// <summary>
        /// Design-time constructor: throws InvalidOperationException outside design mode. It
        /// presets the error icon so a preview has something to show, and leaves _host null.
        /// </summary>
        public AlertDialogViewModel() {
            if (!IsInDesignMode) {
                throw new InvalidOperationException("Not design mode");
            }
            IconType = AlertDialogIcon.Error;
            _icon = new SyncLazy<object>(LoadIcon);
            _icon.Set(UIIcons.Error);
        }

        public AlertDialogViewModel(IHost host, string message, string caption, string buttonLabel1,
            string buttonLabel2, string buttonLabel3, AlertDialogIcon icon) {
            _host = host;
            // LoadIcon reads _iconType when it runs, so the icon follows whatever IconType holds
            // at that point, not necessarily the value set in this constructor.
            _icon = new SyncLazy<object>(LoadIcon);
            Message = message;
            Caption = caption;
            ButtonLabel1 = buttonLabel1;
            ButtonLabel2 = buttonLabel2;
            ButtonLabel3 = buttonLabel3;
            IconType = icon;
        }

        /// <summary>
        /// The icon is released before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) {
            RxTypeUtil.SafeDispose(_icon.Reset() as IDisposable);
            base.Dispose(disposing);
        }
        /// <summary>
        /// Maps the icon type to a shared icon resource; any other value gives null, meaning no
        /// icon.
        /// </summary>
        protected virtual object LoadIcon() {
            switch (_iconType) {
                case AlertDialogIcon.Error:
                    return UIIcons.Error;
                
                case AlertDialogIcon.Warning:
                    return UIIcons.Warning;
                
                case AlertDialogIcon.Info:
                    return UIIcons.Info;
                
                default:
                    return null;
            }
        }
        /// <summary>
        /// Reading this may trigger LoadIcon through the SyncLazy.
        /// </summary>
        public object Icon {
            get { return _icon.Value; }
        }
        public string Message {
            get { return _message; }
            set {
                Set(() => Message, ref _message, value);
            }
        }
        public string Caption {
            get { return _caption; }
            set {
                Set(() => Caption, ref _caption, value);
            }
        }
        public AlertDialogIcon IconType {
            get { return _iconType; }
            set {
                Set(() => IconType, ref _iconType, value);
            }
        }
        public string ButtonLabel1 {
            get { return _buttonLabel1; }
            set {
                Set(() => ButtonLabel1, ref _buttonLabel1, value);
            }
        }
        /// <summary>
        /// Created on first read and then reused, so bindings always see the same command instance.
        /// </summary>
        public Scene.Mvvm.Commands.RelayCommand Button1Execute {
            get {
                return (_button1Execute ?? (
                    _button1Execute = new RelayCommand(ExecuteButton1)));
            }
        }
        /// <summary>
        /// Protected virtual so a subclass can change what Button1 does instead of reporting
        /// Button1.
        /// </summary>
        protected virtual void ExecuteButton1() {
            _host.OnDialogResult(AlertDialogResult.Button1);
        }
        public string ButtonLabel2 {
            get { return _buttonLabel2; }
            set {
                Set(() => ButtonLabel2, ref _buttonLabel2, value);
            }
        }
        /// <summary>
        /// Same lazy pattern as Button1Execute, reporting Button2.
        /// </summary>
        public Scene.Mvvm.Commands.RelayCommand Button2Execute {
            get {
                return (_button2Execute ?? (
                    _button2Execute = new RelayCommand(ExecuteButton2)));
            }
        }
        protected virtual void ExecuteButton2() {
            _host.OnDialogResult(AlertDialogResult.Button2);
        }
        public string ButtonLabel3 {
            get { return _buttonLabel3; }
            set {
                Set(() => ButtonLabel3, ref _buttonLabel3, value);
            }
        }
        /// <summary>
        /// Same lazy pattern, reporting Button3.
        /// </summary>
        public Scene.Mvvm.Commands.RelayCommand Button3Execute {
            get {
                return (_button3Execute ?? (
                    _button3Execute = new RelayCommand(ExecuteButton3)));
            }
        }
        protected virtual void ExecuteButton3() {
            _host.OnDialogResult(AlertDialogResult.Button3);
        }
        /// <summary>
        /// Receives the result of whichever button was pressed.
        /// </summary>
        public interface IHost {
            void OnDialogResult(AlertDialogResult result);
        }
    }
}
