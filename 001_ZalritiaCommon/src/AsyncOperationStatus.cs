namespace Zalritia.Common {
	/// <summary>
	/// Succeeded, Failed and Canceled are the finished states; Ready and Executing are not.
	/// </summary>
	public enum AsyncOperationStatus {
		Ready,
		Executing,
		Succeeded,
		Failed,
		Canceled,
	}
}
