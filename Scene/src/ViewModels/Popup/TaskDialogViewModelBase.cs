/*
 * Serves as the abstract base for task-style dialog view models, with a title, main and body
 * messages, an optional checkbox, and up to three async buttons. Subclasses supply all three
 * button texts and ExecuteButton1, and may override ExecuteButton2/3 and the CanExecute checks. A
 * null button text hides that button, and a null OptionText hides the checkbox. Close goes through
 * a presenter attached from elsewhere in the assembly.
 */
namespace Scene.ViewModels.Popup {
    using Zalritia.Common;
    using Scene.Mvvm.Commands;
    using Scene.Mvvm.ViewModel;

    public abstract class TaskDialogViewModelBase : ViewModelBase {
        /// <summary>
        /// Internal so a presenter in the same assembly can attach itself; Close does nothing while
        /// this is null.
        /// </summary>
        internal TaskDialogPresenter _presenter;
        private string _title;
        private string _mainMessage;
        private string _bodyMessage;
        private string _optionText;
        private bool _optionChecked;
        private RelayAsyncCommand _button1Execute;
        private RelayAsyncCommand _button2Execute;
        private RelayAsyncCommand _button3Execute;

        /// <summary>
        /// Button1 is the default only when it is the sole button. For example, Button2Text "No"
        /// makes this false.
        /// </summary>
        public virtual bool Button1IsDefault {
            get { return (Button2Text == null && Button3Text == null); }
        }
        public string BodyMessage {
            get { return _bodyMessage; }
            set {
                Set(() => BodyMessage, ref _bodyMessage, value);
            }
        }
        /// <summary>
        /// Each command wraps the operation returned by its Execute method, using the matching
        /// CanExecute property as its enabled check. Each is created once on first read.
        /// </summary>
        public Scene.Mvvm.Commands.RelayAsyncCommand Button1Execute {
            get {
                return (_button1Execute ?? (
                    _button1Execute = new RelayAsyncCommand(ExecuteButton1, () => CanExecuteButton1)));
            }
        }
        public abstract string Button1Text {
            get;
        }
        protected virtual bool CanExecuteButton1 {
            get { return true; }
        }
        /// <summary>
        /// The field is copied to a local first, so a concurrent reset to null between the check
        /// and the call cannot cause a null dereference.
        /// </summary>
        protected void Close() {
            var presenter = _presenter;
            if (presenter != null) {
                presenter.Close();
            }
        }
        /// <summary>
        /// Required, since Button1 always has behaviour; buttons 2 and 3 default to returning no
        /// operation.
        /// </summary>
        protected abstract IRxAsyncOperation ExecuteButton1();
        public abstract string Button2Text {
            get;
        }
        public Scene.Mvvm.Commands.RelayAsyncCommand Button2Execute {
            get {
                return (_button2Execute ?? (
                    _button2Execute = new RelayAsyncCommand(ExecuteButton2, () => CanExecuteButton2)));
            }
        }
        protected virtual bool CanExecuteButton2 {
            get { return true; }
        }
        public abstract string Button3Text {
            get;
        }
        public Scene.Mvvm.Commands.RelayAsyncCommand Button3Execute {
            get {
                return (_button3Execute ?? (
                    _button3Execute = new RelayAsyncCommand(ExecuteButton3, () => CanExecuteButton3)));
            }
        }
        protected virtual bool CanExecuteButton3 {
            get { return true; }
        }
        /// <summary>
        /// Visibility follows only whether the text is null; subclasses may override it.
        /// </summary>
        public virtual bool IsButton1Visible {
            get { return Button1Text != null; }
        }
        public virtual bool IsButton2Visible {
            get { return Button2Text != null; }
        }
        public virtual bool IsButton3Visible {
            get { return Button3Text != null; }
        }
        public bool IsOptionChecked {
            get { return _optionChecked; }
            set {
                Set(() => IsOptionChecked, ref _optionChecked, value);
            }
        }
        public virtual bool IsOptionVisible {
            get { return OptionText != null; }
        }
        public string MainMessage {
            get { return _mainMessage; }
            set {
                Set(() => MainMessage, ref _mainMessage, value);
            }
        }
        /// <summary>
        /// Set returns true only when the value changed. In that case, IsOptionChecked is also
        /// re-notified so bindings re-read the checkbox alongside its new text.
        /// </summary>
        public string OptionText {
            get { return _optionText; }
            set {
                if (Set(() => OptionText, ref _optionText, value)) {
                    NotifyPropertyChanged(() => IsOptionChecked);
                }
            }
        }
        public string Title {
            get { return _title; }
            set {
                Set(() => Title, ref _title, value);
            }
        }
        /// <summary>
        /// By default buttons 2 and 3 return no operation, so a subclass that gives them text
        /// should override these.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteButton2() {
            return null;
        }
        protected virtual IRxAsyncOperation ExecuteButton3() {
            return null;
        }
    }
}
