/*
 * Declares a Cancel call whose bool result reports the outcome.
 */
namespace Zalritia.Common {
	public interface ICancelable {
		bool Cancel();
	}
}
