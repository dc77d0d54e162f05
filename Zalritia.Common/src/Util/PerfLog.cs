/*
 * Measures how long a named operation takes and writes the result to a logger whose category is
 * prefixed with "Performance.". The Debug, Info and Critical factories check that the logger has
 * the matching level enabled. If it does not, they return one shared object that does nothing;
 * otherwise they return a LogLog, which takes its start time from the replaceable Timer. Step and
 * End each read the current tick, swap it into the previous-time field and queue a closure that
 * formats the step time and the total time. Nothing is written until End or Dispose, which writes
 * the initial message and then every queued entry in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Zalritia.Common.Logging;

namespace Zalritia.Common.Util
{
    /// <summary>
    /// パフォーマンス測定ログ ユーティリティです。
    /// </summary>
    public static class PerfLog
    {
        /// <summary>
        /// カウンタです。
        /// </summary>
        public interface ITimer
        {
            /// <summary>
            /// 経過 Tick を取得します。
            /// </summary>
            /// <returns></returns>
            long GetTicks();
        }

        /// <summary>
        /// DateTime.Now.Ticks のタイマです。
        /// </summary>
        private class DateTimeTimer : ITimer
        {
            /// <summary>
            /// Returns local clock time in 100-nanosecond ticks. This matches the 10000 ticks per
            /// millisecond that LogLog divides by, so a replacement timer must count in the same
            /// unit or the printed milliseconds are scaled wrongly.
            /// </summary>
            public long GetTicks()
            {
                // Being wall-clock time, a clock adjustment during a measurement shifts the
                // difference between two readings by the size of the adjustment.
                return DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// タイマです。
        /// </summary>
        static ITimer _timer = new DateTimeTimer();

        /// <summary>
        /// 計測に使うタイマです。
        /// </summary>
        public static ITimer Timer
        {
            get { return _timer; }
            set 
            { 
                // Null is rejected because getTicks calls the current timer on every reading
                // without checking it.
                if (value == null)
                    throw new ArgumentNullException("value");
                // The swap is atomic, but a running LogLog keeps the start and previous ticks it
                // took from the old timer, so its next difference mixes readings from two timers.
                Interlocked.Exchange(ref _timer, value); 
            }
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <param name="message">初期メッセージです。</param>
        /// <param name="args">初期メッセージの書式引数です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Debug(string category, string name, string message, params object[] args)
        {
            // The logger is looked up on each call, and its enabled level decides whether any
            // timing happens at all.
            ILogger logger = getLogger(category);
            // When debug output is off, the shared no-op logger is returned, so neither the
            // initial message nor any step message is ever formatted.
            if (!logger.IsDebugEnabled)
                return Null;

            // The initial message is formatted now, at creation, whereas step and end messages are
            // formatted later, when End runs.
            string initialMessage = null;
            if (message != null)
                initialMessage = RxStringUtil.SafeFormat(message, args);

            // The LogLog constructor reads the timer, so the measurement starts at this call.
            return new LogLog(logger, LogLevel.Debug, name, category, initialMessage);
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Debug(string category, string name)
        {
            // The null message leaves the initial message unset, and End then writes only the
            // queued entries.
            return Debug(category, name, null);
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <param name="message">初期メッセージです。</param>
        /// <param name="args">初期メッセージの書式引数です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Critical(string category, string name, string message, params object[] args)
        {
            ILogger logger = getLogger(category);
            // Critical measurements are gated by the warning level and are later written with
            // Warn, not at a level of their own.
            if (!logger.IsWarnEnabled)
                return Null;

            string initialMessage = null;
            if (message != null)
                initialMessage = RxStringUtil.SafeFormat(message, args);

            // LogLevel.Critical selects the Warn branch in End.
            return new LogLog(logger, LogLevel.Critical, name, category, initialMessage);
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Critical(string category, string name)
        {
            // As with the other short overloads, no initial message is written.
            return Critical(category, name, null);
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <param name="message">初期メッセージです。</param>
        /// <param name="args">初期メッセージの書式引数です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Info(string category, string name, string message, params object[] args)
        {
            ILogger logger = getLogger(category);
            // Info measurements are gated by the info level and are written through the default
            // branch of End.
            if (!logger.IsInfoEnabled)
                return Null;

            string initialMessage = null;
            if (message != null)
                initialMessage = RxStringUtil.SafeFormat(message, args);

            return new LogLog(logger, LogLevel.Info, name, category, initialMessage);
        }

        /// <summary>
        /// 開始/経過/終了ログを発行します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <param name="name">名前です。</param>
        /// <returns>パフォーマンスロガーです。</returns>
        public static IPerfLog Info(string category, string name)
        {
            // Passes null so that no initial message is written.
            return Info(category, name, null);
        }

        /// <summary>
        /// NullObject パターンのパフォーマンスロガーです。
        /// </summary>
        static readonly NullLog Null = new NullLog();

        /// <summary>
        /// カテゴリに基づくロガーを取得します。
        /// </summary>
        /// <param name="category">カテゴリ名です。</param>
        /// <returns>ロガーです。</returns>
        private static ILogger getLogger(string category)
        {
            // A category of "Db", for example, is looked up as "Performance.Db".
            return LoggerFactory.GetLogger("Performance." + category);
        }

        /// <summary>
        /// NullObject パターンのパフォーマンスロガーです。
        /// </summary>
        private class NullLog : IPerfLog
        {
            #region IPerfLog メンバ

            /// <summary>
            /// 経過ログを記録します。【何もしない】
            /// </summary>
            /// <param name="format">書式指定文字列です。</param>
            /// <param name="args">書式指定です。</param>
            public void Step(string format, params object[] args)
            {
            }

            /// <summary>
            /// 終了ログを記録します。【何もしない】
            /// </summary>
            /// <param name="format">書式指定文字列です。</param>
            /// <param name="args">書式指定です。</param>
            public void End(string format, params object[] args)
            {
            }

            #endregion

            #region IDisposable メンバ

            /// <summary>
            /// 終了ログを記録します。【何もしない】
            /// </summary>
            public void Dispose()
            {
            }

            #endregion

            #region IPerfLog メンバ

            /// <summary>
            /// 経過時間の測定を除外します。【何もしない】
            /// </summary>
            public void Skip()
            {
            }

            /// <summary>
            /// 計測を始めた時点まで経過時間を戻します。【何もしない】
            /// </summary>
            public void Reset()
            {
            }

            #endregion
        }

        /// <summary>
        /// <para>ログレベル。</para>
        /// </summary>
        enum LogLevel
        {
            /// <summary>
            /// In End, Debug maps to ILogger.Debug, Critical maps to Warn, and anything else maps
            /// to Info.
            /// </summary>
            Debug,
            Info,
            Critical,
        };

        /// <summary>
        /// Perfomance ログの書き込みに使うクラスです。
        /// </summary>
        private class LogLog : IPerfLog
        {
            #region Field

            /// <summary>
            /// The category and name form the "category-name" prefix of every message.
            /// </summary>
            readonly string _name;
            readonly string _category;
            /// <summary>
            /// _start is the base for the total time and _prev is the base for the next step time;
            /// both are swapped with Interlocked so Step, Skip and Reset can be called from
            /// different threads.
            /// </summary>
            long _start;
            /// <summary>
            /// 記録待ちのログ メッセージを生成する関数の一覧です。
            /// </summary>
            readonly IList<Func<String>> _entries = new List<Func<String>>();
            /// <summary>
            /// 書き込み先のロガーです。
            /// </summary>
            readonly ILogger _log;
            /// <summary>
            /// ログ レベルです。
            /// </summary>
            readonly LogLevel _level;
            /// <summary>
            /// 前回ログ記録時刻です。
            /// </summary>
            long _prev;
            /// <summary>
            /// 初期メッセージです。
            /// </summary>
            string _initialMessage;

            /// <summary>
            /// 1 ミリ秒あたりの tick 数です。
            /// </summary>
            static readonly long Frequency = 10000;
            /// <summary>
            /// 途中経過メッセージの書式文字列。
            /// </summary>
            const string StepFormat = "{0}-{1} -> {2:f2} msec / {3:f2} msec(start):{4}";
            /// <summary>
            /// 終了メッセージの書式文字列。
            /// </summary>
            const string EndFormat = "{0}-{1} End-> {2:f2} msec / {3:f2} msec(start):{4}";

            #endregion

            /// <summary>
            /// <see cref="LogLog"/> クラスの新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="logger">ロガーです。</param>
            /// <param name="level">ログレベルです。</param>
            /// <param name="name">計測名です。</param>
            /// <param name="category">カテゴリ名です。</param>
            /// <param name="initialMessage">初期メッセージです。</param>
            public LogLog(ILogger logger, LogLevel level, string name, string category, string initialMessage)
            {
                // The initial message is kept and written at End, ahead of all the entries.
                _log = logger;
                _level = level;
                _name = name;
                _category = category;
                _initialMessage = initialMessage;
                // _prev and _start begin at the same tick, so the first Step reports the same
                // value for its step time and its total time.
                _prev = _start = getTicks();
            }

            #region IPerfLog メンバ

            /// <summary>
            /// 計測をリセットします。
            /// </summary>
            public void Reset()
            {
                // Queued entries are dropped under the same lock that Step and End use. After a
                // Reset, End writes only what was recorded after it.
                lock (_entries)
                    _entries.Clear();
                var ticks = getTicks();
                // Start and previous are set to one shared reading, so the next step time and
                // total time are again equal.
                Interlocked.Exchange(ref _start, ticks);
                Interlocked.Exchange(ref _prev, ticks);
            }

            /// <summary>
            /// 計測中に発生した中間ログを記録する。
            /// </summary>
            /// <param name="format">書式指定文字列</param>
            /// <param name="args">書式指定文字列の書式指定</param>
            public void Step(string format, params object[] args)
            {
                // The new tick becomes the base for the following Step, and the old one is kept
                // for this entry.
                long now = getTicks();
                // Exchange returns the earlier value and stores the new one in a single operation,
                // so two concurrent Steps cannot both measure from the same previous tick.
                long prev = Interlocked.Exchange(ref _prev, now);

                // Only the ticks, format and args are captured here; the text is built at End. For
                // example, 123456 ticks between readings prints as "12.35 msec".
                Func<string> f = () => formatMessage(" -> ", now, prev, format, args);

                // List<T> is not thread-safe by itself, so every access to _entries goes through
                // this lock.
                lock (_entries)
                    _entries.Add(f);
            }

            /// <summary>
            /// 経過時間の測定を除外する。
            /// </summary>
            public void Skip()
            {
                // Moving the previous tick to now leaves the time since the last Step out of the
                // next step time; the total time still includes it.
                Interlocked.Exchange(ref _prev, getTicks());
            }

            #endregion

            /// <summary>
            /// ストップ ウォッチの現在の時刻を tick 単位で取得する。
            /// </summary>
            /// <returns>取得した時刻</returns>
            static long getTicks()
            {
                // Reads the static timer on every call, so a timer assigned later takes effect on
                // the next reading.
                return _timer.GetTicks();
            }

            #region IPerfLog メンバ

            /// <summary>
            /// 計測終了を通知する。
            /// </summary>
            /// <param name="format">終了ログの書式文字列。</param>
            /// <param name="args">終了ログのの書式引数。</param>
            public void End(string format, params object[] args)
            {
                // End records its own entry the same way Step does, using the " End-> " separator.
                long now = getTicks();
                long prev = Interlocked.Exchange(ref _prev, now);

                Func<String> f = () => formatMessage(" End-> ", now, prev, format, args);
                Func<String>[] e;
                // The entries are copied to an array under the lock, and the closures are run
                // outside it, so formatting and logging do not hold the lock.
                lock (_entries)
                {
                    _entries.Add(f);
                    // End leaves _entries in place; only Reset empties it, so a later End writes
                    // the earlier entries again followed by its own.
                    e = _entries.ToArray();
                }

                // The initial message, when present, always comes first, followed by the entries
                // in the order they were recorded.
                switch (_level)
                {
                    case LogLevel.Debug:
                        if (_initialMessage != null)
                            _log.Debug(_initialMessage);
                        foreach (var func in e)
                            _log.Debug(func());
                        break;

                    case LogLevel.Critical:
                        if (_initialMessage != null)
                            _log.Warn(_initialMessage);
                        foreach (var func in e)
                            _log.Warn(func());
                        break;

                    default:
                        if (_initialMessage != null)
                            _log.Info(_initialMessage);
                        foreach (var func in e)
                            _log.Info(func());
                        break;
                }
            }

            #endregion

            #region IDisposable メンバ

            /// <summary>
            /// Endメソッドを呼び出します。
            /// </summary>
            public void Dispose()
            {
                // A using block therefore ends with an end entry that has no text after
                // "(start):".
                End(string.Empty);
            }

            #endregion

            /// <summary>
            /// ログのメッセージ部分を整形します。
            /// </summary>
            /// <param name="sep">セパレータです。</param>
            /// <param name="now">現在時刻のティック数です。</param>
            /// <param name="prev">直前の時刻のティック数です。</param>
            /// <param name="format">書式指定文字列。</param>
            /// <param name="args">書式指定。</param>
            /// <returns>整形したログ文字列。</returns>
            private string formatMessage(string sep, long now, long prev, string format, object[] args)
            {
                // The layout is "category-name<sep><step> msec / <total> msec(start):<text>". For
                // example, "Db-Query -> 12.35 msec / 40.00 msec(start):rows=3".
                var sb = new StringBuilder();
                sb.Append(_category).Append('-').Append(_name).Append(sep);
                // Ticks are divided as a double by 10000 per millisecond and printed with two
                // decimals in the invariant culture, so the decimal point does not depend on the
                // thread's culture.
                sb.Append(((now - prev) / (double)Frequency).ToString("f2", CultureInfo.InvariantCulture));
                sb.Append(" msec / ");
                // The total time is measured against _start as it stands when End formats the
                // entry, not when Step was called.
                sb.Append(((now - _start) / (double)Frequency).ToString("f2", CultureInfo.InvariantCulture));
                sb.Append(" msec(start):");
                // A null or empty format adds nothing after "(start):", and the args are not used.
                if (string.IsNullOrEmpty(format) == false)
                {
                    try
                    {
                        // If the format string and args do not match and AppendFormat throws, the
                        // text is produced by SafeFormat instead.
                        sb.AppendFormat(format, args);
                    }
                    catch
                    {
                        sb.Append(RxStringUtil.SafeFormat(format, args));
                    }
                }
                return sb.ToString();
            }
        }
    }
}
