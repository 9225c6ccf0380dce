// Stand-in for the Windows runtime (python.exe in python.zip, bin/ffmpeg.exe and bin/ffprobe.exe in
// the ffmpeg archive). The packaging step compiles this file once with mcs and ships it under those
// three names. Mono starts it (a managed .exe needs no run bit), and it replaces itself with
// Debian's /usr/bin/python3, ffmpeg or ffprobe, chosen by its own file name, with the same
// arguments, so a kill of this process ends the tool itself. As python it puts the entries of the
// python313._pth beside it on the import path through PYTHONPATH, which a run with -I ignores.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class Forwarder {
    [DllImport("libc", SetLastError = true)]
    private static extern int execve(string path, string[] argv, string[] envp);

    private static int Main(string[] args) {
        string self = Assembly.GetEntryAssembly().Location;
        string name = Path.GetFileNameWithoutExtension(self).ToLowerInvariant();
        string target = name == "python" ? "/usr/bin/python3" : "/usr/bin/" + name;
        Dictionary<string, string> environment = new Dictionary<string, string>();
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) environment[(string)entry.Key] = (string)entry.Value;
        string pth = Path.Combine(Path.GetDirectoryName(self), "python313._pth");
        if (name == "python" && File.Exists(pth))
            environment["PYTHONPATH"] = string.Join(":", File.ReadAllLines(pth).Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#") && !line.StartsWith("import "))
                .Select(line => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), line))));
        string[] argv = new[] { target }.Concat(args).Concat(new string[] { null }).ToArray();
        string[] envp = environment.Select(pair => pair.Key + "=" + pair.Value).Concat(new string[] { null }).ToArray();
        execve(target, argv, envp);
        Console.Error.WriteLine("cannot start " + target + ": error " + Marshal.GetLastWin32Error());
        return 127;
    }
}
