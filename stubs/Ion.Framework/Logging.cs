/*
 * Stand-in for the maker's framework logging (Ion.Framework.Logging), which cannot be had: the
 * logger interface, its module and level names, and a logger that writes each line to the
 * console's error stream.
 */
using System;

namespace Ion.Framework.Logging
{
    /// <summary>
    /// The part of the program a log line comes from.
    /// </summary>
    public enum TraceModule
    {
        Network,
        Display
    }

    /// <summary>
    /// Severity of a log line, most severe first.
    /// </summary>
    public enum TraceLevel
    {
        Error,
        Warning,
        Notice,
        Verbose
    }

    public interface ILogger
    {
        void Log(TraceModule module, TraceLevel level, string message);
        void Log(TraceModule module, Exception exception);
    }

    /// <summary>
    /// Writes "time level module: message" lines to standard error, so a program's own output on
    /// standard output stays apart.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Log(TraceModule module, TraceLevel level, string message)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, module, message);
        }

        public void Log(TraceModule module, Exception exception)
        {
            Log(module, TraceLevel.Error, exception.ToString());
        }
    }
}
