using System.IO;
using System.Net;

namespace Scene.Model.Server.Async
{
	/// <summary>
	/// 削除要求ハンドラ。
	/// </summary>
	public class DeleteRequestHandler : IHttpRequestHandler
	{
		/// <summary>
		/// リクエストの初期化をおこなう。
		/// </summary>
		/// <param name="request">初期化するリクエスト</param>
		public void Initialize(HttpWebRequest request)
		{
			// DELETE sends no body, which is why IsStreamRequired is false and OnStreamReady does
			// nothing.
			request.Method = "DELETE";
		}

		/// <summary>
		/// 要求送信ストリームが必要ならばtrueを返す。
		/// </summary>
		public bool IsStreamRequired { get { return false; } }

		/// <summary>
		/// 要求送信ストリームを取得して処理をおこなう。
		/// </summary>
		/// <param name="request">要求</param>
		/// <param name="stream">要求送信ストリーム</param>
		public void OnStreamReady(HttpWebRequest request, Stream stream)
		{
		}

		/// <summary>
		/// 削除要求ハンドラのインスタンス
		/// </summary>
		public static readonly DeleteRequestHandler Default = new DeleteRequestHandler();
	}
}
