using System;

namespace Zalritia.Common.Data.Sql {
	/// <summary>
	/// A WHERE-clause fragment: a single criteria or a collection of them.
	/// </summary>
	public interface ICriteria : ISqlFragment {
	}
}
