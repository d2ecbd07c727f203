// Stand-in for the bundle's Windows tools 7za.exe, chdman.exe and runtime/python.exe: it runs
// Debian's 7za (p7zip-full), chdman (mame-tools) or python3, named after this file, with the same
// arguments, inherited streams and exit code.
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Forward
{
    static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(typeof(Forward).Assembly.Location);
        // Mono splits Arguments like a shell, so each argument is quoted and escaped again.
        var quoted = string.Join(" ", args.Select(a => "\"" + string.Concat(a.Select(c => "\"\\$`".IndexOf(c) >= 0 ? "\\" + c : c.ToString())) + "\""));
        using (var process = Process.Start(new ProcessStartInfo(name == "python" ? "python3" : name, quoted) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
