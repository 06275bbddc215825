namespace ParameterTypes
{
	/// <summary>
	/// The step an archive event reports.
	/// </summary>
	internal enum ChangeMode
	{
		Started,
		Before,
		After,
		Writing,
		Written,
		Progress,
		Exists,
		Completed
	}
}
