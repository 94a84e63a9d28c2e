namespace BrinoRo
{
	/// <summary>
	/// The display class that the editor emulates; each name lower-cased is a display class.
	/// </summary>
	public enum EmulatedDisplayClass
	{
		Phone,
		Tablet,
		Desktop
	}
}
