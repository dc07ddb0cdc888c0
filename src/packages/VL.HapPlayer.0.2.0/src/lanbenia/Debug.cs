/*
 * Writes error messages to the standard error stream.
 */
using System;

namespace ZenviNex.LanbeNia
{
    public static class Debug
    {
        public static void LogError(string message) => Console.Error.WriteLine(message);
    }
}
