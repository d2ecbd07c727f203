/*
 * Builds a case-insensitive index of file extents from either a dump folder or an ISO9660 image
 * opened through DiscImage, then validates the disc before anything is copied. The constructor
 * indexes first, because FindBoot, Prefix, Require and CheckArchive all look names up in the files
 * dictionary. It then checks that the boot file is a 32-bit little-endian MIPS ELF executable, and
 * that each required archive, camera and music file exists with a plausible header or a nonzero
 * size. Afterwards GameFiles lists what to export and Copy writes each entry out from the folder
 * or through the image. Any failure in the constructor disposes the image before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Reads files from either a dumped PS2 folder or a CUE/BIN/ISO 2048, 2336, or 2352 PS2 CD image as needed.</summary>
internal sealed class Disc : IDisposable {
    /// <summary>
    /// Top-level directories kept from the disc root; below them every entry is indexed without
    /// filtering.
    /// </summary>
    static readonly string[] Trees = { "AUDIO", "PODS", "TRACKS", "UI" };
    static readonly string[] Core = {
      "APPSTART.RES", "LOC.RES", "UI/UIFONTS.RES", "UI/UIMAIN/UIMAIN.RES",
      "UI/UICOURSE/UICOURSE.RES", "UI/UIRIDER/UIRIDER.RES", "AUDIO/ANNOUNCE.RES" };
    static readonly string[] Courses = "TA TB TC RC MA MB MC RA GA GB GC SA SC".Split(' ');
    static readonly string[] Pods = "01 02 03 04 07 08 09 10 11 12 14 15 16 17 18 19 20 21 22 23 24 25 26".Split(' ');
    /// <summary>
    /// Matches root boot executables named as four letters, underscore, three digits, dot and two
    /// digits, for example ABCD_123.45, in any letter case.
    /// </summary>
    static readonly Regex Serial = new Regex(@"^[A-Z]{4}_[0-9]{3}\.[0-9]{2}$", RegexOptions.IgnoreCase);

    /// <summary>
    /// For an image, offset is a byte position in the logical 2048-byte address space of DiscImage;
    /// for a folder only size is set and offset stays 0.
    /// </summary>
    struct Extent { public long offset, size; }
    readonly Dictionary<string, Extent> files = new Dictionary<string, Extent>(StringComparer.OrdinalIgnoreCase);
    readonly DiscImage image; // null when an already extracted dump folder is used
    readonly string folder;
    /// <summary>
    /// Offsets of directory extents already walked, so a record that points back to an ancestor or
    /// an already visited directory is rejected instead of recursing forever.
    /// </summary>
    readonly HashSet<long> directories = new HashSet<long>();
    /// <summary>
    /// 64 KiB chunk buffer that every Copy call on this instance reuses.
    /// </summary>
    readonly byte[] buffer = new byte[1 << 16];
    readonly string boot;

    public Disc(string path) {
      try {
        if (Directory.Exists(path)) { folder = Path.GetFullPath(path); WalkFolder("", 0); }
        else {
          image = new DiscImage(path);
          IndexImage();
        }
        boot = FindBoot();
        var elf = Prefix(boot, 52);
        // Checks the ELF magic, class 1 (32-bit), data 1 (little-endian), e_type 2 (executable)
        // and e_machine 8 (MIPS); the 52-byte prefix is the size of a 32-bit ELF header.
        if (elf[0] != 127 || elf[1] != 'E' || elf[2] != 'L' || elf[3] != 'F' ||
            elf[4] != 1 || elf[5] != 1 || BitConverter.ToUInt16(elf, 16) != 2 || BitConverter.ToUInt16(elf, 18) != 8)
          throw new InvalidDataException("The disc boot file is not a PS2 MIPS executable: " + boot);
        foreach (string core in Core) CheckArchive(core);
        foreach (string course in Courses) CheckArchive("TRACKS/" + course + ".RES");
        foreach (string pod in Pods) {
          string basename = "PODS/POD" + pod + "/POD" + pod;
          CheckArchive(basename + ".RES");
          // Camera files only need to exist and be nonempty; their contents are not parsed.
          if (Require(basename + ".CAM").size == 0) throw new InvalidDataException("Empty Racer Revenge pod camera: " + basename);
        }
        foreach (string music in new[] { "AUDIO/RACEMUS.JUK", "AUDIO/RACEMUS.JUB" })
          if (Require(music).size == 0) throw new InvalidDataException("Empty Racer Revenge music file: " + music);
      } catch {
        // Releases the image file handle even when validation fails after it was opened; if
        // DiscImage itself threw, image is still null and Dispose does nothing.
        Dispose();
        throw;
      }
    }

    void Add(string name, Extent extent) {
      // The dictionary compares names case-insensitively, so two names differing only in case
      // count as duplicates; the 65536 cap bounds memory on hostile directory trees.
      if (files.Count >= 65536 || files.ContainsKey(name))
        throw new InvalidDataException("Duplicate path or too many files on the disc: " + name);
      files.Add(name, extent);
    }

    /// <summary>Converts a disc-relative path to a local path and prevents traversal.</summary>
    internal static string ChildPath(string root, string relative) {
      // Backslashes become separators and "." segments are dropped, so "./UI\X.RES" becomes UI and
      // X.RES; "a//b" or a leading slash leaves an empty part that CheckName rejects.
      var parts = relative.Replace('\\', '/').Split('/').Where(part => part != ".").ToArray();
      if (parts.Length == 0) throw new InvalidDataException("Empty disc path.");
      foreach (string part in parts) CheckName(part);
      return Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts));
    }

    /// <summary>Keeps disc paths within one safe component on every Windows volume.</summary>
    static void CheckName(string name) {
      // Trailing dots or spaces are rejected because Windows strips them and distinct disc names
      // could map to one file; device names are rejected with or without an extension, such as NUL
      // or COM1.TXT.
      if (name.Length == 0 || name == "." || name == ".." || name.EndsWith(".") || name.EndsWith(" ") ||
          name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("/") || name.Contains("\\") ||
          Regex.IsMatch(name, @"^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))
        throw new InvalidDataException("Invalid path component on the disc: " + name);
    }

    static bool AssetTree(string name) { return Trees.Contains(name, StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Root files that look like boot executables: either the serial pattern or any .ELF name.
    /// </summary>
    static bool BootName(string name) { return Serial.IsMatch(name) || name.EndsWith(".ELF", StringComparison.OrdinalIgnoreCase); }

    static bool RootFile(string name) {
      return BootName(name) || new[] { "APPSTART.RES", "LOC.RES", "SYSTEM.CNF" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Collects only the game's asset trees and root PS2 files from untrusted dump folders.</summary>
    void WalkFolder(string prefix, int depth) {
      // Depth is counted from the dump root, so at most 21 directory levels are walked.
      if (depth > 20) throw new InvalidDataException("Disc directory nesting is too deep.");
      string path = prefix.Length == 0 ? folder : ChildPath(folder, prefix);
      foreach (string local in Directory.EnumerateFileSystemEntries(path)) {
        string name = Path.GetFileName(local);
        var attributes = File.GetAttributes(local);
        bool directory = (attributes & FileAttributes.Directory) != 0;
        // The root filter runs before CheckName, so unrelated root entries with odd names are
        // skipped rather than failing the whole dump.
        if (prefix.Length == 0 && !(directory ? AssetTree(name) : RootFile(name))) continue;
        CheckName(name);
        // Symlinks and junctions are refused so the walk cannot leave the chosen folder.
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked disc entry: " + name);
        string relative = prefix.Length == 0 ? name : prefix + "/" + name;
        if (directory) WalkFolder(relative, depth + 1);
        else Add(relative, new Extent { size = new FileInfo(local).Length });
      }
    }

    void IndexImage() {
      var descriptor = new byte[2048];
      // Volume descriptors start at sector 16; the scan stops at the first sector without the
      // CD001 signature and version 1, or at the terminator type 255, and gives up after sector
      // 127.
      for (int logical = 16; logical < 128; logical++) {
        image.Read(logical * 2048L, descriptor, 0, descriptor.Length);
        if (Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001" || descriptor[6] != 1 || descriptor[0] == 255) break;
        if (descriptor[0] == 1) {
          // Only a primary descriptor with 2048-byte logical blocks is supported; the root
          // directory record sits at byte 156 and must be at least the 34-byte minimum.
          if (BitConverter.ToUInt16(descriptor, 128) != 2048 || descriptor[156] < 34) break;
          WalkImage("", Record(descriptor, 156), 0);
          return;
        }
      }
      throw new InvalidDataException("No supported ISO9660 primary volume on this disc.");
    }

    Extent Record(byte[] b, int i) {
      // Extent LBA plus the extended attribute record length, both in 2048-byte blocks, gives the
      // byte offset; LBA 20 with length 0 yields 40960.
      long offset = ((long) BitConverter.ToUInt32(b, i + 2) + b[i + 1]) * 2048L;
      long size = BitConverter.ToUInt32(b, i + 10);
      // Comparing against Length minus size avoids overflowing offset plus size. Multi-extent
      // files (flag 0x80) and interleaved files (unit size or gap nonzero) are rejected because a
      // single contiguous extent is assumed.
      if (offset > image.Length - size || (b[i + 25] & 0x80) != 0 || b[i + 26] != 0 || b[i + 27] != 0)
        throw new InvalidDataException("Unsupported or damaged ISO9660 extent.");
      return new Extent { offset = offset, size = size };
    }

    void WalkImage(string prefix, Extent dir, int depth) {
      // Directories are read whole into memory, so their size is capped at 16 MiB.
      if (depth > 20 || dir.size > (16 << 20) || !directories.Add(dir.offset))
        throw new InvalidDataException("Invalid ISO9660 directory.");
      var b = new byte[checked((int) dir.size)];
      image.Read(dir.offset, b, 0, b.Length);
      for (int i = 0; i < b.Length;) {
        int length = b[i];
        // A zero length byte means the rest of this 2048-byte sector is padding; i = 2100 jumps to
        // 4096.
        if (length == 0) { i = (i / 2048 + 1) * 2048; continue; } // ECMA-119 directory padding
        // The name starts at byte 33, so its length byte at 32 must leave the name inside the
        // record.
        if (length < 34 || i + length > b.Length || b[i + 32] > length - 33) throw new InvalidDataException("Invalid ISO9660 directory record.");
        // Skips the single-byte 0 and 1 names, which are the self and parent entries.
        if (b[i + 32] != 1 || b[i + 33] > 1) {
          // Drops the ";1" version suffix and any trailing dot, so "APPSTART.RES;1" becomes
          // APPSTART.RES and "AUDIO." becomes AUDIO.
          string raw = Encoding.ASCII.GetString(b, i + 33, b[i + 32]).Split(';')[0];
          string name = raw.TrimEnd('.');
          bool directory = (b[i + 25] & 2) != 0;
          // Only root entries are filtered; inside the asset trees every record is indexed.
          if (prefix.Length != 0 || (directory ? AssetTree(name) : RootFile(name))) {
            CheckName(name);
            string path = prefix + name;
            var extent = Record(b, i);
            if (directory) WalkImage(path + "/", extent, depth + 1);
            else Add(path, extent);
          }
        }
        i += length;
      }
    }

    Extent Require(string name) {
      Extent extent;
      if (!files.TryGetValue(name, out extent)) throw new InvalidDataException("Missing Racer Revenge disc file: " + name);
      return extent;
    }

    void CheckArchive(string name) {
      var header = Prefix(name, 20);
      // Example: count 4 requires the field at 4 to equal 16 and the file to hold at least 32
      // bytes; odd counts or counts below 2 are rejected.
      long count = BitConverter.ToUInt32(header, 16);
      if (BitConverter.ToUInt32(header, 0) != 3 || BitConverter.ToUInt32(header, 8) != 832 ||
          BitConverter.ToUInt32(header, 12) != 0 || count < 2 || count % 2 != 0 ||
          12 + count != BitConverter.ToUInt32(header, 4) || 28 + count > Require(name).size)
        throw new InvalidDataException("Invalid Racer Revenge resource archive: " + name);
    }

    byte[] Prefix(string name, int length) {
      var extent = Require(name);
      // Guards against reading past a short file; the image path also relies on DiscImage.Read
      // bounds.
      if (length > extent.size) throw new InvalidDataException("Truncated Racer Revenge disc file: " + name);
      var buffer = new byte[length];
      // The folder path loops because Stream.Read may return fewer bytes than requested.
      if (image != null) image.Read(extent.offset, buffer, 0, length);
      else using (var stream = File.OpenRead(ChildPath(folder, name)))
          for (int done = 0; done < length;) {
            int count = stream.Read(buffer, done, length - done);
            if (count == 0) throw new EndOfStreamException();
            done += count;
          }
      return buffer;
    }

    string FindBoot() {
      Extent cnf;
      if (files.TryGetValue("SYSTEM.CNF", out cnf)) {
        // The 64 KiB cap keeps the cast to int and the text read small.
        if (cnf.size > 65536) throw new InvalidDataException("Invalid PS2 SYSTEM.CNF.");
        string text = Encoding.ASCII.GetString(Prefix("SYSTEM.CNF", (int) cnf.size)).TrimEnd('\0');
        // Accepts lines like BOOT2 = cdrom0:\ABCD_123.45;1, allowing cdrom: or cdrom0:, several
        // separators, an optional ;1 and a trailing CR, and captures only a root file name with no
        // path separators.
        var match = Regex.Match(text, @"^[ \t]*BOOT2[ \t]*=[ \t]*cdrom0?:[\\/]+([^\\/;:\r\n]+?)(?:;1)?[ \t]*\r?$",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!match.Success || !BootName(match.Groups[1].Value))
          throw new InvalidDataException("The PS2 SYSTEM.CNF has no supported boot executable.");
        string result = match.Groups[1].Value;
        // The named executable must also be among the indexed root files.
        Require(result);
        return result;
      }
      // Without SYSTEM.CNF only serial-named root files count, not .ELF names, and exactly one
      // must exist.
      var roots = files.Keys.Where(k => k.IndexOf('/') < 0 && Serial.IsMatch(k)).ToArray();
      if (roots.Length != 1) throw new InvalidDataException("Choose a Racer Revenge disc root with SYSTEM.CNF or one PS2 boot executable.");
      return roots[0];
    }

    public IEnumerable<string> GameFiles() {
      // Root files that look like boot executables are left out unless they are the chosen boot
      // file; everything else, including SYSTEM.CNF, is listed in case-insensitive order.
      return files.Keys.Where(k => k.IndexOf('/') >= 0 || !BootName(k) || string.Equals(k, boot, StringComparison.OrdinalIgnoreCase))
                  .OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
    }

    public void Copy(string name, string output) {
      // File.Copy without overwrite throws if output already exists, matching File.Create only in
      // that the target is written whole.
      if (folder != null) { File.Copy(ChildPath(folder, name), output); return; }
      var extent = Require(name);
      using (var destination = File.Create(output)) {
        for (long done = 0; done < extent.size;) {
          // Copies the extent in chunks no larger than the 64 KiB buffer; a zero-size file creates
          // an empty output.
          int count = (int) Math.Min(buffer.Length, extent.size - done);
          image.Read(extent.offset + done, buffer, 0, count);
          destination.Write(buffer, 0, count);
          done += count;
        }
      }
    }

    public void Dispose() { if (image != null) image.Dispose(); }
}
