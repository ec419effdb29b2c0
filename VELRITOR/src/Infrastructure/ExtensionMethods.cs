/*
 * Adds a string Left extension that returns at most the first Length characters, or empty for null
 * or empty input.
 */
using System;

namespace VELRITOR.Infrastructure
{
    static class ExtensionMethods
    {
        public static string Left(this string str, int Length)
        {
            if (String.IsNullOrEmpty(str))
            { return String.Empty; }

            return str.Substring(0, Math.Min(str.Length, Length));
        }
    }
}
