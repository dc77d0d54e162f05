/*
 * Adds a readable AsyncOperationStatus to the cancel contract.
 */
namespace Zalritia.Common {
	public interface IAsyncState : ICancelable {
		AsyncOperationStatus Status { get; }
	}
}
