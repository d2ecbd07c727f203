/*
 * Finds and extracts a disc image from a 7-Zip or ZIP archive by running the bundled 7za.exe: once
 * to list members in technical format, then once per chosen member to stream it to disk. Extract
 * unpacks the executable into the work folder before listing, and members are written under
 * work/media at paths checked by Disc.ChildPath. Each member's declared size bounds what is
 * written, and the returned path is the CUE when present so DiscImage can resolve its BIN relative
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>Extracts one supported 7-Zip/ZIP archive member through an embedded static 7-Zip binary.</summary>
internal static class DiscArchive {
  const string Tool = "7za.exe";
  /// <summary>
  /// 9 GiB cap for image members; a CUE member is limited to 1 MiB instead.
  /// </summary>
  const long MaxDiscBytes = 9L << 30;
  static readonly string[] Extensions = { ".cue", ".bin", ".iso", ".chd" };

  sealed class Member {
    public string name;
    public string path;
    public string extension;
    /// <summary>
    /// Stays -1 until a Size line is parsed, and Extract rejects any member still at -1 or 0.
    /// </summary>
    public long size = -1;
  }

  static List<Member> ListImages(string work, string source) {
    var images = new List<Member>();
    // Each member's attributes follow its Path line, so Size and Encrypted lines apply to current
    // until the next Path line resets it.
    DiscTool.Run(work, Tool, "l -ba -slt -bd -sccUTF-8 -p- -- \"" + source + "\"", stream => {
      var reader = new StreamReader(stream, Encoding.UTF8);
      string line;
      Member current = null;
      while ((line = reader.ReadLine()) != null) {
        if (line.StartsWith("Path = ", StringComparison.Ordinal)) {
          string name = line.Substring(7);
          string extension = Path.GetExtension(name).ToLowerInvariant();
          current = null;
          if (Extensions.Contains(extension)) {
            // Thrown as soon as a third image-like member appears, since at most a CUE and a BIN
            // are usable.
            if (images.Count == 2) throw new InvalidDataException("Choose an archive containing one PS2 disc image or BIN/CUE pair.");
            current = new Member { name = name, extension = extension,
                                   path = Disc.ChildPath(Path.Combine(work, "media"), name) };
            images.Add(current);
          }
        } else if (current != null && line.StartsWith("Size = ", StringComparison.Ordinal)) {
          // NumberStyles.None accepts only digits, so signs, spaces or separators fail the parse.
          if (!long.TryParse(line.Substring(7), NumberStyles.None, CultureInfo.InvariantCulture, out current.size))
            throw new InvalidDataException("Invalid disc image size in the archive.");
        } else if (current != null && line == "Encrypted = +")
          throw new InvalidDataException("Choose an unencrypted archive or the extracted PS2 disc image.");
      }
    }, true);
    return images;
  }

  /// <summary>Extracts the preferred image (CUE if it is paired with BIN) into the work folder.</summary>
  public static string Extract(ZipArchive bundle, string path, string work) {
    DiscTool.Unpack(bundle, work, Tool);
    string source = Path.GetFullPath(path);
    var images = ListImages(work, source);
    var cue = images.Find(m => m.extension == ".cue");
    // Accepts one image of any listed type, or a CUE with a BIN; a CUE without a BIN, or two
    // members with no CUE, is rejected.
    if (images.Count == 0 || cue != null && !images.Exists(m => m.extension == ".bin") || images.Count > 1 && cue == null)
      throw new InvalidDataException("Choose an archive containing one ISO, BIN, CHD, or BIN/CUE pair.");
    foreach (var member in images) {
      long limit = member == cue ? (1L << 20) : MaxDiscBytes;
      if (member.size <= 0 || member.size > limit) throw new InvalidDataException("Invalid archived image size: " + member.name);
      Directory.CreateDirectory(Path.GetDirectoryName(member.path));
      // -i! selects the single member by its listed name and -so streams its bytes to stdout,
      // which the callback writes to disk.
      string arguments = "x -so -bd -bb0 -spd -y -p- \"-i!" + member.name + "\" -- \"" + source + "\"";
      // CreateNew fails if the target already exists, so two members mapping to one path cannot
      // overwrite each other.
      using (var file = new FileStream(member.path, FileMode.CreateNew, FileAccess.Write))
        DiscTool.Run(work, Tool, arguments, stream => {
          byte[] buffer = new byte[1 << 16];
          for (int read; (read = stream.Read(buffer, 0, buffer.Length)) != 0;) {
            // Checked before writing, so output never grows past the size the listing declared.
            if (read > member.size - file.Position) throw new InvalidDataException("Archived image exceeds its declared size.");
            file.Write(buffer, 0, read);
          }
          if (file.Position != member.size) throw new InvalidDataException("Incomplete archived image: " + member.name);
        }, true);
    }
    // The CUE path is returned when present; otherwise the sole image.
    return (cue ?? images[0]).path;
  }
}
