/*
 * Holds two static string-to-integer maps, which stay null until assigned.
 */
using System.Collections.Generic;

sealed class NameLookup
{
    internal static Dictionary<string, int> PrimaryIds;
    internal static Dictionary<string, int> SecondaryIds;
}
