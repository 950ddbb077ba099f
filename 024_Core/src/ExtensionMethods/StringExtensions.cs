/*
 * Lazily splits a string into chunks of chunkLength characters. Being an iterator, it throws its
 * argument exceptions only on first enumeration.
 */
using Ellatix.Logging;

namespace Core.ExtensionMethods;

public static class StringExtensions
{
	public static IEnumerable<string> SplitBy(this string str, int chunkLength)
	{
		if (string.IsNullOrEmpty(str)) throw new ArgumentException();
		if (chunkLength < 1) throw new ArgumentException();

		// For example, "abcde" by 2 yields "ab", "cd" and "e".
		for (var i = 0; i < str.Length; i += chunkLength)
		{
			if (chunkLength + i > str.Length)
				chunkLength = str.Length - i;

			yield return str.Substring(i, chunkLength);
		}
	}
	
}
