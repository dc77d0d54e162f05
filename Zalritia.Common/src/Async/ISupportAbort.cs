/*
 * Declares an Abort call that returns a bool for its outcome.
 */
namespace Zalritia.Common.Async {
	public interface ISupportAbort {
		bool Abort();
	}
}
