namespace Zalritia.Common {
	/// <summary>
	/// Succeeded, Failed and Canceled are the finished states; Ready and Executing are not.
	/// </summary>
	public enum AsyncOperationStatus {
		NotReady = -1,
		Ready,
		Executing,
		Succeeded,
		Failed,
		Canceled,
		// Names the callers use for the states above.
		Created = Ready,
		Initial = Ready,
		None = Ready,
		RanToCompletion = Succeeded,
		Success = Succeeded,
		Completed = Succeeded,
		Faulted = Failed,
		Error = Failed,
	}
}
