namespace Welrovan.Quatrix.Transfer
{
	using System;

    
    /// <summary>
    /// Class for byte string prefix.
    /// </summary>
	static class SiPrefix
	{
		/// <summary>
		/// Decimal, so one megabyte here is 1,000,000 bytes.
		/// </summary>
		public const int MEGA = 1000000;

		/// <summary>
		/// Index n is the unit for 10^(3n) bytes; Formatting picks it from the size's digit count.
		/// </summary>
		private static readonly String[] names = new String[] { "B", "kB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
		public static String[] Names { get { return names; } }
	}
}
