namespace Zalritia.Common.Validation {
	/// <summary>
	/// Textの文字の種類
	/// </summary>
	public enum TextType {
		/// <summary>
		/// No character restriction.
		/// </summary>
		All,
		/// <summary>
		/// a-z
		/// </summary>
		AlphaLower,
		/// <summary>
		/// A-Z
		/// </summary>
		AlphaUpper,
		/// <summary>
		/// [a-zA-Z]
		/// </summary>
		Alpha,
		/// <summary>
		/// [0-9]
		/// </summary>
		Numeric,
		/// <summary>
		/// [a-zA-Z0-9]
		/// </summary>
		AlphaNumeric,
		/// <summary>
		/// [\x20-\x7E]  ASCII表示文字
		/// </summary>
		AsciiPrintable,
		/// <summary>
		/// [\x00-\x7F]  ASCII文字（NUL, TAB, 改行, 等の制御文字を含む）
		/// </summary>
		Ascii
	}
}
