/*
 * Declares SetBusy, which receives a busy flag as true or false.
 */
namespace Zalritia.Common.Async {
	public interface ISupportBusy {
		void SetBusy(bool busy);
	}
}
