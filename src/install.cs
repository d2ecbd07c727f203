/*
 * Installs the game into a new folder. It builds the install in a hidden staging folder beside the
 * destination and renames that folder into place only once every step has succeeded. Run checks
 * any supplied ROM files against SHA-256 digests from the embedded content.zip, then unpacks the
 * PS2 disc image, first unwrapping archive or CHD containers. It then copies the game files, adds
 * the selected bundle sections, and runs a bundled Python converter when ROMs were given. Ready
 * and Current find a finished install either beside the running executable or through a locator
 * file that Run writes after a successful install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

static class Install {
  public const string Game = "RacerRevengePC.exe";
  public const string Launcher = "RacerRevengeLauncher.exe";
  /// <summary>
  /// Written last, just before the staging folder is moved into place, so Ready only accepts
  /// folders that finished installing.
  /// </summary>
  const string Marker = ".rrpc-install";

  public static bool Ready(string dir) {
    return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Marker)) && File.Exists(Path.Combine(dir, Game));
  }

  /// <summary>
  /// Prefers the executable's own folder, so a launcher running inside an install finds it;
  /// otherwise follows the path saved by Run. Returns null when neither holds a finished install.
  /// </summary>
  public static string Current() {
    var root = AppDomain.CurrentDomain.BaseDirectory;
    if (Ready(root)) return root;
    var locator = Path.Combine(root, "RacerRevenge.install-path");
    if (File.Exists(locator)) {
      var path = File.ReadAllText(locator).Trim();
      if (Ready(path)) return path;
    }
    return null;
  }

  static string Digest(Stream s) {
    // Produces lowercase hex without dashes, the form compared against the digests read from the
    // bundle's tables.
    using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// Reads name.tsv from the bundle into a map from the second tab-separated field to the first,
  /// ignoring case on keys. Each line needs at least two fields, and a repeated key throws because
  /// Add is used.
  /// </summary>
  static Dictionary<string, string> Rows(ZipArchive bundle, string name) {
    var rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    using (var r = new StreamReader(bundle.GetEntry(name + ".tsv").Open()))
      for (string line; (line = r.ReadLine()) != null;) { var v = line.Split('\t'); rows.Add(v[1], v[0]); }
    return rows;
  }

  /// <summary>
  /// Resolves relative under root and rejects any result not strictly inside it; "..\x" or an
  /// absolute path throws. Root itself is also rejected, since the prefix check includes a trailing
  /// separator.
  /// </summary>
  static string Safe(string root, string relative) {
    var path = Path.GetFullPath(Path.Combine(root, relative));
    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path.");
    return path;
  }

  /// <summary>
  /// Matches zip entries by file name alone, ignoring folders inside the zip; directory entries
  /// have an empty Name and are skipped. Every listed file must be present with a matching digest,
  /// and extra files are ignored. Two entries sharing a listed name make ToDictionary throw.
  /// </summary>
  static void VerifyArcade(string path, Dictionary<string, string> files) {
    using (var zip = new ZipArchive(File.OpenRead(path))) {
      var entries = zip.Entries.Where(e => e.Name.Length > 0 && files.ContainsKey(e.Name))
        .ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
      foreach (var file in files) {
        ZipArchiveEntry entry;
        if (!entries.TryGetValue(file.Key, out entry)) throw new InvalidDataException("Racer Arcade ROM set is missing " + file.Key);
        using (var stream = entry.Open()) if (Digest(stream) != file.Value)
          throw new InvalidDataException("Racer Arcade ROM mismatch: " + file.Key);
      }
    }
  }

  static void VerifyN64(string path, string expected) {
    var info = new FileInfo(path);
    // The multiple-of-four size keeps both swap loops below from running past the end, and files
    // over 64 MiB are refused before being read into memory.
    if (info.Length < 4 || info.Length > 64 * 1024 * 1024 || info.Length % 4 != 0)
      throw new InvalidDataException("Invalid N64 ROM size.");
    var bytes = File.ReadAllBytes(path);
    // Normalizes byte order before hashing, so one digest covers all three dump formats. Pairs are
    // swapped when the file starts 37 80, whole 32-bit words are reversed when it starts 40 12,
    // and anything else is hashed as is.
    if (bytes[0] == 0x37 && bytes[1] == 0x80) for (int i = 0; i < bytes.Length; i += 2) {
      var b = bytes[i]; bytes[i] = bytes[i + 1]; bytes[i + 1] = b;
    } else if (bytes[0] == 0x40 && bytes[1] == 0x12)
      for (int i = 0; i < bytes.Length; i += 4) Array.Reverse(bytes, i, 4);
    using (var stream = new MemoryStream(bytes))
      if (Digest(stream) != expected) throw new InvalidDataException("Select the supported USA Episode I Racer N64 ROM (.z64, .v64 or .n64).");
  }

  /// <summary>
  /// Extracts the converter bundle into stage\Import and runs its Python script, passing paths
  /// through environment variables, then deletes Import. On failure Import stays behind and is
  /// removed with the staging folder by Run.
  /// </summary>
  static void ConvertRoms(ZipArchive bundle, string stage, string arcade, string n64, Action<int, string> status) {
    var root = Path.Combine(stage, "Import");
    Directory.CreateDirectory(root);
    var zip = Path.Combine(root, "converter.zip");
    using (var source = bundle.GetEntry("converter.zip").Open())
    using (var target = File.Create(zip)) source.CopyTo(target);
    using (var converter = new ZipArchive(File.OpenRead(zip)))
      foreach (var entry in converter.Entries) {
        // Every extracted path goes through Safe, so no entry can be written outside Import. A folder
        // entry (empty Name) only creates its folder.
        var path = Safe(root, entry.FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (entry.Name.Length == 0) continue;
        using (var s = entry.Open()) using (var t = File.Create(path)) s.CopyTo(t);
      }
    File.Delete(zip);
    var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"), "-B -u convert.py") {
      WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true
    };
    start.EnvironmentVariables["RR_CONVERT_ROOT"] = root;
    start.EnvironmentVariables["RR_CONVERT_STOCK"] = stage;
    start.EnvironmentVariables["RR_IMPORT_ARCADE"] = arcade;
    start.EnvironmentVariables["RR_IMPORT_N64"] = n64;
    start.EnvironmentVariables["OPENBLAS_NUM_THREADS"] = "1";
    start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
    // Temporary files go inside Import, so they are deleted along with it.
    start.EnvironmentVariables["TMP"] = root;
    start.EnvironmentVariables["TEMP"] = root;
    string lastError = "";
    using (var process = new System.Diagnostics.Process()) {
      process.StartInfo = start;
      // Keeps only the last non-blank stderr line, for the failure message.
      process.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data; };
      process.Start();
      // Stderr is read asynchronously while stdout is read on this thread, so neither pipe can
      // fill up and stall the converter.
      process.BeginErrorReadLine();
      for (string line; (line = process.StandardOutput.ReadLine()) != null;)
        if (line.StartsWith("Importing ") || line.StartsWith("Packaging "))
          status(92, line);
      process.WaitForExit();
      if (process.ExitCode != 0) throw new IOException("ROM conversion failed. " + lastError);
    }
    Directory.Delete(root, true);
  }

  /// <summary>
  /// Requires a PS2 image and a destination; arcade and n64 must be both given or both empty.
  /// Reports progress from 0 to 100 through status and returns the full path of the installed
  /// folder.
  /// </summary>
  public static string Run(string ps2, string arcade, string n64, string destination, Action<int, string> status) {
    if (string.IsNullOrWhiteSpace(ps2) || string.IsNullOrWhiteSpace(destination))
      throw new ArgumentException("Choose the PS2 game and installation folder.");
    if (string.IsNullOrWhiteSpace(arcade) != string.IsNullOrWhiteSpace(n64))
      throw new ArgumentException("The full installation requires both Racer Arcade and Episode I Racer.");
    var output = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
    var parent = Path.GetDirectoryName(output);
    // A drive root has no parent, and an existing target is refused so nothing already on disk is
    // overwritten.
    if (string.IsNullOrEmpty(parent) || Directory.Exists(output) || File.Exists(output))
      throw new IOException("Choose a new installation folder. Existing folders are preserved.");
    var source = Path.GetFullPath(ps2).TrimEnd(Path.DirectorySeparatorChar);
    if (Directory.Exists(source) && output.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new IOException("Choose an installation outside the source disc folder.");
    Directory.CreateDirectory(parent);
    // Staging beside the output keeps it on the same volume, so the final Directory.Move is a
    // rename.
    var stage = Path.Combine(parent, ".rrpc-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    try {
      using (var content = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("content.zip"))
      using (var bundle = new ZipArchive(content)) {
        if (!string.IsNullOrEmpty(arcade)) { status(0, "Verifying Racer Arcade"); VerifyArcade(arcade, Rows(bundle, "arcade")); }
        if (!string.IsNullOrEmpty(n64)) { status(1, "Verifying Episode I Racer"); VerifyN64(n64, Rows(bundle, "n64")["USA"]); }
      var launch = ps2;
      var extracted = Path.Combine(stage, "DiscImport");
      var container = DiscTool.Format(launch);
      // An archive may itself contain a CHD, so the format is checked again after unpacking.
      if (container == DiscContainer.Archive) {
        status(2, "Opening archived PS2 disc");
        launch = DiscArchive.Extract(bundle, launch, extracted); container = DiscTool.Format(launch);
      }
      if (container == DiscContainer.Chd) {
        status(2, "Reading compressed PS2 disc");
        launch = Chd.Extract(bundle, launch, extracted);
      }
      using (var disc = new Disc(launch)) {
          var files = disc.GameFiles().ToArray();
          var reported = -1;
          for (var i = 0; i < files.Length; i++) {
            // Spreads the copy over 3–87 percent: with 200 files, i = 100 gives 3 + 8500 / 200 =
            // 45. Status is only sent when the integer percent changes.
            var percent = 3 + 85 * i / files.Length;
            if (percent != reported) { status(percent, "Installing Racer Revenge"); reported = percent; }
            var target = Safe(stage, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            disc.Copy(files[i], target);
          }
        }
        // The unpacked disc is removed only after the Disc above has been disposed.
        if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        status(89, "Installing the game and selected content");
        foreach (var entry in bundle.Entries) {
          var split = entry.FullName.IndexOf('/');
          if (split < 0 || entry.Name.Length == 0) continue;
          var section = entry.FullName.Substring(0, split);
          // Entries under base/ are always installed; arcade/ and n64/ entries only when that ROM
          // was supplied. The first path segment is stripped, and entries with no folder and folder
          // entries are skipped.
          if (section != "base" && !(section == "arcade" && !string.IsNullOrEmpty(arcade)) && !(section == "n64" && !string.IsNullOrEmpty(n64))) continue;
          var target = Safe(stage, entry.FullName.Substring(split + 1));
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          using (var s = entry.Open()) using (var t = File.Create(target)) s.CopyTo(t);
          // Files of this template are also copied into DLC; Substring(33) drops the 33-character
          // prefix base/Templates/demolition-pugwis/.
          if (entry.FullName.StartsWith("base/Templates/demolition-pugwis/", StringComparison.Ordinal)) {
            var master = Safe(stage, "DLC/demolition-pugwis/" + entry.FullName.Substring(33));
            Directory.CreateDirectory(Path.GetDirectoryName(master));
            File.Copy(target, master);
          }
        }
        if (!string.IsNullOrEmpty(arcade) || !string.IsNullOrEmpty(n64)) {
          status(90, "Preparing offline conversion tools");
          ConvertRoms(bundle, stage, arcade, n64, status);
        }
      }
      Directory.CreateDirectory(Path.Combine(stage, "DLC"));
      // The running executable is copied in as the launcher.
      File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, Path.Combine(stage, Launcher));
      File.WriteAllText(Path.Combine(stage, Marker), "1\n");
      Directory.Move(stage, output);
    } finally {
      // Removes a leftover staging folder after any failure; after a successful move the folder no
      // longer exists.
      if (Directory.Exists(stage)) Directory.Delete(stage, true);
    }
    try {
      // Saving the path lets Current find the install when the launcher runs from this folder
      // again.
      File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RacerRevenge.install-path"), output);
    } catch (UnauthorizedAccessException) {
      // The stable installed executable remains usable even when a disposable download folder is read-only.
    } catch (IOException) { }
    status(100, "Installed");
    return output;
  }
}
