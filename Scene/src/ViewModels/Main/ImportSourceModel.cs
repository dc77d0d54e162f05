/*
 * View model that presents one IUIImportSource: it passes through the source's id, name, path and
 * photo and folder counts, loads an icon lazily, and derives a status text, a display mode and a
 * readiness flag from Status, SiteStatus and IsScanCompleted. A shared binder attaches each
 * instance to its model when it is built, so properties tagged with PropertyMapping are re-raised
 * when the named model properties change. Dispose detaches the binder and releases the icon. Each
 * command is a lazily created RelayCommand that hands the source to an IHost, and its can-execute
 * check is built from the same derived state. StatusText also reads the host's IsSynchronizing,
 * which no model mapping covers, so changes to it reach the view only through
 * OnClientSynchronizingChanged.
 */
using System;
using System.Windows;
using System.Windows.Shell;
using Zalritia.Common.Util;
using Scene.Model.Site;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;

namespace Scene.ViewModels.Main
{
	public class ImportSourceModel : ViewModelBase
	{

		#region Components

		public enum DeleteOrSetFolderResult
		{
			Delete,
			SetFolder,
		}

		/// <summary>
		/// Callbacks that the commands delegate to; IsSynchronizing is read only while StatusText
		/// is computed for a Connected source.
		/// </summary>
		public interface IHost
		{
			void DeleteOrSetFolder(IUIImportSource source);

			void ShowImportSourceSettings(IUIImportSource source);

			bool IsSynchronizing { get; }

			void BeginDeleteSource(IUIImportSource source);

			void AlertQuotaExceeded();

			void OpenFolder(string path);

			void BeginSynchronize(IUIImportSource source);

			void BeginShowError(IUIImportSource source);
		}

		#endregion

		#region Model

		/// <summary>
		/// One static factory serves every instance; each constructor call binds through it.
		/// </summary>
		private static readonly ViewModelBinder<IUIImportSource, ImportSourceModel>.Factory Binder =
			new ViewModelBinder<IUIImportSource, ImportSourceModel>.Factory(true);

		#endregion

		#region Private field

		private IHost _host;
		private IUIImportSource _model;
		private readonly ViewModelBinder<IUIImportSource, ImportSourceModel> _binder;

		#endregion

		#region Constructor

		public ImportSourceModel(IHost host, IUIImportSource model)
		{
			_host = host;
			_model = model;

			// Only the delegate is stored here, so the virtual LoadIcon runs on the first read of
			// Icon, after any subclass is fully built, and its result is cached.
			_icon = new SyncLazy<object>(LoadIcon);

			// Binding is done last, after _host, _model and _icon are set, so mapped notifications
			// can read them.
			_binder = Binder.Bind(_model, this);
		}

		/// <summary>
		/// Disposes all model objects
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The cached icon is cleared; the "as" cast yields null for icons that are not
			// IDisposable.
			RxTypeUtil.SafeDispose(_icon.Reset() as IDisposable); // Icon can be disposable

			// The binder is detached before base disposal so model changes stop reaching this
			// instance.
			_binder.Detach();
			base.Dispose(disposing);
		}

		#endregion

		#region Icon

		private readonly SyncLazy<object> _icon;

		/// <summary>
		/// Loads a icon corresponded to the source server type
		/// </summary>
		protected virtual object LoadIcon()
		{
			// The base class returns a default icon for every server type; subclasses override
			// this to pick one.
			return UIIcons.IS_DefaultL;
		}

		#endregion

		#region Properties

		public int Id => _model.Id;

		[PropertyMapping(nameof(IUIImportSource.ServerType))]
		public object Icon => _icon.Value;

		[PropertyMapping(nameof(IUIImportSource.Caption))]
		public string Name => _model.Caption;

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the last clause means Activated site with
		/// Downloading status; for example, Activated with Scanning is not ready, while Connected
		/// is ready whatever the status.
		/// </summary>
		[PropertyMapping(nameof(IUIImportSource.SiteStatus), nameof(IUIImportSource.Status))]
		public bool IsReady => _model.SiteStatus == SiteStatus.Connected ||
		                       _model.Status == SourceStatus.Initializing || _model.Status == SourceStatus.Completed ||
		                       _model.SiteStatus == SiteStatus.Activated && _model.Status == SourceStatus.Downloading;

		[PropertyMapping(nameof(IUIImportSource.Path))]
		public string Path => _model.Path;

		[PropertyMapping]
		public int TotalPhotoCount => _model.TotalPhotoCount;

		[PropertyMapping]
		public int PreparingPhotoCount => _model.PreparingPhotoCount;

		[PropertyMapping]
		public int PopulatedPhotoCount => _model.PopulatedPhotoCount;

		[PropertyMapping]
		public int UploadedPhotoCount => _model.UploadedPhotoCount;

		[PropertyMapping]
		public int TotalFolderCount => _model.TotalFolderCount;

		[PropertyMapping(nameof(IUIImportSource.Status), nameof(IUIImportSource.IsScanCompleted))]
		public string StatusText
		{
			get
			{
				// Any status not handled below keeps this default text.
				var status = UITexts.SourceStatus_Unsupported;
				switch (_model.Status)
				{
					case SourceStatus.Initializing:
						status = UITexts.SourceStatus_Initializing;
						break;

					// The checks run in order: a finished scan wins, then the host's sync state
					// picks between the wait-scan and idle texts.
					case SourceStatus.Connected:
						if (_model.IsScanCompleted)
							status = UITexts.SourceStatus_IdleCompleted;
						else if (_host.IsSynchronizing)
							status = UITexts.SourceStatus_WaitScan;
						else
							status = UITexts.SourceStatus_Idle;
						break;

					case SourceStatus.Downloading:
						status = UITexts.SourceStatus_Downloading;
						break;

					case SourceStatus.WaitScan:
						status = UITexts.SourceStatus_WaitScan;
						break;

					case SourceStatus.Scanning:
						status = UITexts.SourceStatus_Scanning;
						break;

					case SourceStatus.Populating:
						status = UITexts.SourceStatus_Populating;
						break;

					case SourceStatus.Uploading:
						status = UITexts.SourceStatus_Uploading;
						break;

					case SourceStatus.Completed:
						status = UITexts.SourceStatus_Completed;
						break;

					case SourceStatus.ModelServerUnavailable:
						status = UITexts.SourceStatus_ModelServerUnavailable;
						break;

					case SourceStatus.ClientObsolete:
						status = UITexts.SourceStatus_ClientObsolete;
						break;

					case SourceStatus.QuotaExceeded:
						status = UITexts.SourceStatus_QuotaExceeded;
						break;

					case SourceStatus.Detached:
						status = UITexts.SourceStatus_Detached;
						break;

					case SourceStatus.Offline:
						status = UITexts.SourceStatus_Offline;
						break;

					case SourceStatus.DriveDeleted:
						status = UITexts.SourceStatus_Deleted;
						break;

					case SourceStatus.Unsupported:
						status = UITexts.SourceStatus_Unsupported;
						break;
				}

				return status;
			}
		}

		[PropertyMapping(nameof(IUIImportSource.Status), nameof(IUIImportSource.IsScanCompleted))]
		public ImportSourceStatusDisplayMode StatusDisplay
		{
			get
			{
				// Any status not listed below keeps plain text mode.
				var mode = ImportSourceStatusDisplayMode.Text;
				switch (_model.Status)
				{
					case SourceStatus.Initializing:
					case SourceStatus.Downloading:
						mode = ImportSourceStatusDisplayMode.Busy;
						break;

					case SourceStatus.Connected:
						if (_model.IsScanCompleted)
							mode = ImportSourceStatusDisplayMode.Completed;
						else
							mode = ImportSourceStatusDisplayMode.Text;
						break;

					case SourceStatus.WaitScan:
					case SourceStatus.Completed:
					case SourceStatus.Detached:
					case SourceStatus.Offline:
						mode = ImportSourceStatusDisplayMode.Text;
						break;

					// A progress display is chosen only while photos remain to upload: with 120
					// total and 80 uploaded the mode is Synchronizing, while with 120 of 120 it
					// falls back to Busy.
					case SourceStatus.Populating:
					case SourceStatus.Uploading:
					case SourceStatus.Scanning:
						if (TotalPhotoCount > UploadedPhotoCount)
							mode = ImportSourceStatusDisplayMode.Synchronizing;
						else
							mode = ImportSourceStatusDisplayMode.Busy;
						break;

					// These statuses are the only ones that give Error, which is the only mode
					// that enables the ShowError command.
					case SourceStatus.ModelServerUnavailable:
					case SourceStatus.ClientObsolete:
					case SourceStatus.QuotaExceeded:
					case SourceStatus.DriveDeleted:
					case SourceStatus.Unsupported:
						mode = ImportSourceStatusDisplayMode.Error;
						break;
				}

				return mode;
			}
		}

		/// <summary>
		/// Re-raises both status properties because StatusText depends on host state that the
		/// binder does not track.
		/// </summary>
		internal void OnClientSynchronizingChanged()
		{
			NotifyPropertyChanged(() => StatusText);
			NotifyPropertyChanged(() => StatusDisplay);
		}

		[PropertyMapping(nameof(IUIImportSource.Status))]
		public bool IsQuotaExceeded => _model.Status == SourceStatus.QuotaExceeded;

		#endregion

		#region Commands

		#region DeleteOrArchive

		private RelayCommand _deleteOrArchive;

		/// <summary>
		/// The command is created on first access and then reused, so bindings always see the same
		/// instance.
		/// </summary>
		public RelayCommand DeleteOrArchive => _deleteOrArchive ??
		                                       (_deleteOrArchive = new RelayCommand(SelectDeleteOrArchive));

		protected virtual void SelectDeleteOrArchive()
		{
			// Here, delegate to the host viewmodel object.
			_host.DeleteOrSetFolder(_model);
		}

		#endregion

		#region AlertQuotaExceeded

		private RelayCommand _alertQuotaExceeded;

		public RelayCommand AlertQuotaExceeded => _alertQuotaExceeded ?? (_alertQuotaExceeded =
			                                          new RelayCommand(ExecuteAlertQuotaExceeded,
				                                          () => canAlertQuotaExceeded));

		/// <summary>
		/// Enabled only while Status is QuotaExceeded.
		/// </summary>
		private bool canAlertQuotaExceeded => IsQuotaExceeded;

		protected virtual void ExecuteAlertQuotaExceeded()
		{
			// Here, delegate to the host viewmodel object.
			_host.AlertQuotaExceeded();
		}

		#endregion

		#region ShowError

		private RelayCommand _showError;

		public RelayCommand ShowError => _showError ?? (_showError = new RelayCommand(ExecuteShowError, () => CanShowError()));

		protected virtual void ExecuteShowError()
		{
			// Here, delegate to the host viewmodel object.
			_host.BeginShowError(_model);
		}

		/// <summary>
		/// True for ModelServerUnavailable, ClientObsolete, QuotaExceeded, DriveDeleted and
		/// Unsupported statuses.
		/// </summary>
		protected virtual bool CanShowError()
		{
			return StatusDisplay == ImportSourceStatusDisplayMode.Error;
		}

		#endregion

		#region ShowSettings

		private RelayCommand _showSettings;

		public RelayCommand ShowSettings => _showSettings ?? (_showSettings =
			                                    new RelayCommand(ExecuteShowSettings, () => CanShowSettings));

		/// <summary>
		/// In the base class settings can always be opened; subclasses may narrow this.
		/// </summary>
		protected virtual bool CanShowSettings => true;

		/// <summary>
		/// Not virtual, unlike most other execute methods here, so subclasses cannot change what it
		/// does.
		/// </summary>
		protected void ExecuteShowSettings()
		{
			// Here, delegate to the host viewmodel object.
			_host.ShowImportSourceSettings(_model);
		}

		#endregion

		#region Synchronize

		private RelayCommand _synchronize;

		public RelayCommand Synchronize => _synchronize ?? (_synchronize =
			                                   new RelayCommand(ExecuteSynchronize, () => CanSynchronize()));

		protected virtual void ExecuteSynchronize()
		{
			// Here, delegate to the host viewmodel object.
			_host.BeginSynchronize(_model);
		}

		/// <summary>
		/// Sync is allowed when the site is connected, or when the source has Completed even if the
		/// site is not connected.
		/// </summary>
		protected virtual bool CanSynchronize()
		{
			return _model.SiteStatus == SiteStatus.Connected || _model.Status == SourceStatus.Completed;
		}

		#endregion

		#region DeleteSource

		private RelayCommand _deleteSource;

		public RelayCommand DeleteSource => _deleteSource ?? (_deleteSource = new RelayCommand(ExecuteDeleteSource, () => CanDeleteSource));

		/// <summary>
		/// In the base class deletion is always allowed; subclasses may override this.
		/// </summary>
		protected virtual bool CanDeleteSource => true;

		protected void ExecuteDeleteSource()
		{
			// Here, delegate to the host viewmodel object.
			_host.BeginDeleteSource(_model);
		}
		#endregion

		#region OpenExplorer

		private RelayCommand _openExplorer;

		public RelayCommand OpenExplorer => _openExplorer ?? (_openExplorer =
			                                    new RelayCommand(ExecuteOpenExplorer, () => CanOpenExplorer()));

		/// <summary>
		/// Passes the Path property, which reads the model's current path at the time of the call.
		/// </summary>
		protected virtual void ExecuteOpenExplorer()
		{
			// Here, delegate to the host viewmodel object.
			_host.OpenFolder(Path);
		}

		/// <summary>
		/// Uses the same rule as IsReady.
		/// </summary>
		protected virtual bool CanOpenExplorer()
		{
			return IsReady;
		}

		#endregion

		#endregion

		#region ToString

		public override string ToString()
		{
			// StatusText is evaluated here, so for a Connected source the host's IsSynchronizing
			// is read during formatting.
			return $"ImportSourceModel[{Name}, Status={StatusText}]";
		}

		#endregion

	}
}
