using System;

namespace Zalritia.Common.Validation.Impl {
	/// <summary>
	/// Marks a date limit that stands for "now", so messages say now rather than a date.
	/// </summary>
	internal interface IDateNowMarker {
	}
}
