using System;
using System.Text;
using System.Runtime.CompilerServices;

namespace EvteNex.DiffusionCore
{
	/// <summary>
	/// Produces base-62 ids from a process-wide counter that starts at 0. For example, 0 gives "0",
	/// 61 gives "Z" and 62 gives "10".
	/// </summary>
	public static class SequenceGenerator
	{
		/// <summary>
		/// Synchronized on the type, so concurrent callers never receive the same value.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		public static string NextValue()
		{
         StringBuilder result = new StringBuilder();
         // Convert the value to base62, appending the digits from the
         // least significant one and reversing them afterwards.
         long remainder = (theValue++);
         int div = chars.Length;
         do
         {
            result.Append(chars[(int)(remainder % div)]);
            remainder /= div;
         }
         while (remainder != 0);

         char[] arr = result.ToString().ToCharArray();
         Array.Reverse(arr);
         return new string(arr);
		}

      private static readonly char[] chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

      //initial value will be 0
      private static long theValue;
	}
}
