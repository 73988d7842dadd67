using System;
using System.Diagnostics;

namespace Util
{
    /// <summary>
    /// Writes to the trace listeners, which the host program chooses.
    /// </summary>
    static class Log
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        public static void WriteException(Exception e)
        {
            Trace.WriteLine(e.ToString());
        }
    }
}
