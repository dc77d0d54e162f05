/*
 * Declares a single read-only IsCanceling flag.
 */
namespace Zalritia.Common {
	public interface ICancelHandle {
		bool IsCanceling { get; }
	}
}
