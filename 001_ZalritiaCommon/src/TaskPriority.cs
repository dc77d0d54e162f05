namespace Zalritia.Common {
	/// <summary>
	/// Members are ordered from lowest to highest priority.
	/// </summary>
	public enum TaskPriority {
		Low,
		Normal,
		High
	}
}
