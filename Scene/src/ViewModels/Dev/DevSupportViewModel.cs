/*
 * Backs a support screen that shows the install's device id and a support id, toggles development
 * logging, uploads the log files and copies the ids to the clipboard. The constructor starts a
 * request for an invitation whose id becomes SupportId. Turning IsLoggingEnabled on or off runs
 * UpdateLogginEnabled, which writes the setting in the background and then re-reads it. SendLog is
 * enabled only while logging is on. It zips the rolling log files, uploads the zip, deletes the
 * logs after a successful upload and then turns logging off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Configuration;
using Zalritia.Common.Util;

using Scene.Boot;
using Scene.Model;
using Scene.Model.Core;
using Scene.Model.UI;
using Scene.Model.Util;
using Scene.Model.Values;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Mvvm.Commands;
using Scene.Mvvm.ViewModel;
using Scene.Resources;
using Scene.Runtime;
using Scene.Util;
using Zalritia.Common.Logging;

namespace Scene.ViewModels.Dev
{
    public class DevSupportViewModel : ViewModelBase
    {
        private SceneRuntime _runtime;
        private IUIModelAccessor _model;

        /// <summary>
        /// The pending invitation request. It is cleared on completion, and a completion is applied
        /// only while this field still refers to that operation.
        /// </summary>
        private IRxAsyncOperation<RnInvitation> _supportIdTask;

        public DevSupportViewModel()
        {
            _runtime = App.GetRuntime();
            _model = _runtime.RootContext.Resolve<IUIModelAccessor>();

            // Reads the stored logging flag straight into the field, so construction raises no
            // change notice and runs no UpdateLogginEnabled.
            resetLoggingEnabled();

            // copy these instead of binding to runtime.Constants directly.
            _deviceId = _runtime.Constants.InstallId;

            // Request InvitationId.
            try
            {
                // Any exception while starting the request is swallowed by the empty catch, so the
                // screen opens without a support id. The completion callback runs outside that
                // try.
                var account = _runtime.CoreService.Account;
                // Only a registered account asks for an invitation; otherwise SupportId stays
                // null.
                if (account != null && account.AccountStatus.IsRegistered())
                {
                    var service = _runtime.CoreService.ModelServerAccessor.Account;
                    var op = _supportIdTask =
                        UIUtil.CreateAsyncOperation<RnInvitation>().Attach(
                            service.GetInvitation(account, TaskPriority.UserInitiated));

                    op.Completed += () =>
                    {
                        // Applies the result only while _supportIdTask still refers to this
                        // operation.
                        if (op == _supportIdTask)
                        {
                            _supportIdTask = null;

                            if (op.Status == AsyncOperationStatus.Succeeded &&
                                op.Result != null)
                            {
                                string r = op.Result.Id;
                                // Groups the id as three, three and the rest: 123456789 becomes
                                // 123-456-789. The Substring calls need an id of at least six
                                // characters.
                                if (r != null)
                                    r = r.Substring(0, 3) + "-" + r.Substring(3, 3) + "-" + r.Substring(6);

                                SupportId = r;
                            }
                        }
                    };
                }
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancels a pending invitation request before the base disposal; SafeCancel's return
            // value replaces the field.
            _supportIdTask = RxTypeUtil.SafeCancel(_supportIdTask);

            base.Dispose(disposing);
        }

        private bool _loggingEnabled;
        public bool IsLoggingEnabled
        {
            get { return _loggingEnabled; }
            set
            {
                // Only an actual change runs UpdateLogginEnabled, which persists the value.
                if (Set(() => IsLoggingEnabled, ref _loggingEnabled, value))
                {
                    UpdateLogginEnabled.Execute(null);
                }
            }
        }

        private string _deviceId;
        public string DeviceId
        {
            get { return _deviceId; }
            set
            {
                Set(() => DeviceId, ref _deviceId, value);
            }
        }

        private string _supportId;
        public string SupportId
        {
            get { return _supportId; }
            set
            {
                Set(() => SupportId, ref _supportId, value);
            }
        }

        private RelayAsyncCommand _sendLog;
        public RelayAsyncCommand SendLog
        {
            get
            {
                return _sendLog ?? (_sendLog =
                    new RelayAsyncCommand(ExecuteSendLog, () => CanSendLog));
            }
        }

        protected virtual bool CanSendLog
        {
            // SendLog is available only while logging is on; UpdateLogginEnabled raises its
            // can-execute change after each update.
            get { return IsLoggingEnabled; }
        }

        /// <summary>
        /// The returned operation is created here and passed into the background task. That task
        /// hands it to sendLogFiles, which attaches the upload to it, so callers see one operation
        /// for zipping and uploading. Success sets IsLoggingEnabled to false, which in turn
        /// persists logging as off.
        /// </summary>
        protected virtual IRxAsyncOperation ExecuteSendLog()
        {
            var retOp = UIUtil.CreateAsyncOperation<object>();
            retOp.Attach(
                _model.ExecuteAsync<object>(() =>
                {
                    // The view model may be disposed before the queued task runs; in that case
                    // nothing is sent.
                    if (IsDisposed)
                        return null;

                    sendLogFiles(retOp);

                    return null;
                }, "DevSupport::SendLog", false, TaskPriority.UserInitiated));

            retOp.Completed += () =>
            {
                if (IsDisposed)
                    return;

                if (retOp.Status == AsyncOperationStatus.Succeeded)
                    IsLoggingEnabled = false;
            };

            return retOp;
        }

        private const string LogFile = "scene.log";

        /// <summary>
        /// Runs on the background task. Builds scene.log.zip beside the application module from
        /// scene.log, scene.log.1, scene.log.2 and so on, stopping at the first missing name or
        /// after scene.log.99. It then uploads the zip under a name that carries the local date.
        /// </summary>
        private void sendLogFiles(DelegatingAsyncOperation<object> self)
        {
            string rootDir = Path.GetDirectoryName(_runtime.ApplicationModulePath);
            // A missing folder means there are no logs, which is reported as a user error.
            if (!Directory.Exists(rootDir))
            {
                // - might be able to create it? No point.
                throw new UserException(
                    UITexts.DevSupport_Logging_Send_Error_NoLog);
            }

            long total = 0;

            string zipPath = Path.Combine(rootDir, LogFile + ".zip");
            try
            {
                // Removes an earlier zip; File.Delete does nothing when the file is absent.
                File.Delete(zipPath);

                using (Package package = Package.Open(zipPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    for (int i = 0; i < 100; ++i)
                    {
                        string logName = i == 0 ? LogFile : LogFile + "." + i;
                        string logFile = Path.Combine(rootDir, logName);
                        // Rotation names are consecutive, so the first gap ends the list.
                        if (!File.Exists(logFile)) break;

                        total += addFile(package, logFile, "text/plain");
                    }
                }

                // All log files missing or empty: the zip holds no parts, a user error is thrown,
                // and the finally block deletes the zip.
                if (total == 0)
                {
                    throw new UserException(UITexts.DevSupport_Logging_Send_Error_NoLog);
                }

                string name = "scn_" + ModelUtil.FormatLongDateLocal(DateTime.Now) + ".zip";

                var dumpFile = new FileInputFileRef(zipPath, FileShare.Read, true);

                IRxAsyncOperation op = _runtime.CoreService.ModelServerAccessor.Internal.SendDumpFile(
                    _runtime.CoreService.Account, dumpFile, name, TaskPriority.UserInitiated);
                // The zip reference is disposed when the upload ends, whatever its outcome; the
                // logs are deleted only after a successful upload.
                op.Completed += () =>
                {
                    RxTypeUtil.SafeDispose(dumpFile);

                    if (op.Status == AsyncOperationStatus.Succeeded)
                        deleteLogFiles(rootDir);
                };

                self.AttachVoid(op);

                // The zip now belongs to the upload, and clearing the path keeps the finally block
                // from deleting it. Any exception before this point leaves the path set, so the
                // zip is removed and delete errors are ignored.
                zipPath = null;
            }
            finally
            {
                if (zipPath != null)
                {
                    try
                    {
                        File.Delete(zipPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // "application/zip" or "text/plain"
        private static long addFile(Package package, string @file, string contentType)
        {
            // this is atrocious.
            // i'd rather NetLogger remove all file handles at the end of IOTask, not AppClosing event.

            FileStream fs = null;
            long total = 0;
            // Opens the log for reading while letting others read it, retrying up to ten times in
            // a row with no wait between tries. The tenth IOException propagates to the caller.
            // The returned length counts toward the caller's total.
            for (int i = 0; i < 10; ++i)
            {
                try
                {
                    fs = new FileStream(@file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    total = fs.Length;
                }
                catch (IOException)
                {
                    if (i < 9) continue;
                    throw
                    ;
                }
                break;
            }

            try
            {
                // A zero-length file adds no part and contributes 0 to the total.
                if (total > 0)
                {
                    // The part name is the bare file name; for example, scene.log.1 becomes the
                    // part /scene.log.1, stored with maximum compression.
                    Uri partUri = PackUriHelper.CreatePartUri(new Uri(Path.GetFileName(@file), UriKind.Relative));
                    using (Stream dest = package.CreatePart(partUri, contentType, CompressionOption.Maximum).GetStream(FileMode.Create))
                    {
                        RxIOUtil.CopyTo(fs, dest);
                    }
                }

                return total;
            }
            finally
            {
                // The read stream is disposed whether the copy succeeds or throws.
                RxTypeUtil.SafeDispose(fs);
            }
        }

        /// <summary>
        /// Deletes the same consecutive names that were zipped. A file that cannot be deleted is
        /// logged, and the walk goes on while the next name exists.
        /// </summary>
        private static void deleteLogFiles(string rootPath)
        {
            for (int i = 0; i < 100; ++i)
            {
                string logName = i == 0 ? LogFile : LogFile + "." + i;
                string logFile = Path.Combine(rootPath, logName);

                if (!File.Exists(logFile)) break;

                try
                {
                    File.Delete(logFile);
                }
                catch (Exception ex)
                {
                    LogUtil.Info(Log, ex, "Failed to delete {0}", logName);
                }
            }
        }

        private RelayAsyncCommand _updateLogginEnabled;
        public RelayAsyncCommand UpdateLogginEnabled
        {
            get
            {
                return _updateLogginEnabled ?? (_updateLogginEnabled =
                    new RelayAsyncCommand(ExecuteUpdateLogginEnabled, () => CanUpdateLogginEnabled));
            }
        }

        protected virtual bool CanUpdateLogginEnabled
        {
            get { return true; }
        }
        
        protected virtual IRxAsyncOperation ExecuteUpdateLogginEnabled()
        {
            // Captured on the calling thread, so the background write uses the state at the moment
            // the command ran.
            bool enabled = IsLoggingEnabled;
            var op = _model.ExecuteAsync<object>(() =>
            {
                if (IsDisposed)
                    return null;
                
                // Writes the setting, passing the application directory.
                LogInitializeTask.SetDevConfigurationEnabled(_runtime.ApplicationDirectory, enabled);
                
                return null;
            }, "DevSupport::UpdateLogginEnabled", true, TaskPriority.UserInitiated);

            op.Completed += () =>
            {
                if (IsDisposed)
                    return;
                
                // just reset it.
                resetLoggingEnabled();

                // The field was re-read from the stored setting, so the view shows what is stored,
                // which can differ from what the user chose if the write did not take effect.
                NotifyPropertyChanged(() => IsLoggingEnabled);

                // SendLog depends on IsLoggingEnabled, so its enabled state is checked again.
                if(_sendLog != null)
                    _sendLog.RaiseCanExecuteChanged();
            };

            return op;
        }

        private void resetLoggingEnabled()
        {
            _loggingEnabled = LogInitializeTask.IsDevConfigurationEnabled();
        }

        private RelayCommand _copyInfo;
        public RelayCommand CopyInfo
        {
            get
            {
                return _copyInfo ?? ( _copyInfo =  
                    new RelayCommand(ExecuteCopyInfo));
            }
        }

        protected virtual void ExecuteCopyInfo()
        {
            var sb = new StringBuilder(256);
            // Two lines, SupportId then DeviceId; a null support id leaves only its label.
            sb.Append("SupportId:").Append(SupportId).AppendLine();
            sb.Append("DeviceId:").Append(DeviceId).AppendLine();

            // The copy argument true keeps the text on the clipboard after the application exits.
            Clipboard.SetDataObject(sb.ToString(), true);
        }
        
        internal static ILogger Log
        {
            get
            {
                // Created lazily. When threads race, CompareExchange stores only the first logger,
                // and every caller returns the stored one.
                if (_log == null)
                    Interlocked.CompareExchange(ref _log,
                        LoggerFactory.GetLogger(typeof(DevSupportViewModel)), null);

                return _log;
            }
        }
        private static ILogger _log;
    }
}
