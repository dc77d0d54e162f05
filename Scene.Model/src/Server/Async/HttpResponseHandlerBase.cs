/*
 * Base for handlers that turn an HttpWebResponse into a typed result. The public GetResult opens
 * the body stream and swaps in a gzip decoder when the Content-Encoding is gzip. It then passes
 * the stream and a length hint to the subclass's abstract GetResult, and disposes the stream
 * afterwards.
 */
using System;
using System.IO;
using System.Net;
using Zalritia.Common.Util;

namespace Scene.Model.Server.Async
{
	/// <summary>
	/// 汎用のレスポンスハンドラ。
	/// </summary>
	/// <typeparam name="T">返すデータ型</typeparam>
	public abstract class HttpResponseHandlerBase<T> : IHttpResponseHandler
	{
		/// <summary>
		/// HTTPレスポンスからリクエスト結果を読み取る。
		/// </summary>
		/// <param name="response">レスポンス</param>
		/// <param name="stream">レスポンスストリーム</param>
		/// <param name="contentLengthHint">HTTPレスポンスに指定されているコンテント長</param>
		/// <returns>読み取った値</returns>
		protected abstract T GetResult(HttpWebResponse response, Stream stream, long contentLengthHint);

		/// <summary>
		/// The interface call returns the same typed result, boxed as object.
		/// </summary>
		object IHttpResponseHandler.GetResult(HttpWebResponse response)
		{
			return GetResult(response);
		}

		/// <summary>
		/// HTTPレスポンスからリクエスト結果を読み取る。
		/// </summary>
		/// <param name="response">レスポンス</param>
		/// <returns>読み取った値</returns>
		public virtual T GetResult(HttpWebResponse response)
		{
			var stream = response.GetResponseStream();
			try
			{
				var contentEncoding = FrameworkBridge.GetContentEncoding(response);

				// -1 means the length is unknown. Gzip bodies keep -1 because the header counts
				// compressed bytes.
				long contentLengthHint = -1;
				// 解凍済みの場合、HTTPレスポンスに指定されているコンテント長は無視する
				if ("gzip".Equals(contentEncoding, StringComparison.OrdinalIgnoreCase))
				{
					stream = FrameworkBridge.GetGZipInputStream(stream, false);
				}
				else
				{
					try
					{
						contentLengthHint = response.ContentLength;
					}
					catch { } // 取得できないなら使わない
				}

				return GetResult(response, stream, contentLengthHint);
			}
			finally
			{
				RxTypeUtil.SafeDispose(stream);
			}
		}
	}
}
