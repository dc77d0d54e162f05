/*
 * Lists the suspend states: none, suspending, resuming and suspended.
 */
namespace Zalritia.Common.Async {
	public enum SuspendStatus {
		None,
		Suspending,
		Resuming,
		Suspended
	}
}
