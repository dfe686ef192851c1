using System;
using System.Globalization;

namespace PriraRen.Common
{
	/// <summary>
	/// Parses decimal integer text at a given width and signedness.
	/// </summary>
	public static class NumericStringParser
	{
		/// <summary>
		/// Returns a long when signed and a ulong otherwise. Text that is not a number, or whose
		/// value does not fit the given width (8, 16, 32 or 64 bits) and signedness, throws
		/// ArgumentException; for example "-1" unsigned or "128" at 8 bits signed.
		/// </summary>
		public static object Parse(string text, int bits, bool signed)
		{
			if (bits != 8 && bits != 16 && bits != 32 && bits != 64)
				throw new ArgumentOutOfRangeException(nameof(bits));

			if (signed)
			{
				long min = bits == 64 ? long.MinValue : -(1L << (bits - 1));
				long max = bits == 64 ? long.MaxValue : (1L << (bits - 1)) - 1;
				if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
					throw new ArgumentException($"{text} is not a signed {bits}-bit value", nameof(text));

				return value;
			}

			ulong unsignedMax = bits == 64 ? ulong.MaxValue : (1UL << bits) - 1;
			if (!ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsignedValue) || unsignedValue > unsignedMax)
				throw new ArgumentException($"{text} is not an unsigned {bits}-bit value", nameof(text));

			return unsignedValue;
		}
	}
}
