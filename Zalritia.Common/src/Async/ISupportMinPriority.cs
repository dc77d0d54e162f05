/*
 * Declares a MinPriority property of type TaskPriority that can be read and set.
 */
namespace Zalritia.Common.Async {
	public interface ISupportMinPriority {
		TaskPriority MinPriority { get; set; }
	}
}
