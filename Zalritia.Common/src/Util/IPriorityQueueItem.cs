/*
 * Declares a QueueCookie object that an item carries, readable and writable.
 */
namespace Zalritia.Common.Util {
	public interface IPriorityQueueItem {
		object QueueCookie { get; set; }
	}
}
