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
		DateTime2 = 26,
		DateTime2WithTZ = 27,
		Money = 4,
		// Names the callers use for the types above; each shares its value with the DbType it
		// maps to, so the dialects' checks of the first name cover it.
		Int = Int32,
		Long = Int64,
		Int8 = SByte,
		Bytes = Binary,
		Float = Single,
		NString = String,
		NChar = StringFixedLength,
		KeyString = String
	}
}
