/*
 * Stand-in for the maker's shell context (Ion.Framework), which cannot be had. The shell is the
 * host program that runs the player; here it only holds the logger and the shell-mode flag, and
 * logs a restart request instead of restarting anything.
 */
using Ion.Framework.Logging;

namespace Ion.Framework
{
    public class ShellContext
    {
        private static readonly ShellContext s_Instance = new ShellContext();

        public static ShellContext GetInstance()
        {
            return s_Instance;
        }

        public ILogger Logger { get; set; } = new ConsoleLogger();

        /// <summary>
        /// True when the program runs as the machine's shell; false unless set.
        /// </summary>
        public bool IsShellMode { get; set; }

        public void RestartShell()
        {
            Logger.Log(TraceModule.Display, TraceLevel.Warning, " ShellContext: restart of the shell requested.");
        }
    }
}
