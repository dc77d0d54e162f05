using System.Collections.Generic;

namespace Scene.Model.Server.Async
{
	/// <summary>
	/// POST要求ハンドラ。
	/// 要求にはキー/値形式のパラメータをクエリ文字列として指定できる。
	/// その性質上、IO.Streamを使用しない要求のみが対象。
	/// "/foo?q1=v1"のような、uriにクエリが入っている場合は使用できない。
	/// </summary>
	public class PostRequestHandler : FormUrlencodedRequestHandler
	{
		/// <summary>
		/// 初期化。
		/// </summary>
		/// <param name="parameters">クエリ文字列(puts=http%3A%2F%2F~%3Fq%3Dfoo&v=bar等)に指定するパラメータ。クエリ文字列と同じ値で、KeyValuePairで順番を担保する。</param>
		public PostRequestHandler(ICollection<KeyValuePair<string, string>> parameters) : base(parameters) { }
		/// <summary>
		/// HTTPメソッドを取得する。
		/// </summary>
		protected override string Method { get { return "POST"; } }
	}
}
