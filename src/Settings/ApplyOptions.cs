namespace Settings
{
	/// <summary>
	/// What taking an item out does when its file already exists.
	/// </summary>
	internal enum ApplyOptions
	{
		Throw,
		Overwrite,
		Skip,
		Ask
	}
}
