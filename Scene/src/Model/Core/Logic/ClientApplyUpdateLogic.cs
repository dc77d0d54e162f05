/*
 * Runs a client self-update as one asynchronous model operation: it checks for an update,
 * downloads the package archive into a download directory, pulls the first .exe out of it, and
 * completes with that installer's path as its result. BeginExecute starts the check, and the
 * check's completion handler calls BeginApplyUpdate. BeginApplyUpdate's download completion then
 * queues ExtractPackage as a write task, and each stage hands off only when the previous one
 * succeeded. Extraction tries three routes in turn: reflection over the ZipPackage's internal
 * archive, the public Package part list, and then a Shell32 unzip. The queueDelete_ flag records
 * whether the download directory still needs cleanup, which OnCompleted does either directly or by
 * scheduling a delayed delete.
 */
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Db.Mappers;
using Scene.Model.Site.Plugins.Win32;
using Scene.Model.Util;
using Scene.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Entities;
using Scene.Model.Values;
using Zalritia.Common.Async;

namespace Scene.Model.Core.Logic
{
	/// <summary>
	/// The string type argument matches what the operation finishes with: the installer path passed
	/// to Succeeded.
	/// </summary>
	public class ClientApplyUpdateLogic : ModelLogicBase<string, IModelLogicHost>
	{
        readonly CClient _client;
        readonly string _downloadDirectory;
        /// <summary>
        /// The download is always written to installer.zip inside the download directory, and
        /// ExtractPackage reopens this same path.
        /// </summary>
        readonly string _packagePath;

        /// <summary>
        /// Error code substituted into the IO error text when the download directory cannot be
        /// cleared before downloading.
        /// </summary>
        const string ErrorIOPrepareDownload = "CU01";
        
        /// <summary>
        /// Holds the stage text shown to callers. It is set by the update check, the download
        /// progress callback and download completion, and exposed through GetService.
        /// </summary>
        readonly Zalritia.Common.Async.SupportStatusMessage _statusMessage = 
                                new Zalritia.Common.Async.SupportStatusMessage();

        /// <summary>
        /// Update-check result, stored through Interlocked.Exchange in the check's completion
        /// handler and read by BeginApplyUpdate for the package URL and length.
        /// </summary>
        ClientCheckUpdateResult _result;
        /// <summary>
        /// True while the download directory still owes cleanup. It is set when execution begins
        /// and cleared once the directory has been deleted or a delayed delete has been registered.
        /// </summary>
        volatile bool queueDelete_ = false;

        public ClientApplyUpdateLogic( IModelLogicHost host, CClient client, 
                                string downloadDirectory, TaskPriority priority ) : base( host, priority )
        {
            _client = client;
            _downloadDirectory = downloadDirectory;
            _packagePath = Path.Combine( downloadDirectory, "installer.zip" );
        }

        /// <summary>
        /// Returns the status message holder for ISupportStatusMessage and defers every other
        /// service type to the base class.
        /// </summary>
        public override object GetService( Type serviceType )
        {
            if ( serviceType == typeof( ISupportStatusMessage ) ) return _statusMessage;
            return base.GetService( serviceType );
        }

        /// <summary>
        /// _current is the latest byte count passed to the download callback, and _total is the
        /// package length reported by the update check.
        /// </summary>
        long _current;
        long _total;

        protected override void OnCompleted()
        {
            if ( queueDelete_ ) {
                try {
                    // Direct deletion is only tried when the status is not Ready. A throwing
                    // delete is swallowed and leaves the flag set, so the fallback below runs.
                    if ( Status != Zalritia.Common.AsyncOperationStatus.Ready ) {
                        RxIOUtil.ForceDeleteDirectory( _downloadDirectory );
                        queueDelete_ = false;
                    }
                }
                catch {
                }
                // When direct deletion was skipped or failed, the delayed-delete registration is
                // queued as a low-priority write. The flag is cleared before queueing.
                if ( queueDelete_ ) {
                    queueDelete_ = false;
                    Host.QueueWrite( registerDeleteDirectory, "ClientApplyUpdateLogic::DeleteDownloadDirectory",
                            Zalritia.Common.TaskPriority.Lower );
                }
            }
            base.OnCompleted();
        }

        protected override void BeginExecute()
        {
            // Marks cleanup as owed from the start, so a failure at any later stage still leaves
            // OnCompleted responsible for the directory.
            queueDelete_ = true;

            var op = _client.CheckUpdate( Priority );
            _statusMessage.StatusMessage = ModelNet40Texts.Model_Client_ApplyUpdate_Status_CheckUpdate;
            SetCurrentOperation( op );
            // Only a successful check continues to the download; other outcomes are not handled in
            // this handler.
            op.Completed += () => {
                    if ( op.Status == AsyncOperationStatus.Succeeded ) {
                        Interlocked.Exchange( ref _result, op.Result );
                        BeginApplyUpdate();
                    }
            };
        }

        /// <summary>
        /// Registers deletion of the download directory as a global delayed task due 30 seconds
        /// from now, inside a database transaction. Any exception returns false, and the
        /// transaction is then disposed without Commit.
        /// </summary>
        private bool registerDeleteDirectory()
        {
            try {
                using ( var tr = BeginTransaction() ) {
                    var t = DbDelayedTask.CreateDeleteDirectory( _downloadDirectory );
                    t.Schedule = DateTime.Now.AddSeconds( 30 );
                    Host.DelayedTask.CreateGlobalDelayedTask( t );
                    tr.Commit();
                }
                return true;
            }
            catch { }
            return false;
        }

        protected void BeginApplyUpdate()
        {
            // A missing result or HasUpdate false means there is nothing to install, which is
            // reported as a failure carrying the already-updated text.
            if ( _result == null || !_result.HasUpdate ) {
                Failed( new ModelException( ModelNet40Texts.Model_Client_ApplyUpdate_Updated ) );
                return;
            }

            if ( _result.PackageUrl == null ) {
                Failed( new ModelException( ModelNet40Texts.Model_Client_ApplyUpdate_Error_NoUpdatePackage ) );
                return;
            }

            // Empties the download directory before downloading so the new package is not mixed
            // with earlier files. An IO failure ends the operation with CU01 in the message.
            try {
                RxIOUtil.ForceDeleteDirectory( _downloadDirectory );
            }
            catch ( Exception ex ) {
                Log.Warn( "Failed to prepare download directory.", ex );
                Failed( new ModelException( RxStringUtil.SafeFormat(
                            ModelNet40Texts.Model_Client_ApplyUpdate_Error_IO, ErrorIOPrepareDownload ), ex ) );
                return;
            }

            _statusMessage.StatusMessage = ModelNet40Texts.Model_Client_ApplyUpdate_Status_Donloading;

            { //  DownloadProgress
                // Resets the progress counters. A package length of zero or less turns off the
                // percentage text in the callback.
                Interlocked.Exchange( ref _current, 0 );
                Interlocked.Exchange( ref _total, _result.PackageLength );
            }

            // The callback receives the byte count downloaded so far. Returning false after
            // calling Canceled stops the download when cancellation is requested.
            var op = Host.ServerAccessor.DownloadFile( _result.PackageUrl,
                    new FileOutputFileRef( _packagePath, true, FileShare.Read ),
                    c => {
                        if ( IsCanceling ) {
                            Canceled();
                            return false;
                        }

                        // Example: with _total 2,000,000 and c 500,000 the progress is 0.25.
                        // Math.Min caps the value at 1.0 if more bytes arrive than were announced.
                        if ( _total > 0 && c > 0 ) {
                            Interlocked.Exchange( ref _current, c );

                            var progress = Math.Min( (double)_current / (double)_total, 1.0 );
                            _statusMessage.StatusMessage = RxStringUtil.SafeFormat(
                                        ModelNet40Texts.Model_Client_ApplyUpdate_Status_DonloadingP, progress );
                        }
                        return true;
                    }, Priority );
            SetCurrentOperation( op );
            // On success the status is forced to 100% before extraction is queued.
            op.Completed += () => {
                if ( op.Status == AsyncOperationStatus.Succeeded ) {
                    _statusMessage.StatusMessage =  RxStringUtil.SafeFormat(
                                    ModelNet40Texts.Model_Client_ApplyUpdate_Status_DonloadingP, 1.0 );
                    BeginExtractPackage();
                }
            };
        }

        protected void BeginExtractPackage()
        {
            // Extraction runs as a queued write task at the operation's priority, not inside the
            // download completion handler.
            QueueWriteVoid( ExtractPackage, "ExtractPackage", Priority );
        }

        protected virtual void ExtractPackage()
        {
            // Checks for cancellation before touching any file.
            if ( IsCanceling ) {
                Canceled();
                return;
            }

            //  パターン１：パッケージとして開き、実行ファイルを取り出す。
            //  パターン２：Shell32 を使い、ファイルを解凍する。

            bool success = false;

            // Default output path. The Shell32 route replaces it with the path of the file it
            // actually extracted.
            string installerPath = Path.Combine( _downloadDirectory, "installer.exe" );

            //  パターン１：パッケージごと
            //========================================
            if ( !success ) {
                try {
                    // An archive that Package.Open rejects throws here. The outer catch logs it
                    // and lets the Shell32 route run.
                    using ( var pkg = Package.Open( _packagePath, FileMode.Open, FileAccess.Read ) ) {
                        try {
                            if ( extractInstallerPackagePrivate( pkg, installerPath ) ) {
                                success = true;
                            }
                            else {
                                Log.Debug( "Failed to find install by Package(Private)" );
                            }
                        }
                        catch ( Exception ex ) {
                            LogUtil.Info( Log, ex, "Unknown error on extracting installer by Package(Private)" );
                        }

                        // The public route is tried only when the reflection route found no .exe
                        // or threw.
                        if ( !success ) {
                            try {
                                if ( extractInstallerPackagePublic( pkg, installerPath ) ) {
                                    success = true;
                                }
                                else {
                                    Log.Debug( "Failed to find install by Package(Public)" );
                                }
                            }
                            catch ( Exception ex ) {
                                LogUtil.Info( Log, ex, "Unknown error on extracting installer by Package(Public)" );
                            }
                        }
                    }
                }
                catch ( Exception ex ) {
                    LogUtil.Warn( Log, ex, "Extract package failed." );
                }
            }

            if ( !success ) {
                //  パターン２：Shell32 を使う
                //  .Net では Decompress を実装していない。ZipImage ネイティブとかいじって
                //  戻り値で通知するしかない。
                //================================================
                try {
                    // Returns the path of the extracted .exe, or null when none was found.
                    string path = Win32ShellApi.UnzipFirstExe( _packagePath, _downloadDirectory );
                    if ( path != null ) {
                        success = true;
                        //  確実に閉じるのを待つ。
                        Thread.Sleep( 500 );
                        installerPath = path;
                    }
                    else {
                        Log.Debug( "Failed to find install by Shell32." );
                    }
                }
                catch ( Exception ex ) {
                    LogUtil.Info( Log, ex, "Unknown error on extracting installer by Shell32." );
                }
            }

            // When the delayed delete is registered, OnCompleted no longer deletes the directory;
            // if registration fails, the flag stays set and OnCompleted handles it.
            if ( success ) {
                if ( registerDeleteDirectory() ) {
                    queueDelete_ = false;
                }
                Succeeded( installerPath );
            }
            else {
                Log.Warn( "No package" );
                Failed( new ModelException( ModelNet40Texts.Model_Client_ApplyUpdate_Error_InvalidPackage ) );
            }
        }

        /// <summary>
        /// Walks the raw zip entries exposed by ZipEntryParser and copies the first entry ending in
        /// .exe (case-insensitive) into outputPath, overwriting any existing file. Returns false
        /// when the parser cannot be created or no entry matches; copy exceptions propagate to
        /// ExtractPackage.
        /// </summary>
        private bool extractInstallerPackagePrivate( Package package, string outputPath )
        {
            var parser = ZipEntryParser.Create( package );
            if ( parser == null )
                return false;
            for ( ;; ) {
                var entry = parser.MoveNext();
                if ( entry == null )
                    break;
                if ( entry.Name.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) ) {
                    var ins = entry.OpenOrNull( FileMode.Open, FileAccess.Read );
                    // An .exe entry whose stream cannot be opened is skipped and the search goes
                    // on to later entries.
                    if ( ins != null ) {
                        try {
                            using ( var fwrt = new FileStream( outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read ) ) {
                                RxIOUtil.CopyTo( ins, fwrt );
                            }
                            return true;
                        }
                        finally {
                            // The entry stream is released whether or not the copy succeeds.
                            RxTypeUtil.SafeDispose( ins );
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses only the public Package API. The first part whose URI local path ends in .exe is
        /// copied to outputPath, and parts without a URI are skipped.
        /// </summary>
        private bool extractInstallerPackagePublic( Package package, string outputPath )
        {
            //  Open XML もどきなので、これだけでも通常の ZIP 操作のように問題無さげ
            //=================================================
            PackagePart part;
            foreach ( var pair in package.GetParts() ) {
                part = pair;
                if ( part.Uri == null )
                    continue;
                string path = part.Uri.LocalPath;
                if ( path == null || !path.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) ) continue;

                using ( var istr = part.GetStream() ) {
                    using ( var fwrt = new FileStream( outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read ) ) {
                        RxIOUtil.CopyTo( istr, fwrt );
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Progress handler with the same steps as the download callback: it requests cancellation
        /// and returns false when canceling, and otherwise records c and updates the percentage
        /// text.
        /// </summary>
        private bool onDownloadProgress( long c )
        {
            if ( IsCanceling ) {
                Canceled();
                return false;
            }
            if ( _total > 0 && c > 0 ) {
                Interlocked.Exchange( ref _current, c );

                var progress = Math.Min( (double)_current / (double)_total, 1.0 );
                _statusMessage.StatusMessage = RxStringUtil.SafeFormat(
                            ModelNet40Texts.Model_Client_ApplyUpdate_Status_DonloadingP, progress );
            }
            return true;
        }

        /// <summary>
        /// Enumerates the raw entries of a ZipPackage through its non-public archive field and
        /// file-info members, located by reflection. Each entry's name is read and its stream
        /// opened through the same reflected members.
        /// </summary>
        private class ZipEntryParser
        {
            const BindingFlags PrivateFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            static FieldInfo ZipPackage_zipArchive;
            static MethodInfo ZipArchive_GetFile;
            static MethodInfo ZipArchive_GetFiles;

            static PropertyInfo ZipFileInfo_Name;
            static MethodInfo ZipFileInfo_GetStream;

            static bool Initialized = false;

            /// <summary>
            /// Every member is looked up once. Any missing member returns early and leaves
            /// Initialized false, so Create returns null and the caller falls back to other routes.
            /// </summary>
            static ZipEntryParser()
            {
                //  WPF CQ #706489 で対応済 で、.Net 4.5 では問題がなくなっているのに .Net 4.0 が
                //  修正されていない。
                //  そこで既存コードを解析して CopyStream の分だけ抜き出す。
                //================================================
                try {
                    ZipPackage_zipArchive = typeof( ZipPackage ).GetField( "_zipArchive", PrivateFlags );
                    if ( ZipPackage_zipArchive == null ) return;

                    var zipArchive_type = ZipPackage_zipArchive.FieldType;

                    ZipArchive_GetFiles = zipArchive_type
                                    .GetMethod( "GetFiles", PrivateFlags, null, Type.EmptyTypes, null );
                    if ( ZipArchive_GetFiles == null ) return;

                    // GetFile(string) is never invoked. Its return type is only used to find the
                    // file-info type that carries Name and GetStream.
                    ZipArchive_GetFile = zipArchive_type
                                    .GetMethod( "GetFile", PrivateFlags, null, new Type[] { typeof( string ) }, null );
                    if ( ZipArchive_GetFile == null ) return;

                    var zipFileInfo_type = ZipArchive_GetFile.ReturnType;

                    ZipFileInfo_Name = zipFileInfo_type
                                    .GetProperty( "Name", PrivateFlags );
                    if ( ZipFileInfo_Name == null ) return;

                    ZipFileInfo_GetStream = zipFileInfo_type
                                    .GetMethod( "GetStream", PrivateFlags, null, new Type[] { typeof( FileMode ), typeof( FileAccess ) }, null );
                    if ( ZipFileInfo_GetStream == null ) return;

                    Initialized = true;
                }
                catch {
                }
            }

            /// <summary>
            /// Returns null when the reflection setup failed, when the package is not a ZipPackage,
            /// or when reading the archive's file list throws or yields null.
            /// </summary>
            public static ZipEntryParser Create( Package pkg )
            {
                if ( !Initialized )
                    return null;

                var zipPackage = pkg as ZipPackage;
                if ( zipPackage == null )
                    return null;
                System.Collections.IEnumerable entries = null;
                try {
                    var archive_inst = ZipPackage_zipArchive.GetValue( zipPackage );
                    entries = (System.Collections.IEnumerable)ZipArchive_GetFiles.Invoke( archive_inst, null );
                }
                catch {
                }
                if ( entries == null )
                    return null;
                return new ZipEntryParser( entries );
            }

            readonly System.Collections.IEnumerator _entries;

            public ZipEntryParser( System.Collections.IEnumerable entries )
            {
                _entries = entries.GetEnumerator();
            }

            /// <summary>
            /// Advances the enumerator and returns the next entry whose Name reads as a string,
            /// skipping entries that throw or lack a name. Returns null once the list is exhausted.
            /// </summary>
            public Entry MoveNext()
            {
                while ( _entries.MoveNext() ) {
                    try {
                        var entry = _entries.Current;
                        var name = ZipFileInfo_Name.GetValue( entry, null ) as string;
                        if ( name != null )
                            return new Entry( entry, name );
                    }
                    catch {
                    }
                }
                return null;
            }

            public class Entry
            {
                readonly object _entry;

                public string Name { get; private set; }

                public Entry( object entry, string name )
                {
                    _entry = entry;
                    Name = name;
                }

                /// <summary>
                /// Invokes the entry's GetStream with the given mode and access. Any exception
                /// yields null, and the caller owns and disposes the returned stream.
                /// </summary>
                public Stream OpenOrNull( FileMode mode, FileAccess access )
                {
                    try {
                        return (Stream)ZipFileInfo_GetStream.Invoke( _entry, new object[] { mode, access } );
                    }
                    catch {
                    }
                    return null;
                }
            }
        }
    }
}
