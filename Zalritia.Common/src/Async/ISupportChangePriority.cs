/*
 * Declares a readable TaskPriority and ChangePriority, which takes a priority and a moveToFirst
 * flag.
 */
namespace Zalritia.Common.Async {
	public interface ISupportChangePriority {
		bool ChangePriority(TaskPriority priority, bool moveToFirst);
		TaskPriority Priority { get; }
	}
}
