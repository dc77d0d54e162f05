/*
 * A copy of a server context whose values are taken once in the constructor. Later changes to the
 * copy, including a new refresh token, are not written back to the source context.
 */
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Server;

namespace Scene.Model.Core.Logic.Account
{
	public class TempServerContext : IServerContext
	{
		public TempServerContext(IServerContext src)
		{
			UserServerId = src.UserServerId;
			ClientServerId = src.ClientServerId;
			AccessToken = src.AccessToken;
			RefreshToken = src.RefreshToken;
			LanguageCode = src.LanguageCode;
			TimeZoneOffset = src.TimeZoneOffset;
		}

		public string UserServerId { get; set; }
		public string ClientServerId { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public string LanguageCode { get; set; }
		public int TimeZoneOffset { get; set; }

		/// <summary>
		/// Only this copy's field changes, and an operation that has already succeeded is returned,
		/// so callers awaiting it continue at once.
		/// </summary>
		public IRxAsyncOperation SetRefreshToken(string newRefreshToken)
		{
			RefreshToken = newRefreshToken;
			return CompletedOperation<object>.Succeeded(null);
		}
	}
}
