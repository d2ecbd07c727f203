/*
 * Writes a minimal disc dump into a fresh temporary folder, installs it with Install.Run and
 * checks the destination. Temp makes a unique folder, Dump fills its disc subfolder, and Installed
 * chains them so other test classes start from a ready install. Images converts the dump into ISO,
 * BIN/CUE, 7z, zip and CHD forms with genisoimage, 7za and chdman, which must be on PATH. Run
 * takes the source, an arcade archive, an N64 ROM (empty strings for none), the destination and a
 * progress callback, and returns the destination.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// A dump folder that passes Disc's checks: SYSTEM.CNF, a MIPS ELF boot file, and every
    /// resource archive, pod camera and music file it requires.
    /// </summary>
    internal static string Dump(string root)
    {
        // Files go under root/disc, leaving root free for the install and the images beside it;
        // the failure test expects root to hold only "disc".
        var disc = Path.Combine(root, "disc");
        Action<string, byte[]> put = (name, bytes) => { var path = Path.Combine(disc, name); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); };
        put("SYSTEM.CNF", System.Text.Encoding.ASCII.GetBytes("BOOT2 = cdrom0:\\SLUS_203.75;1\r\n"));
        // 52 bytes, zero except those set here; the first four are 127 and "ELF".
        var elf = new byte[52]; elf[0] = 127; elf[1] = (byte)'E'; elf[2] = (byte)'L'; elf[3] = (byte)'F'; elf[4] = 1; elf[5] = 1; elf[16] = 2; elf[18] = 8;
        put("SLUS_203.75", elf);
        // One 32-byte buffer serves every archive; BitConverter writes 832 into bytes 8 to 11 in
        // host byte order.
        var res = new byte[32]; res[0] = 3; res[4] = 14; BitConverter.GetBytes(832).CopyTo(res, 8); res[16] = 2;
        foreach (var name in new[] { "APPSTART.RES", "LOC.RES", "UI/UIFONTS.RES", "UI/UIMAIN/UIMAIN.RES", "UI/UICOURSE/UICOURSE.RES", "UI/UIRIDER/UIRIDER.RES", "AUDIO/ANNOUNCE.RES" }) put(name, res);
        foreach (var course in "TA TB TC RC MA MB MC RA GA GB GC SA SC".Split(' ')) put("TRACKS/" + course + ".RES", res);
        // Twenty-three pods, skipping 05, 06 and 13, each with an archive and a one-byte camera
        // file.
        foreach (var pod in "01 02 03 04 07 08 09 10 11 12 14 15 16 17 18 19 20 21 22 23 24 25 26".Split(' ')) { put("PODS/POD" + pod + "/POD" + pod + ".RES", res); put("PODS/POD" + pod + "/POD" + pod + ".CAM", new byte[] { 1 }); }
        put("AUDIO/RACEMUS.JUK", new byte[] { 1 }); put("AUDIO/RACEMUS.JUB", new byte[] { 1 });
        return disc;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call gets a new folder; none is
    /// removed afterwards.
    /// </summary>
    internal static string Temp() { var dir = Path.Combine(Path.GetTempPath(), "rr-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    /// <summary>
    /// Installs a fresh dump into a new temporary folder and returns the install.
    /// </summary>
    internal static string Installed() { var root = Temp(); return Install.Run(Dump(root), "", "", Path.Combine(root, "game"), (p, m) => { }); }

    [Fact]
    public void InstallsFromADumpFolder()
    {
        var root = Temp(); var dest = Path.Combine(root, "game");
        Assert.Equal(dest, Install.Run(Dump(root), "", "", dest, (p, m) => { }));
        Assert.True(Install.Ready(dest));
        Assert.True(File.Exists(Path.Combine(dest, "PODS/POD26/POD26.CAM")));
        Assert.True(File.Exists(Path.Combine(dest, Install.Launcher)));
        Assert.True(File.Exists(Path.Combine(dest, "DLC/demolition-pugwis/template.txt")));
        Assert.Equal(dest, Install.Current());
    }

    [Fact]
    public void MissingDiscFileOrExistingFolderFailsAndLeavesNothing()
    {
        var root = Temp(); var disc = Dump(root); File.Delete(Path.Combine(disc, "TRACKS/SC.RES"));
        var e = Assert.Throws<InvalidDataException>(() => Install.Run(disc, "", "", Path.Combine(root, "game"), (p, m) => { }));
        Assert.Contains("TRACKS/SC.RES", e.Message);
        // A failed Run leaves no partial install folder beside the dump.
        Assert.Equal(new[] { "disc" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        // An existing destination, here the dump folder itself, throws IOException.
        Assert.Throws<IOException>(() => Install.Run(disc, "", "", disc, (p, m) => { }));
    }

    /// <summary>
    /// Output is read to the end before WaitForExit so a full pipe cannot stall the child; a
    /// nonzero exit fails the test.
    /// </summary>
    static void Run(string dir, string file, string args) { using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true })) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); } }

    /// <summary>
    /// Writes the dump as image.iso, as a raw MODE1/2352 image.bin with image.cue, and as a 7z,
    /// a zip and a CD CHD holding those.
    /// </summary>
    static string Images(string root)
    {
        Run(root, "genisoimage", "-quiet -o image.iso disc");
        var iso = File.ReadAllBytes(Path.Combine(root, "image.iso"));
        using (var bin = File.Create(Path.Combine(root, "image.bin")))
            for (int s = 0; s < iso.Length / 2048; s++)
            {
                // Each 2048-byte ISO sector becomes a 2352-byte raw one: bytes 1 to 10 are 255,
                // byte 15 is 1, the data starts at offset 16, and everything else stays zero. For
                // s = 3 the data is ISO bytes 6144 to 8191.
                var sector = new byte[2352]; for (int i = 1; i <= 10; i++) sector[i] = 255; sector[15] = 1;
                Buffer.BlockCopy(iso, s * 2048, sector, 16, 2048); bin.Write(sector, 0, sector.Length);
            }
        File.WriteAllText(Path.Combine(root, "image.cue"), "FILE \"image.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        // The 7z wraps the ISO and the zip wraps the CUE and BIN, so each archive leads to a
        // different inner form.
        Run(root, "7za", "a -bd disc.7z image.iso"); Run(root, "7za", "a -bd -tzip disc.zip image.cue image.bin");
        Run(root, "chdman", "createcd -i image.cue -o disc.chd");
        return root;
    }

    [Fact]
    public void InstallsFromEachImageForm()
    {
        // Dump returns root/disc, so GetDirectoryName gives root, where Images writes everything.
        var root = Images(Path.GetDirectoryName(Dump(Temp())));
        foreach (var image in new[] { "image.iso", "image.cue", "disc.7z", "disc.zip", "disc.chd" })
        {
            // Each form needs its own destination, since an existing folder makes Run throw.
            var dest = Path.Combine(root, "game-" + image);
            Install.Run(Path.Combine(root, image), "", "", dest, (p, m) => { });
            Assert.True(File.Exists(Path.Combine(dest, "TRACKS/SC.RES")), image);
            Assert.False(Directory.Exists(Path.Combine(dest, "DiscImport")), image);
        }
    }

    [Fact]
    public void VerifiesBothRomsAndRunsTheConverter()
    {
        var root = Temp(); var disc = Dump(root);
        File.WriteAllText(Path.Combine(root, "arcade.rom"), "arcade stand-in\n");
        Run(root, "7za", "a -bd -tzip arcade.zip arcade.rom");
        var n64 = Path.Combine(root, "n64.v64");
        File.WriteAllBytes(n64, new byte[] { 0x37, 0x80, 0x40, 0x12 }.Concat(System.Text.Encoding.ASCII.GetBytes("tsna-dnin 46")).ToArray());
        var lines = new System.Collections.Generic.List<string>();
        var dest = Install.Run(disc, Path.Combine(root, "arcade.zip"), n64, Path.Combine(root, "game"), (p, m) => lines.Add(m));
        Assert.Contains("Importing arcade.zip", lines);
        Assert.True(File.Exists(Path.Combine(dest, "Imported/n64.txt")));
        Assert.True(File.Exists(Path.Combine(dest, "arcade.txt")) && File.Exists(Path.Combine(dest, "n64.txt")));
        Assert.False(Directory.Exists(Path.Combine(dest, "Import")));
        // The zip is deleted before rebuilding, since 7za "a" adds to an existing archive.
        File.WriteAllText(Path.Combine(root, "arcade.rom"), "wrong\n"); File.Delete(Path.Combine(root, "arcade.zip"));
        Run(root, "7za", "a -bd -tzip arcade.zip arcade.rom");
        var e = Assert.Throws<InvalidDataException>(() => Install.Run(disc, Path.Combine(root, "arcade.zip"), n64, Path.Combine(root, "again"), (p, m) => { }));
        // The message names the file inside the archive that failed its check.
        Assert.Equal("Racer Arcade ROM mismatch: arcade.rom", e.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "again")));
    }
}
