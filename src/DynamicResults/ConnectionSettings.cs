namespace DynamicResults
{
	/// <summary>
	/// An item's compression method, as its local file header stores it.
	/// </summary>
	internal enum ConnectionSettings
	{
		Stored = 0,
		Deflated = 8
	}
}
