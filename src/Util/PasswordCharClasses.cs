using System;

namespace Quatetec.Util
{
	/// <summary>
	/// One bit per class. Ascii and Latin stand for the other characters of their range only, so
	/// they never include the digit and letter bits.
	/// </summary>
	[Flags]
	public enum PasswordCharClasses
	{
		None = 0,
		Digits = 1,
		Lower = 2,
		Upper = 4,
		Ascii = 8,
		Latin = 16
	}
}
