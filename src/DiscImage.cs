/*
 * Presents a CD data track as a flat run of 2048-byte logical sectors, whatever the physical
 * layout. The constructor optionally parses a single-track CUE for the BIN path, mode and start,
 * then probes candidate layouts for an ISO9660 descriptor at logical sector 16; the first match
 * fixes first, stride and payload. Read maps logical byte positions to physical sectors through a
 * 64-sector cache, checking raw sync, headers and Mode 2 subheaders. Length is the logical byte
 * size, and Read rejects any range beyond it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Reads PS2 CD images, both as ISO-2048 and raw 2336/2352-byte sectors, with or without a BIN/CUE sheet.</summary>
internal sealed class DiscImage : IDisposable {
  static readonly Regex CueFile = new Regex(@"^FILE\s+(?:""([^""]+)""|([^""\s]+))\s+BINARY$", RegexOptions.IgnoreCase);
  static readonly Regex CueTrack = new Regex(@"^TRACK\s+\d+\s+(MODE[12]/(?:2048|2336|2352))$", RegexOptions.IgnoreCase);
  /// <summary>
  /// Minutes, seconds and frames; the regex allows frames up to 79, so ReadCue separately rejects
  /// 75 and above.
  /// </summary>
  static readonly Regex CueIndex = new Regex(@"^INDEX\s+01\s+(\d{1,3}):([0-5]\d):([0-7]\d)$", RegexOptions.IgnoreCase);
  const int Block = 2048;
  const int CacheSectors = 64;

  readonly FileStream file;
  /// <summary>
  /// Sized for 64 sectors of the largest 2352-byte layout.
  /// </summary>
  readonly byte[] cache = new byte[CacheSectors * 2352];
  /// <summary>
  /// first is the track start in physical sectors; cached is the logical sector at the start of the
  /// cache, -1 when nothing is cached.
  /// </summary>
  long first = -1, cached = -1;
  /// <summary>
  /// stride is the physical sector size; payload is the offset of the 2048 user bytes inside it.
  /// </summary>
  int stride, payload;
  public long Length { get; private set; }

  static void ReadCue(string cue, out string path, out string mode, out long start) {
    path = null; mode = null; start = -1;
    if (new FileInfo(cue).Length > (1 << 20)) throw new InvalidDataException("The CUE sheet is too large.");
    foreach (string original in File.ReadLines(cue)) {
      string line = original.Trim();
      string verb = line.Split(new[] { ' ', '\t' }, 2)[0].ToUpperInvariant();
      if (verb == "FILE") {
        var m = CueFile.Match(line);
        // Only one FILE line is allowed, and its path is resolved relative to the CUE's folder
        // with traversal checks.
        if (!m.Success || path != null) throw new InvalidDataException("Choose a single-track BINARY CUE for Racer Revenge.");
        string relative = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        string root = Path.GetDirectoryName(Path.GetFullPath(cue));
        path = Disc.ChildPath(root, relative);
      } else if (verb == "TRACK") {
        var m = CueTrack.Match(line);
        if (path == null || mode != null || !m.Success) throw new InvalidDataException("Expected one PS2 CD data track in the CUE sheet.");
        mode = m.Groups[1].Value.ToUpperInvariant();
      } else if (Regex.IsMatch(line, @"^INDEX\s+01\b", RegexOptions.IgnoreCase)) {
        var m = CueIndex.Match(line);
        if (!m.Success || mode == null || start >= 0 || int.Parse(m.Groups[3].Value) >= 75)
          throw new InvalidDataException("Invalid INDEX 01 in the CUE sheet.");
        // Converts MSF to sectors at 75 per second: 00:02:00 gives 150 and 01:00:10 gives 4510.
        start = (int.Parse(m.Groups[1].Value) * 60L + int.Parse(m.Groups[2].Value)) * 75 + int.Parse(m.Groups[3].Value);
      }
    }
    if (start < 0) throw new InvalidDataException("The data track has no INDEX 01 in its CUE sheet.");
  }

  public DiscImage(string path) {
    string mode = null;
    long cueStart = 0;
    if (string.Equals(Path.GetExtension(path), ".cue", StringComparison.OrdinalIgnoreCase)) ReadCue(path, out path, out mode, out cueStart);
    file = File.OpenRead(path);
    try {
      // Without a CUE, tries the track at sector 0 and then after a 150-sector pregap.
      long[] starts = mode != null ? new[] { cueStart } : new long[] { 0, 150 }; // 150-sector pregap
      foreach (long start in starts) {
        // Layouts are tried in a fixed order and the first that shows the CD001 descriptor wins; a
        // CUE mode restricts the candidates to its own layout.
        if ((mode == null || mode.EndsWith("/2048")) && Probe(start, Block, 0)) return;
        if ((mode == null || mode == "MODE2/2352") && Probe(start, 2352, 24)) return;
        if ((mode == null || mode == "MODE1/2352") && Probe(start, 2352, 16)) return;
        if ((mode == null || mode == "MODE2/2336") && Probe(start, 2336, 8)) return;
      }
      throw new InvalidDataException("No ISO9660 PS2 data track found. For a BIN with a CUE sheet, select the CUE.");
    } catch {
      file.Dispose();
      throw;
    }
  }

  bool Probe(long index, int physical, int data) {
    // The descriptor lives at logical sector 16 of the track: start 150 with 2352-byte sectors
    // reads from byte 166 * 2352 = 390432.
    long offset = (index + 16) * physical;
    if (offset + physical > file.Length) return false;
    file.Position = offset;
    Fill(file, cache, 0, physical);
    if (Encoding.ASCII.GetString(cache, data + 1, 5) != "CD001" || cache[data + 6] != 1) return false;
    first = index; stride = physical; payload = data;
    CheckSector(0);
    // Whole physical sectors after the track start, counted as logical bytes: a 1000-sector file
    // with first 150 gives 850 * 2048 = 1740800.
    Length = (file.Length / stride - first) * Block;
    return true;
  }

  void CheckSector(int at) {
    if (stride == Block) return;
    if (stride == 2352) {
      // A raw sector starts with 00, ten FF bytes and 00, and byte 15 holds the mode, 1 for Mode 1
      // and 2 for Mode 2.
      if (cache[at] != 0 || cache[at + 11] != 0 || cache[at + 15] != (payload == 16 ? 1 : 2))
        throw new InvalidDataException("Invalid raw CD sector header.");
      for (int i = 1; i <= 10; i++) if (cache[at + i] != 255) throw new InvalidDataException("Invalid raw CD sync.");
    }
    if (payload == 16) return;
    // The Mode 2 subheader is the 8 bytes before the payload, a 4-byte block written twice; it
    // sits at offset 16 in 2352-byte sectors and 0 in 2336-byte ones.
    int sub = at + payload - 8;
    for (int i = 0; i < 4; i++) if (cache[sub + i] != cache[sub + 4 + i]) throw new InvalidDataException("Invalid Mode 2 XA subheader.");
    // Submode bit 0x20 marks Form 2, whose sectors do not carry 2048 filesystem bytes.
    if ((cache[sub + 2] & 32) != 0) throw new InvalidDataException("Expected a Mode 2 Form 1 filesystem sector.");
  }

  public void Read(long position, byte[] output, int offset, int count) {
    if (position < 0 || count < 0 || position > Length - count) throw new InvalidDataException("Truncated PS2 disc extent.");
    // Plain 2048-byte images map positions directly with no sector checks.
    if (stride == Block) { file.Position = first * stride + position; Fill(file, output, offset, count); return; }
    while (count > 0) {
      long logical = position / Block;
      // Reloads a 64-sector window starting at the requested sector whenever it falls outside the
      // cached range.
      if (cached < 0 || logical < cached || logical >= cached + CacheSectors) {
        cached = logical;
        file.Position = (first + cached) * stride;
        // Shortens the last window so the fill never reads past the final whole sector.
        int sectors = (int) Math.Min(CacheSectors, Length / Block - cached);
        Fill(file, cache, 0, sectors * stride);
      }
      int destination = (int) (logical - cached) * stride;
      CheckSector(destination);
      // Position 200000 is logical sector 97 at byte 1344, so at most 704 bytes come from that
      // sector before moving on.
      int at = (int) (position % Block);
      int n = Math.Min(count, Block - at);
      Buffer.BlockCopy(cache, destination + payload + at, output, offset, n);
      position += n; offset += n; count -= n;
    }
  }

  static void Fill(Stream source, byte[] buffer, int at, int count) {
    while (count > 0) {
      int read = source.Read(buffer, at, count);
      // Fails instead of returning a short buffer when the file ends mid-range.
      if (read == 0) throw new EndOfStreamException("The PS2 image ends inside a data sector.");
      at += read; count -= read;
    }
  }

  public void Dispose() { file.Dispose(); }
}
