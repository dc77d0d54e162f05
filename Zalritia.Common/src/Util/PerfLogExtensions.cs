namespace Zalritia.Common.Util
{
    /// <summary>
    /// パフォーマンスロガーのインターフェイスの拡張メソッドです。
    /// </summary>
    public static class PerfLogExtensions
    {
        /// <summary>
        /// 途中経過ログを記録します。
        /// </summary>
        /// <param name="ctr">パフォーマンスロガーです。</param>
        public static void Step(this IPerfLog ctr)
        {
            // An empty format leaves only the timing text in the entry.
            ctr.Step(string.Empty);
        }

        /// <summary>
        /// 終了ログを記録します。
        /// </summary>
        /// <param name="ctr">パフォーマンスロガーです。</param>
        public static void End(this IPerfLog ctr)
        {
            // Same as calling End with an empty format; on a LogLog it has the effect of Dispose.
            ctr.End(string.Empty);
        }
    }
}
