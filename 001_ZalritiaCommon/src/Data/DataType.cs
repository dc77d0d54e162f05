namespace Zalritia.Common.Data {
	/// <summary>
	/// The numbers are explicit and have gaps, so keep each existing value when adding members.
	/// </summary>
	public enum DataType {
		AnsiString = 0,
		Binary = 1,
		Byte = 2,
		Boolean = 3,
		Date = 5,
		DateTime = 6,
		Decimal = 7,
		Double = 8,
		Int16 = 10,
		Int32 = 11,
		Int64 = 12,
		SByte = 14,
		Single = 15,
		String = 16,
		Time = 17,
		AnsiStringFixedLength = 22,
		StringFixedLength = 23,
		DateTime2 = 26
	}
}
