namespace Zalritia.Common {
	/// <summary>
	/// Members are ordered from lowest to highest priority.
	/// </summary>
	public enum TaskPriority {
		Low,
		Normal,
		High,
		// Names the callers use; each is one of the three levels that the task queues index.
		Idle = Low,
		Background = Low,
		BackgroundLevel1 = Low,
		Lower = Low,
		UILow = Normal,
		NORMAL = Normal,
		Read = Normal,
		Request = Normal,
		UserInitiated = High
	}
}
