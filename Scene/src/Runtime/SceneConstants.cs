namespace Scene.Runtime
{
	static class SceneConstants
	{
		/// <summary>Scene の既定のサーバー URL。</summary>
		public const string DefaultApiUrl = "https://app.service.example/rest/1";

		/// <summary>Scene サーバーが返却するリダイレクト URL。</summary>
		public const string RedirectUrl = "https://go.service.example/1/";


		/// <summary>パラメータ。データフォルダパスを設定。</summary>
		internal const string StartupArgDataDirectory = "/data:";

		/// <summary>パラメータ。自動起動を指示。</summary>
		internal const string StartupArgLaunchAuto = "/l:auto";

		/// <summary>パラメータ。即座に終了。</summary>
		internal const string StartupArgExit = "/exit";


		/// <summary>製品バリアント (完全名)</summary>
		internal const string ProductVariant = "Scene Connect";

		/// <summary>サーバーの DB へ記録するライセンサー識別子</summary>
		internal const string ServerLicenseeType = null;

		/// <summary>サーバーの DB へ記録するライセンサー識別子 (短縮名)</summary>
		internal const string ServerLicenseeTypeShort = null;


		/// <summary>Windows レジストリの値名。</summary>
		internal const string InstallIdRegValueName = "InstallId";



		/// <summary>初期セットアップ (InitialSetup) のフローを決定する。</summary>
		internal const InitialFlowType InitialFlow =
			InitialFlowType.QrCode;


		/// <summary>
		/// InitialFlow で指定されたフローの RequestInstallApID 時に en 情報を送るか否か
		/// </summary>
		internal static bool ShouldRegisterLicenseeOnRequestInstall(this InitialFlowType flow)
		{
			// While ServerLicenseeType is null or empty this always returns false, whatever the
			// flow, so no licensee information is sent on install requests.
			if (string.IsNullOrEmpty(ServerLicenseeType))
				return false;

			// Only the QrCode flow registers the licensee; add a case here for any new flow that
			// should send it too.
			switch (flow)
			{
				case InitialFlowType.QrCode: return true;
				default: return false;
			}
		}
		
	}
}
