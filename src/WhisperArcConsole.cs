/*
 * Starts WhisperArc.exe from the launcher's base folder with the raw argument tail of the
 * launcher's own command line. Before the start, it marks each standard handle inheritable,
 * enables virtual terminal output on console outputs and publishes which streams are consoles in
 * an environment variable. It then blocks until the child ends and returns its exit code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

// Small C# launcher that starts WhisperArc.exe from its own folder and
// lets it inherit this process's STDIN/STDOUT/STDERR handles. The child's
// exit code is returned as this process's exit code.
internal static class WhisperArcConsole {
    /// <summary>
    /// Win32 flags: use the startup struct's std handles, mark a handle inheritable, and enable VT
    /// escape processing on a console output.
    /// </summary>
    private const int StartfUseStdHandles = 0x00000100;
    private const int HandleFlagInherit = 0x00000001;
    private const int VirtualTerminalProcessing = 0x0004;

    /// <summary>
    /// Field order and widths follow Win32 STARTUPINFOW; cb must hold the marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct StartupInfo {
        public int cb;
        public string reserved, desktop, title;
        public int x, y, width, height, xChars, yChars, fillAttribute;
        public int flags;
        public short showWindow, reserved2;
        public IntPtr reserved3;
        public IntPtr stdInput, stdOutput, stdError;
    }
    private struct ProcessInformation { public IntPtr process, thread; public int processId, threadId; }

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool CreateProcessW(string application, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int flags,
        IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation info);
    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int id);
    [DllImport("kernel32.dll")] private static extern bool SetHandleInformation(IntPtr handle, int mask, int flags);
    [DllImport("kernel32.dll")] private static extern bool GetConsoleMode(IntPtr handle, out int mode);
    [DllImport("kernel32.dll")] private static extern bool SetConsoleMode(IntPtr handle, int mode);
    [DllImport("kernel32.dll")] private static extern int WaitForSingleObject(IntPtr handle, int milliseconds);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr process, out int code);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, int code);

    private static int Main() {
        string child = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WhisperArc.exe");
        // Preserve quoting and arguments exactly; only the executable path
        // is inserted or substituted for the original launcher filename.
        string commandLine = Environment.CommandLine.TrimStart();
        // For "C:\a b\x.exe" -v the closing quote sits at 13, so firstSpace is 14 and arguments is
        // " -v", with its leading space kept.
        int firstSpace = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1
            : commandLine.IndexOf(' ');
        // No space gives -1 and an unmatched quote gives 0; both, like a command line that is only
        // the program name, yield empty arguments.
        string arguments = firstSpace <= 0 || firstSpace >= commandLine.Length
            ? "" : commandLine.Substring(firstSpace);

        ProcessInformation info;
        StartupInfo startup = new StartupInfo(){cb = Marshal.SizeOf(typeof(StartupInfo)), flags = StartfUseStdHandles};
        // Each standard handle is marked inheritable; console outputs
        // additionally get VT processing enabled.
        IntPtr[] standard = { GetStdHandle(-10), GetStdHandle(-11), GetStdHandle(-12) };
        string[] names = { "stdin", "stdout", "stderr" };
        var consoleStreams = new System.Collections.Generic.List<string>();
        for (int i = 0; i < standard.Length; i++) {
            // CreateProcessW passes inheritHandles true, but only handles marked inheritable reach
            // the child.
            SetHandleInformation(standard[i], HandleFlagInherit, HandleFlagInherit);
            int mode;
            // GetConsoleMode fails for redirected files or pipes, so only real consoles are
            // listed; stdin's mode is rewritten unchanged.
            if (GetConsoleMode(standard[i], out mode)) {
                SetConsoleMode(standard[i], mode | (i == 0 ? 0 : VirtualTerminalProcessing));
                consoleStreams.Add(names[i]);
            }
        }
        // The variable is set before CreateProcessW so the child inherits it through the null
        // environment; it is empty when no stream is a console.
        Environment.SetEnvironmentVariable("WHISPERARC_CONSOLE_STREAMS", string.Join(",", consoleStreams));
        startup.stdInput = standard[0];
        startup.stdOutput = standard[1];
        startup.stdError = standard[2];

        // The child path is quoted because the base folder may contain spaces; arguments already
        // begin with a space.
        if (!CreateProcessW(child, "\"" + child + "\"" + arguments, IntPtr.Zero, IntPtr.Zero,
                true, 0, IntPtr.Zero, null, ref startup, out info)) {
            Console.Error.WriteLine("Could not start WhisperARC (error " + Marshal.GetLastWin32Error() + "): " + child);
            return 1;
        }

        // Ctrl-C terminates the child process.
        Console.CancelKeyPress += delegate { TerminateProcess(info.process, 130); };
        // -1 is INFINITE, so this waits with no timeout.
        WaitForSingleObject(info.process, -1);
        int exit;
        GetExitCodeProcess(info.process, out exit);
        return exit;
    }
}
