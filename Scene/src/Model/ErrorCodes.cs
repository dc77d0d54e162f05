namespace Scene.Model {
    /// <summary>
    /// エラーコードの CentCode プレフィックスはフロントエンドサーバの値（/Server/Scene/Bs/Error.php）を引き継いでいる。
    /// </summary>
    public static class ErrorCodes {
        /// <summary>
        /// ログインの際指定された認証情報に合致するアカウントが複数存在した（メールアドレスが同じでデバイスがユニークでないアカウントが複数、など）。
        /// </summary>
        public const string BootAccountDupulicated = "B001";

        /// <summary>
        /// 指定されたアカウントの該当プロファイルが見つからないかクライアントがその2つ以上のプロファイルにヒットした。
        /// </summary>
        public const string BootAccountNoClient = "B002";

        /// <summary>
        /// 指定されたアカウントに有効なデバイスIDが登録されていない。
        /// </summary>
        public const string BootAccountInvalidDeviceId = "B003";

        /// <summary>
        /// このデバイスは既に他のアカウントに関連付けられています。
        /// </summary>
        public const string InitClientAlreadyUsed = "I001";
        /// <summary>
        /// Same I-series as InitClientAlreadyUsed. No further meaning is given.
        /// </summary>
        public const string InitNoDeviceToken = "I002";
        public const string InitExternalServerError = "I003";

        /// <summary>
        /// 指定されたフォルダがすでに登録されています。
        /// </summary>
        public const string SiteSourceAlreadyExistsByPath = "S001";

        /// <summary>
        /// 指定されたフォルダがすでに登録されています。
        /// </summary>
        public const string SiteSourceAlreadyExistsByDeviceId = "S002";

        /// <summary>
        /// 指定されたフォルダがすでに登録されています（フォルダの ID が異なります）。
        /// </summary>
        public const string SiteSourceDeviceIdUnmatch = "S003";
    }
}
