/*
 * Supplies the text and button logic of the confirmation dialog for a new import source. The
 * constructor fills the title and messages from the request caption. The first button registers
 * the source through the client, and the second closes the dialog.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Model.UI;
using Scene.Model.Values.Requests;
using Scene.Mvvm.ViewModel;
using Scene.Resources;
using Scene.ViewModels.Popup;

namespace Scene.ViewModels.Main.AddFolderConfirm
{
    public class AddFolderConfirmViewModel : TaskDialogViewModelBase
    {
        public interface IHost
        {
            IUILocalClient ThisClient { get; }
            bool IsWarnFolderAdd { get; set; }
            void OnFinished();
        }

        private readonly IHost _host;
        private readonly IImportSourceCreateRequest _request;

        public AddFolderConfirmViewModel(IHost host, IImportSourceCreateRequest request)
        {
            _host = host;
            _request = request;

            Title = UITexts.Common_Confirm;
            // SafeFormat puts the caption into both message templates.
            MainMessage = RxStringUtil.SafeFormat(UITexts.Main_AddFolderConfirm_MainMessage, request.Caption);
            BodyMessage = RxStringUtil.SafeFormat(UITexts.Main_AddFolderConfirm_BodyMessage, request.Caption);
            OptionText = UITexts.Main_AddFolderConfirm_Option;
        }

        public override string Button1Text { get { return UITexts.Common_Ok; } }

        protected override IRxAsyncOperation ExecuteButton1()
        {
            // The registration operation is returned as is, so the dialog sees its progress and
            // any failure.
            var op = _host.ThisClient.RegisterImportSource(_request);
            op.Completed += () =>
            {
                // Only success stores the warning choice and closes the dialog; on failure the
                // dialog stays open. Ticking the option turns the warning off, because the stored
                // value is the negation of the checkbox.
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    _host.IsWarnFolderAdd = !IsOptionChecked;
                    _host.OnFinished();
                }
            };

            return op;
        }

        public override string Button2Text { get { return UITexts.Common_Cancel; } }

        protected override IRxAsyncOperation ExecuteButton2()
        {
            _host.OnFinished();
            // Cancel does no work, so it returns an operation that has already succeeded.
            return CompletedOperation<object>.Succeeded(null);
        }

        public override string Button3Text { get { return null; } }


    }
}
