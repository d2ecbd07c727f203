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
        var disc = Path.Combine(root, "disc");
        Action<string, byte[]> put = (name, bytes) => { var path = Path.Combine(disc, name); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); };
        put("SYSTEM.CNF", System.Text.Encoding.ASCII.GetBytes("BOOT2 = cdrom0:\\SLUS_203.75;1\r\n"));
        var elf = new byte[52]; elf[0] = 127; elf[1] = (byte)'E'; elf[2] = (byte)'L'; elf[3] = (byte)'F'; elf[4] = 1; elf[5] = 1; elf[16] = 2; elf[18] = 8;
        put("SLUS_203.75", elf);
        var res = new byte[32]; res[0] = 3; res[4] = 14; BitConverter.GetBytes(832).CopyTo(res, 8); res[16] = 2;
        foreach (var name in new[] { "APPSTART.RES", "LOC.RES", "UI/UIFONTS.RES", "UI/UIMAIN/UIMAIN.RES", "UI/UICOURSE/UICOURSE.RES", "UI/UIRIDER/UIRIDER.RES", "AUDIO/ANNOUNCE.RES" }) put(name, res);
        foreach (var course in "TA TB TC RC MA MB MC RA GA GB GC SA SC".Split(' ')) put("TRACKS/" + course + ".RES", res);
        foreach (var pod in "01 02 03 04 07 08 09 10 11 12 14 15 16 17 18 19 20 21 22 23 24 25 26".Split(' ')) { put("PODS/POD" + pod + "/POD" + pod + ".RES", res); put("PODS/POD" + pod + "/POD" + pod + ".CAM", new byte[] { 1 }); }
        put("AUDIO/RACEMUS.JUK", new byte[] { 1 }); put("AUDIO/RACEMUS.JUB", new byte[] { 1 });
        return disc;
    }

    internal static string Temp() { var dir = Path.Combine(Path.GetTempPath(), "rr-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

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
        Assert.Equal(new[] { "disc" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        Assert.Throws<IOException>(() => Install.Run(disc, "", "", disc, (p, m) => { }));
    }
}
