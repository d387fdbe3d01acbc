using System;
namespace Welrovan.Quatrix.Transfer
{
    public static class Formatting
    {
		/// <summary>
		/// Converts byte size to string with prefix
		/// </summary>
		/// <param name="size">The size value.</param>
        /// <returns>String presenting a SI prefixed byte string with two decimals markings for unit indication</returns>
        public static string FormatByteSizeString(long size)
        {
            string prefix = string.Empty;

            decimal newSize = FormatByteSize(size, out prefix);
           
            return  string.Format("{0} {1}", newSize, prefix);
        }

		/// <summary>
		/// Converts byte size to SI prefixed size
		/// </summary>
		/// <param name="size">The size value.</param>
		/// <param name="prefix">The unit prefix.</param>
        /// <returns>A decimal value representing the number</returns>
        public static decimal FormatByteSize(long size, out string prefix)
        {
            // Log10 of 0 or a negative size is not a finite number, so such a size is given in
            // bytes.
            var powIndex = size > 0 ? (short)Math.Floor(Math.Log10(size)) : (short)0;

            short siPrefixIndex = (short)(powIndex / 3);

            // For 1,234,567 bytes powIndex is 6, the divisor 10^6 and the unit MB, giving 1.23 MB.
            var divisor = (decimal)Math.Pow(10, (powIndex - powIndex % 3));

            prefix = SiPrefix.Names[siPrefixIndex];

            return Math.Round(size / divisor, 2);
        }
    }	
}
