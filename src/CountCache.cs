/*
 * Exposes one static string-to-int dictionary shared across the program.
 */
using System.Collections.Generic;

internal class CountCache
{
	internal static Dictionary<string, int> Counts;
}
