/*
 * Copies an HTTP response body into an output file through a 4096-byte buffer and returns the
 * number of bytes written. An optional callback receives 0 before the file is opened, then the
 * running total after each chunk. If the callback returns false, the copy stops and the count
 * reached so far is returned.
 */
using System;
using System.IO;
using System.Net;
using Scene.Model.Values;
using Scene.Resources;
using Zalritia.Common.Util;

namespace Scene.Model.Server.Async
{
	/// <summary>
	/// ファイルレスポンス要求ハンドラ
	/// </summary>
	public class FileResponseHandler : HttpResponseHandlerBase<long>
	{
		/// <summary>出力先ファイル</summary>
		private readonly IOutputFileRef _output;
		/// <summary>ファイルダウンロードの完了したバイト数が通知される</summary>
		private readonly Func<long, bool> _downloaded;

		/// <summary>
		/// ファイルレスポンス要求ハンドラのインスタンスを構築する
		/// </summary>
		/// <param name="output">出力先ファイル</param>
		/// <param name="downloaded">ファイルダウンロードの完了したバイト数が通知される</param>
		public FileResponseHandler(IOutputFileRef output, Func<long, bool> downloaded)
		{
			_output = output;
			_downloaded = downloaded;
		}

		/// <summary>
		/// HTTPレスポンスからリクエスト結果を読み取る。
		/// </summary>
		/// <param name="response">レスポンス</param>
		/// <param name="src">レスポンスストリーム</param>
		/// <param name="contentLengthHint">HTTPレスポンスに指定されているコンテント長</param>
		/// <returns>読み取った値</returns>
		protected override long GetResult(HttpWebResponse response, Stream src, long contentLengthHint)
		{
			// If the callback returns false here, the method returns 0 before _output.Open runs.
			if (_downloaded != null && !_downloaded(0)) return 0; // ダメならキャンセル

			Stream dest;
			try
			{
				dest = _output.Open(false);
			}
			catch (Exception ex)
			{
				throw new ModelException(ModelTexts.Server_OpenOutputFileFailed, ex);
			}

			long bytes = 0;
			try
			{
				var buffer = new byte[4096];
				while (true)
				{
					var read = src.Read(buffer, 0, buffer.Length);
					if (read <= 0) break;

					bytes += read;
					dest.Write(buffer, 0, read);

					// 今の進捗を知らせて、ダメならキャンセル
					if (_downloaded != null && !_downloaded(bytes)) return bytes;
				}
				// Flush is reached only when a read returns 0. A cancel inside the loop returns
				// without flushing, and the finally block still disposes dest.
				dest.Flush();
			}
			finally
			{
				RxTypeUtil.SafeDispose(dest);
			}

			return bytes;
		}
	}
}
