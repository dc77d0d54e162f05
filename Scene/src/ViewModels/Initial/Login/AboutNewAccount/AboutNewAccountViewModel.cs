/*
 * Holds the commands of the new-account popup. ShowDetail opens the new-account page through the
 * host and closes the popup once that operation completes. Cancel closes the popup at once through
 * the same host call.
 */
using System.Linq.Expressions;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Runtime;

namespace Scene.ViewModels.Initial.Login.AboutNewAccount
{
    // 新規アカウント発行のメインロジック
    public class AboutNewAccountViewModel : ViewModelBase
    {
        private readonly IHost _host;

        public AboutNewAccountViewModel(IHost host)
        {
            _host = host;
        }

        // デザイン用コンストラクタ
        public AboutNewAccountViewModel()
        { }

        public RelayAsyncCommand ShowDetail
        {
            // Created on first access and cached, so the view binds to a single command instance.
            // The lambda reads CanShowDetail each time the command checks whether it may run.
            get { return _showDetail ?? (_showDetail = new RelayAsyncCommand(ExecuteShowDetail, () => CanShowDetail)); }
        }
        private RelayAsyncCommand _showDetail;

        protected virtual bool CanShowDetail
        {
            get { return true; }
        }

        protected virtual IRxAsyncOperation ExecuteShowDetail()
        {
            var op = _host.ShowNewAccount();
            // The handler does not check Status, so the popup closes whatever the outcome of
            // opening the URL.
            op.Completed += () =>
            {
                _host.OnFinished();
            };

            return op;
        }

        public RelayCommand Cancel
        {
            get { return _cancel ?? (_cancel = new RelayCommand(_host.OnFinished)); }
        }
        private RelayCommand _cancel;

        public interface IHost
        {
            IRxAsyncOperation ShowNewAccount();
            void OnFinished();
        }
    }
}
