using System;

namespace Zalritia.Common.Data.Sql {
	/// <summary>
	/// A value already converted by a dialect, with its type, that the same dialect binds to a
	/// statement later.
	/// </summary>
	public interface ISqlParameter {
	}
}
