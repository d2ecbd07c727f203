/*
 * Classifies an input path by its leading magic bytes and runs bundled command-line tools from a
 * work folder. Format lets callers choose between opening the path directly, converting a CHD or
 * extracting an archive. Unpack copies a named executable out of the bundle ZIP into the work
 * folder, and Run starts it from there, so Unpack must come first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

internal enum DiscContainer { Plain, Chd, Archive }

/// <summary>Detects supported disc inputs and runs their embedded static converter/extractor.</summary>
internal static class DiscTool {
  public static DiscContainer Format(string path) {
    if (Directory.Exists(path)) return DiscContainer.Plain;
    var header = new byte[8];
    using (var stream = File.OpenRead(path))
      if (stream.Read(header, 0, header.Length) < header.Length) return DiscContainer.Plain;
    if (Encoding.ASCII.GetString(header) == "MComprHD") return DiscContainer.Chd;
    // The 6-byte 7z signature or a ZIP local file header marks an archive.
    if (header[0] == 0x37 && header[1] == 0x7A && header[2] == 0xBC && header[3] == 0xAF && header[4] == 0x27 && header[5] == 0x1C ||
        header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
      return DiscContainer.Archive;
    return DiscContainer.Plain;
  }

  public static void Unpack(ZipArchive bundle, string work, string executable) {
    Directory.CreateDirectory(work);
    using (var input = bundle.GetEntry(executable).Open())
    using (var output = File.Create(Path.Combine(work, executable))) input.CopyTo(output);
  }

  /// <summary>Streams the executable's stdout to the caller so a PS2 image is never buffered in memory.</summary>
  public static void Run(string work, string executable, string arguments, Action<Stream> read, bool allowWarning = false) {
    var info = new ProcessStartInfo(Path.Combine(work, executable), arguments) {
      WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
    // Points temporary files at the work folder alongside the tool's other output.
    info.EnvironmentVariables["TMP"] = info.EnvironmentVariables["TEMP"] = work;
    string detail = "";
    using (var process = new Process { StartInfo = info }) {
      // Keeps the last nonblank stderr line, capped at 512 characters, for the failure message.
      process.ErrorDataReceived += (sender, e) => {
        if (!string.IsNullOrWhiteSpace(e.Data)) detail = e.Data.Substring(0, Math.Min(e.Data.Length, 512));
      };
      process.Start();
      // Closing stdin makes any prompt see end of input instead of blocking.
      process.StandardInput.Close();
      process.BeginErrorReadLine();
      try { read(process.StandardOutput.BaseStream); }
      catch {
        // Kills the tool when the callback throws so the process does not linger; the catch covers
        // a process that exits between the check and the kill.
        try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit();
        throw;
      }
      process.WaitForExit();
      // Exit code 1 is accepted only when the caller allows warnings; any other nonzero code fails
      // with the captured stderr detail.
      if (process.ExitCode != 0 && !(allowWarning && process.ExitCode == 1)) throw new InvalidDataException(executable + " could not read the disc image. " + detail);
    }
  }
}
