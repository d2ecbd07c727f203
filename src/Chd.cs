/*
 * Gets a disc image out of a CHD file, using chdman.exe unpacked from a bundle into a work folder.
 * Extract first runs info to learn the media tag, then extracts a DVD to an ISO or a CD to a
 * cue/bin pair. It returns the path of the ISO or cue inside the work folder.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

internal static class Chd
{
    static readonly Regex Metadata = new Regex(@"^Metadata:\s+Tag='(CHCD|CHTR|CHT2|DVD )'");
    static string Run(string work, string arguments)
    {
        string media = null;
        // media stays null unless a line matches; if several lines match, the last tag wins.
        DiscTool.Run(work, "chdman.exe", arguments, stream => { var s = new StreamReader(stream); string line; while ((line = s.ReadLine()) != null) { Match m = Metadata.Match(line); if (m.Success) { media = m.Groups[1].Value; } } });
        return media;
    }
    public static string Extract(ZipArchive bundle, string path, string work)
    {
        DiscTool.Unpack(bundle, work, "chdman.exe");
        string source = " -i \"" + Path.GetFullPath(path) + "\"";
        string media = Run(work, "info" + source); if (media == null) { throw new InvalidDataException("Choose a self-contained PS2 CD or DVD CHD."); }
        if (media == "DVD ") { Run(work, "extractdvd" + source + " -o image.iso"); return Path.Combine(work, "image.iso"); }
        Run(work, "extractcd" + source + " -o image.cue -ob image.bin"); return Path.Combine(work, "image.cue");
    }
}
