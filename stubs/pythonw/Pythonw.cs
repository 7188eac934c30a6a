/*
 * Stand-in for the bundled Python runtime's pythonw.exe, which is not rebuilt here: it hands its
 * arguments on to the machine's python3 and returns that exit code.
 */
using System;
using System.Diagnostics;

static class Pythonw {
    public static int Main(string[] args) {
        string arg = "";
        foreach (string a in args) arg += " \"" + a + "\"";
        using (Process p = Process.Start(new ProcessStartInfo("python3", arg) { UseShellExecute = false })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
