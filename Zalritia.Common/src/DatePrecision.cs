/*
 * Lists date precisions, from All and Millisecond up to Year.
 */
namespace Zalritia.Common {
	public enum DatePrecision {
		All,
		Millisecond,
		Second,
		Minute,
		Hour,
		Day,
		Month,
		Year,
	}
}
