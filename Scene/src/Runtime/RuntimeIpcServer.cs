/*
 * Keeps one running instance per application directory and per computer, and carries commands
 * between instances over named pipes. Prepare tries to own a pipe that allows a single server
 * instance. If another process already owns it, OnAlreadyRunning connects to that process as a
 * client instead, and Prepare returns false. The owning process calls BeginListen, and each
 * connection then runs OnConnected on the thread pool: it reads NUL-terminated
 * "COMMAND:parameters" messages in UTF-8, dispatches them through OnCommand, disconnects and
 * listens again. _serverPipe and _async are shared between these steps under lock(this), and
 * LocalServer adds named restart and exit events to coordinate shutdown and restart between
 * processes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Util;
using Scene.Resources;

namespace Scene.Runtime
{
    /// <summary>
    /// 多重起動抑止と相互IPC
    /// </summary>
    /// <remarks>
    /// <para>
    /// ローカルサーバー インスタンス起動ディレクトリ単位で相互IPCサーバーとして起動する。
    /// グローバルサーバー グローバルで１つだけIPCサーバーとして起動する。
    /// </para>
    /// <para>
    /// ローカルサーバーは、最大１つ＝・一つのインスタンス起動ディレクトリで起動できない。
    /// グローバルサーバーは、最大１つ＝・１台のコンピュータで起動できない。
    /// </para>
    /// <para>
    /// クライアントからの相互IPC処理は、先ずローカルサーバーに通信し、エラーの場合はグローバルサーバーに通信する
    /// </para>
    /// </remarks>
    public abstract class RuntimeIpcServer : IDisposable
    {
        //================================================================================
        // 定数

        private const string PipeSuffix = "!app";

        //================================================================================
        // フィールド

        private readonly CoreRuntime _runtime;

        /// <summary>
        /// Root for every kernel name this server uses: the pipe is the root plus "!app", and
        /// LocalServer adds "!restart" and "!exit" for its events.
        /// </summary>
        private readonly string _nameRoot;
        private readonly string _pipeName;

        /// <summary>
        /// Server pipe owned once Prepare adopts it; null before that and after Dispose, and
        /// swapped with Interlocked so only one caller disposes a given pipe.
        /// </summary>
        private NamedPipeServerStream _serverPipe;
        /// <summary>
        /// Pending BeginWaitForConnection result; non-null means a wait is outstanding. It is set
        /// and cleared only under lock(this).
        /// </summary>
        private IAsyncResult _async;

        private ILogger _log;

        //================================================================================
        // プロパティ

        /// <summary>
        /// ロガー
        /// </summary>
        protected ILogger Log
        {
            get
            {
                // Lazy creation without a lock: when two threads race, CompareExchange keeps the
                // first stored logger, and the losing thread returns that one instead of its own.
                ILogger log = _log;
                if (log == null)
                {
                    log = LoggerFactory.GetLogger(GetType());
                    ILogger existing = Interlocked.CompareExchange(ref _log, log, null);
                    if (existing != null)
                    {
                        log = existing;
                    }
                }
                return log;
            }
        }

        /// <summary>
        /// 名前付きパイプ情報を取得する。
        /// </summary>
        protected string PipeName
        {
            get
            {
                return _pipeName;
            }
        }

        //================================================================================
        // コンストラクタ

        public RuntimeIpcServer(CoreRuntime runtime, string nameRoot)
        {
            _runtime = runtime;
            _nameRoot = nameRoot;
            // For example, the root "SCENE_CONNECT" gives the pipe name "SCENE_CONNECT!app".
            _pipeName = nameRoot + PipeSuffix;
        }

        //================================================================================
        // 初期化インターフェース

        public bool Prepare()
        {
            // Holds a created pipe until it is adopted; the finally block disposes it if it was
            // never adopted, for example when OnExclusive returns false.
            NamedPipeServerStream pipe = null;
            try
            {
                // At most three attempts. The loop repeats only when OnAlreadyRunning fails with a
                // non-UserException; every other path returns, throws or breaks.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        //サーバーを作る
                        pipe = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        // False means this process must not run, so the new pipe is released by
                        // finally and Prepare returns false.
                        if (!OnExclusive())
                        {
                            return false;
                        }
                        break;
                    }
                    catch (IOException ex)
                    {
                        //既存のパイプサーバーが起動中である場合、この例外になるはず。
                        Log.Info("Failed to create named pipe(server), maybe another instance is running. cause={0}", ex.Message);
                        // With maxNumberOfServerInstances 1, creating the pipe fails while another
                        // process owns the name, so the running process is contacted instead. A
                        // normal return from OnAlreadyRunning makes Prepare return false.
                        try
                        {
                            OnAlreadyRunning();
                            return false;
                        }
                        catch (UserException ex2)
                        {
                            //BEWARE
                            //  正規処理である UserException は素直に通知する。
                            Log.Info("OnAlreadyRunning handled retry={0}, cause={1}", i + 1, ex2.Message);
                            // UserException carries a message meant for the user, so it leaves
                            // Prepare unchanged.
                            throw;
                        }
                        catch (Exception ex2)
                        {
                            //BEWARE
                            //  二重起動確認中にエラーは無視するが本来は有り得ない。
                            LogUtil.Info(Log, ex2, "OnAlreadyRunning : unhandled.");
                        }
                    }
                    catch (UserException ex)
                    {
                        //BEWARE
                        //  正規処理である UserException は素直に通知する。
                        Log.Info("Prepare handled retry={0}, cause={1}", i + 1, ex.Message);
                        // A UserException thrown by OnExclusive also leaves Prepare.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // If the constructor threw, pipe is still null and Prepare returns true
                        // without a server, so BeginListen does nothing. If OnExclusive threw, the
                        // created pipe is adopted below.
                        LogUtil.Warn(Log, ex, "Failed to create named pipe(server).");
                        break;
                    }
                }
                // Also reached after three failed OnAlreadyRunning attempts, in which case pipe is
                // null and Prepare still returns true.
                if (pipe != null)
                {
                    //ローカルアプリケーションとして起動した
                    NamedPipeServerStream old = Interlocked.Exchange(ref _serverPipe, pipe);
                    // Cleared so that finally does not dispose the pipe just adopted; the replaced
                    // pipe from an earlier Prepare call is disposed instead.
                    pipe = null;
                    old.SafeDispose();
                }
                return true;
            }
            finally
            {
                // Releases a pipe that was created but not adopted.
                pipe.SafeDispose();
            }
        }

        /// <summary>
        /// Called just after this process obtained the pipe; returning false makes Prepare release
        /// it and return false.
        /// </summary>
        protected abstract bool OnExclusive();

        /// <summary>
        /// Called when another process holds the pipe. A UserException leaves Prepare; any other
        /// exception is logged and Prepare tries again.
        /// </summary>
        protected abstract void OnAlreadyRunning();

        public virtual void Dispose()
        {
            // Exchange hands the pipe to one caller only; afterwards BeginListen and OnConnected
            // see null and stop.
            var pipe = Interlocked.Exchange(ref _serverPipe, null);
            if (pipe != null)
            {
                pipe.SafeDispose();
            }
        }

        public void BeginListen()
        {
            // The same lock object is used by OnConnected and by LocalServer's exit-event
            // handling.
            lock (this)
            {
                if (_serverPipe == null) return;
                // Only one connection wait may be outstanding at a time.
                if (_async != null) return;
                // OnConnected runs on the thread pool: a client already waiting completes the wait
                // inline, before _async is set, and OnConnected would then find no wait to end.
                _async = _serverPipe.BeginWaitForConnection(ar => ThreadPool.QueueUserWorkItem(OnConnected), null);
            }
        }

        /// <summary>
        /// Takes the pending wait, completes it, and serves commands until the session ends. It
        /// then disconnects and listens again, so connections are served one after another.
        /// </summary>
        public void OnConnected(object ignore)
        {
            NamedPipeServerStream pipe;
            IAsyncResult async;
            lock (this)
            {
                pipe = _serverPipe;
                if (pipe == null) return;
                async = _async;
                _async = null;
                // With no wait pending it returns without listening again.
                if (async is null) return;
            }
            try
            {
                pipe.EndWaitForConnection(async);
                bool hasMore = true;
                // The session ends at end of stream, on an empty message or one without a colon,
                // or when OnCommand returns false.
                while (hasMore)
                {
                    string commandRecv;
                    string parameters;
                    hasMore = RecvCommand(pipe, out commandRecv, out parameters);
                    // A message such as ":x" yields an empty command and is skipped without
                    // dispatch.
                    if (!string.IsNullOrEmpty(commandRecv))
                    {
                        if (!OnCommand(pipe, commandRecv, parameters)) hasMore = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Warn(Log, ex, "Reading request from client failed.");
            }
            finally
            {
                try
                {
                    // Disconnecting lets the same server pipe accept the next client.
                    pipe.Disconnect();
                }
                catch (Exception ex)
                {
                    LogUtil.Warn(Log, ex, "Disconnect pipe failed.");
                }
            }
            // Re-armed after every connection, failed ones included; it does nothing if Dispose
            // ran meanwhile.
            BeginListen();
        }

        protected virtual bool OnCommand(PipeStream pipe, string command, string parameters)
        {
            // OnConnected keeps reading while this returns true. OK, NG, ACTIVATE and INFO set it
            // to true; an unknown command returns false and ends the session.
            bool exit = false;
            switch (command)
            {
                case Commands.OK:
                case Commands.NG:
                    exit = true;
                    break;
                case Commands.Activate:
                    {
                        _runtime.ActivateApplication();
                        // A client that sent ACTIVATE may already have closed without reading a
                        // reply, so the OK is written only while it is still connected.
                        if (pipe.IsConnected)
                        {
                            SendCommand(pipe, Commands.OK, null);
                        }
                        exit = true;
                        break;
                    }
                case Commands.Info:
                    {
                        var info = new AppInfo();
                        info.Name = _runtime.ApplicationName;
                        info.ProductVariant = _runtime.Constants.ProductVariant;
                        // The reply is "OK:" followed by the JSON of the name and product variant,
                        // which GetInfo parses.
                        SendCommand(pipe, Commands.OK, ModelUtil.ToJson(info));
                        exit = true;
                        break;
                    }
                default:
                    {
                        Log.Warn("Unknown inter application command.{0}:{1}", command, parameters);
                        break;
                    }
            }
            return exit;
        }

        /// <summary>
        /// Client side of INFO: it sends the request and reads one reply. It returns null unless
        /// the reply is OK with a non-empty name; for example, "OK:{\"name\":\"X\"}" gives Name
        /// "X".
        /// </summary>
        protected AppInfo GetInfo(PipeStream pipe)
        {
            SendCommand(pipe, Commands.Info, null);
            string command;
            string parameters;
            RecvCommand(pipe, out command, out parameters);
            if (Commands.OK.Equals(command))
            {
                AppInfo info = ModelUtil.FromJson<AppInfo>(parameters);
                if (info == null || string.IsNullOrEmpty(info.Name)) return null;
                return info;
            }
            return null;
        }

        //================================================================================
        // 相互IPC

        protected virtual void SendCommand(PipeStream pipe, string command, string parameters)
        {
            // Null parameters concatenate as empty, so ACTIVATE goes out as "ACTIVATE:" plus the
            // NUL terminator; RecvCommand turns the empty part back into null.
            string sender = command + ":" + parameters;
            Log.Debug("Send:{0}", sender);

            // The NUL byte ends the message; UTF-8 produces a zero byte only for U+0000, so
            // parameters containing that character would split the message.
            sender += '\0';
            byte[] bytes = RxStringUtil.UTF8NoBOM.GetBytes(sender);
            pipe.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one byte at a time up to a NUL or end of stream. It returns false only at end of
        /// stream, with message holding whatever bytes came before.
        /// </summary>
        protected virtual bool ReadRaw(PipeStream pipe, out string message)
        {
            bool eof = false;
            MemoryStream work = new MemoryStream(1024);
            while (true)
            {
                int c = pipe.ReadByte();
                // ReadByte returns -1 when the peer has closed the pipe.
                if (c == -1)
                {
                    //クライアント側が異常終了した。
                    Log.Info("EOF and exit. {}", _nameRoot);
                    eof = true;
                    break;
                }
                if (c == 0)
                {
                    //NULで終了
                    break;
                }
                work.WriteByte((byte)c);
            }
            var bytes = work.ToArray();
            // No bytes before the terminator or end of stream gives an empty message, which
            // RecvCommand treats as the end of the session.
            if (bytes.Length == 0)
            {
                message = string.Empty;
            }
            else
            {
                message = RxStringUtil.UTF8NoBOM.GetString(bytes, 0, bytes.Length);
            }
            return !eof;
        }

        /// <summary>
        /// Splits at the first colon, so "OK:a:b" gives command "OK" and parameters "a:b". It
        /// returns false for an empty message or one without a colon even if the stream is still
        /// open; otherwise it returns ReadRaw's result.
        /// </summary>
        protected bool RecvCommand(PipeStream stream, out string command, out string parameters)
        {
            command = null;
            parameters = null;
            string message;
            bool continueFlag = ReadRaw(stream, out message);
            if (string.IsNullOrEmpty(message)) return false;
            int index = message.IndexOf(':');
            if (index < 0)
            {
                Log.Warn("Unknown command={0}", message);
                return false;
            }
            command = message.Substring(0, index);
            parameters = message.Substring(index + 1);
            if (parameters.Length == 0) parameters = null;
            return continueFlag;
        }

        //================================================================================
        // パイプ内部クラス

        /// <summary>
        /// パイプ情報
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class AppInfo
        {
            /// <summary>
            /// アプリケーション名を取得・設定する。
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// プロダクトバリエーションを取得・設定する。
            /// </summary>
            [JsonProperty("productVariant")]
            public string ProductVariant { get; set; }
        }

        //================================================================================
        // ローカルサーバー

        /// <summary>
        /// インスタンス起動ディレクトリごとに作られる相互IPCサーバー
        /// </summary>
        public class LocalServer : RuntimeIpcServer
        {
            /// <summary>
            /// Named exit event created by HandleExit and held until BeginShutdown takes it, or
            /// until Dispose sets and releases it.
            /// </summary>
            private EventWaitHandle _exitEvent;
            private const string RestartEventSuffix = "!restart";
            private const string ExitEventSuffix = "!exit";

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public LocalServer(CoreRuntime runtime) : base(runtime, toRootName(runtime.ApplicationDirectory))
            {
            }

            /// <summary>
            /// For example, "c:\app" becomes "SCENE_L_C_/APP". Upper-casing maps case variants of
            /// one directory to the same name, and the backslash is replaced because it is reserved
            /// in kernel object names.
            /// </summary>
            private static string toRootName(string applicationDirectory)
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append("SCENE_L_");
                sb.Append(applicationDirectory.ToUpperInvariant());
                sb.Replace(':', '_');
                sb.Replace('\\', '/');
                return sb.ToString();
            }

            //============================================================
            // 同期

            /// <summary>
            /// 終了イベントを取得する。
            /// </summary>
            public EventWaitHandle BeginShutdown()
            {
                // Takes ownership of the exit event held since HandleExit, or opens or creates it
                // by name; the caller owns the returned handle, and Dispose will no longer set it.
                EventWaitHandle exitEvent;
                lock (this)
                {
                    exitEvent = _exitEvent;
                    _exitEvent = null;
                }
                if (exitEvent is null)
                {
                    var name = _nameRoot + ExitEventSuffix;
                    exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, name);
                }
                return exitEvent;
            }

            /// <summary>
            /// Sets the exit event before releasing it, which wakes a process waiting on that event
            /// in OnAlreadyRunning.
            /// </summary>
            public override void Dispose()
            {
                EventWaitHandle exitEvent;
                lock (this)
                {
                    exitEvent = _exitEvent;
                    _exitEvent = null;
                }
                if (exitEvent != null)
                {
                    try
                    {
                        exitEvent.Set();
                    }
                    catch
                    {
                        //無視
                    }
                    exitEvent.SafeDispose();
                }

                base.Dispose();
            }

            /// <summary>
            /// When an exit is requested, this process returns false, so Prepare does not let it
            /// run as the server.
            /// </summary>
            protected override bool OnExclusive()
            {
                //終了要求中なら再起動要求してはいけない。
                if (_runtime.IsExitApplicationRequest) return false;
                var name = _nameRoot + RestartEventSuffix;
                bool exist;
                // The out value is true when the event was newly created. If it already existed,
                // because GetRestartWaitHandle holds it in some process, it is set to signal that
                // waiter; a newly created event is simply closed again.
                using (EventWaitHandle restartEvent = new EventWaitHandle(false, EventResetMode.ManualReset, name, out exist))
                {
                    //BEWARE
                    //  exist:true の場合は、同名イベントを作ったのではなく、同名イベントを見つけた場合となる。
                    //  自プロセスが該当イベントを維持していることに注意。
                    if (!exist)
                    {
                        restartEvent.Set();
                    }
                }
                return true;
            }

            /// <summary>
            /// Opens or creates the restart event and returns it to the caller, who owns it. While
            /// it stays open, the next process to obtain the pipe finds it existing and sets it.
            /// </summary>
            public WaitHandle GetRestartWaitHandle()
            {
                var name = _nameRoot + RestartEventSuffix;
                return new EventWaitHandle(false, EventResetMode.ManualReset, name);
            }


            /// <summary>
            /// Runs in a second process for the same directory. Failing to connect within 2000 ms
            /// throws, which Prepare logs before trying again.
            /// </summary>
            protected override void OnAlreadyRunning()
            {
                string restartRequestEventName = null;
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(2000); //ms 2s

                    if (_runtime.IsExitApplicationRequest)
                    {
                        // The owner answers EXIT with OK and the name of its exit event.
                        SendCommand(pipe, Commands.Exit, null);
                        string commandRecv;
                        string parameters;
                        RecvCommand(pipe, out commandRecv, out parameters);
                        if (Commands.OK.Equals(commandRecv))
                        {
                            restartRequestEventName = parameters;
                        }
                    }
                    else
                    {
                        // No reply is read; the pipe is closed as soon as the command is written.
                        SendCommand(pipe, Commands.Activate, null);
                    }
                }

                //指定された再起動要求を待つ
                if (restartRequestEventName != null)
                {
                    bool exist;
                    // The out value is true when the event was newly created. It is false when the
                    // exiting process already holds the event, and only then does this process
                    // wait for it.
                    using (EventWaitHandle restartEvent = new EventWaitHandle(false, EventResetMode.ManualReset, restartRequestEventName, out exist))
                    {
                        //BEWARE
                        //  exist:true の場合は、同名イベントを作ったのではなく、同名イベントを見つけた場合となる。
                        //  自プロセスが該当イベントを維持していることに注意。
                        if (!exist)
                        {
                            // Waits at most 10,000 ms; the outcome is ignored either way.
                            restartEvent.WaitOne(10000);
                        }
                    }
                }
            }

            protected override bool OnCommand(PipeStream pipe, string command, string parameters)
            {
                // After EXIT the session ends, because false stops OnConnected's read loop.
                if (Commands.Exit.Equals(command))
                {
                    HandleExit(pipe);
                    return false;
                }
                return base.OnCommand(pipe, command, parameters);
            }

            /// <summary>
            /// The exit event is created before the reply, so the client finds it existing when it
            /// opens the name. The reply names the event, and then shutdown starts; GlobalServer
            /// routes EXIT here as well.
            /// </summary>
            internal void HandleExit(PipeStream pipe)
            {
                var exitEventName = _nameRoot + ExitEventSuffix;
                lock (this)
                {
                    if (_exitEvent == null)
                    {
                        _exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, exitEventName);
                    }
                }
                SendCommand(pipe, Commands.OK, exitEventName);
                _runtime.ShutdownApplication();
            }
        }

        //================================================================================
        // グローバルサーバー

        /// <summary>
        /// コンピュータごとに一つだけ作られる相互IPCサーバー
        /// </summary>
        public class GlobalServer : RuntimeIpcServer
        {
            /// <summary>
            /// EXIT arriving on the global pipe is handled by this local server, so the exit event
            /// uses the local name root.
            /// </summary>
            private readonly LocalServer _local;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public GlobalServer(CoreRuntime runtime, LocalServer local) : base(runtime, "SCENE_CONNECT")
            {
                _local = local;
            }

            protected override bool OnExclusive()
            {
                // Owning the global pipe is enough; no event is involved.
                return true;
            }

            protected override void OnAlreadyRunning()
            {
                // An exit request returns normally, so Prepare returns false without any user
                // message.
                if (_runtime.IsExitApplicationRequest) return;

                //UI停止があり得るので最速で通知する。（停止後動けそうだったら出す流れに）
                AppInfo info = null;
                try
                {
                    // 排他モードで起動していないことを確認する。
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(2000); //ms 2s
                        info = GetInfo(pipe);
                    }
                }
                catch
                {
                    //無視
                }

                //別のモードからはExitできないようにする
                string name = info != null ? info.Name : _runtime.ProductFamilyName;
                // Thrown on every path except an exit request; Prepare passes it on to the caller.
                throw new UserException(RxStringUtil.SafeFormat(ModelNet40Texts.Boot_Already_Running, _runtime.ProductFamilyName, name));
            }

            protected override bool OnCommand(PipeStream pipe, string command, string parameters)
            {
                // EXIT is handed to the local server and ends the session; all other commands use
                // the base handling.
                if (Commands.Exit.Equals(command))
                {
                    _local.HandleExit(pipe);
                    return false;
                }
                return base.OnCommand(pipe, command, parameters);
            }
        }

        //================================================================================
        // コマンド定義

        /// <summary>
        /// 定義済みのコマンドを示します。
        /// </summary>
        public static class Commands
        {
            /// <summary>
            /// 起動中のアプリケーションを最前面に移動する
            /// </summary>
            public const string Activate = "ACTIVATE";

            /// <summary>
            /// アプリケーションの終了を要求する
            /// </summary>
            public const string Exit = "EXIT";

            /// <summary>
            /// アプリケーションの状態を問い合わせる
            /// </summary>
            public const string Info = "INFO";

            /// <summary>
            /// 依頼成功
            /// </summary>
            public const string OK = "OK";

            /// <summary>
            /// 依頼失敗（タイムアウトなど）
            /// </summary>
            public const string NG = "NG";
        }
    }
}
