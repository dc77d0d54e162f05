/*
 * Holds the selected settings page and the back command. Changing Type notifies the host,
 * ShowAccount and ShowMisc only set Type, and Back forwards to the host.
 */
using System;
using Scene.Mvvm.ViewModel;
using Zalritia.Common.Util;
using Scene.Mvvm.Commands;

namespace Scene.ViewModels.Settings
{
    public class SettingsViewModel : ViewModelBase
    {
        public interface IHost
        {
            void OnTypeChanged(SettingsType type);

            void Back();
        }

        private readonly IHost _host;

        /// <summary>
        /// Leaves _host null, so Back, or an assignment that changes Type, would throw
        /// NullReferenceException.
        /// </summary>
        public SettingsViewModel()
        {

        }

        public SettingsViewModel(IHost host)
        {
            _host = host;
        }

        public const string TypePropertyName = "Type";
        private SettingsType _type = SettingsType.Unknown;
        public SettingsType Type
        {
            get
            {
                return _type;
            }
            set
            {
                // The host is told only when Set reports a change. Assigning Account while Account
                // is selected calls nothing. Type starts at Unknown, so the first Account
                // assignment does notify.
                if (Set(() => Type, ref _type, value))
                {
                    _host.OnTypeChanged(value);
                }

            }
        }

        private RelayCommand _back = null;
        public RelayCommand Back
        {
            get
            {
                return _back ??
                    (_back = new RelayCommand(() => { _host.Back(); }));
            }
        }

        private RelayCommand _showAccount = null;
        public RelayCommand ShowAccount
        {
            get
            {
                return _showAccount ??
                    (_showAccount = new RelayCommand(() => { Type = SettingsType.Account; }));
            }
        }

        private RelayCommand _showMisc = null;
        public RelayCommand ShowMisc
        {
            get
            {
                return _showMisc ??
                    (_showMisc = new RelayCommand(() => { Type = SettingsType.Misc; }));
            }
        }
    }
}
