// Stand-in for Windows' explorer.exe: it shows the folder it is given by listing its entries.
using System;
using System.IO;

static class Explorer
{
    static void Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
        Console.WriteLine(folder);
        foreach (var entry in Directory.GetFileSystemEntries(folder)) Console.WriteLine("  " + Path.GetFileName(entry));
    }
}
