/*
 * Two process-wide hooks let the library create objects and run cmd.exe, and other hosts replace
 * them by setting the static properties. The defaults call System.Activator, or start cmd.exe as a
 * child process. Run waits for the child and returns all of its standard output. RunAs goes
 * through the shell with the runas verb, which asks Windows for elevation and cannot redirect
 * output, so nothing comes back from it.
 */
using System;
using System.Diagnostics;

namespace Lleap.Common.Abstractions
{
    public interface IActivator
    {
        object? CreateInstance(Type? type);
    }

    public interface ICommandLine
    {
        /// <summary>Runs the command interpreter with these arguments and returns what it prints.</summary>
        string Run(string arguments);

        /// <summary>Runs the command interpreter with these arguments, elevated.</summary>
        void RunAs(string arguments);
    }

    /// <summary>
    /// The system services the library uses; each can be set, so that another stands in for Windows' own.
    /// </summary>
    public static class AbstractionsProvider
    {
        public static IActivator Activator { get; set; } = new SystemActivator();
        public static ICommandLine CommandLine { get; set; } = new WindowsCommandLine();

        private class SystemActivator : IActivator
        {
            public object? CreateInstance(Type? type)
            {
                // A null type is passed on as is, and System.Activator.CreateInstance throws
                // ArgumentNullException for it.
                return System.Activator.CreateInstance(type!);
            }
        }

        private class WindowsCommandLine : ICommandLine
        {
            private const string COMMAND_INTERPRETER = "cmd.exe";

            public string Run(string arguments)
            {
                var startInfo = new ProcessStartInfo(COMMAND_INTERPRETER, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo)!)
                {
                    // Output is read to the end before waiting, so a child that fills the pipe
                    // buffer cannot block while the wait holds on its exit.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }

            public void RunAs(string arguments)
            {
                var startInfo = new ProcessStartInfo(COMMAND_INTERPRETER, arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // With the shell involved, Process.Start may return null when no new process is
                // started, so the wait is skipped in that case.
                using (Process? process = Process.Start(startInfo))
                {
                    process?.WaitForExit();
                }
            }
        }
    }
}
