/*
 * Finds the newest published translation release from a REST feed and checks it against a fixed
 * source pattern. It then downloads the archive within size limits, extracts the single
 * English.pak from it through the system tar.exe, and swaps that file into the game's
 * Data\Localization folder while keeping a timestamped backup. Extract returns the SHA-256 that
 * Install expects, so a caller runs Latest, Download, Extract and Install in that order. Failures
 * surface as InvalidDataException or IOException with Romanian messages. Per-root install receipts
 * are kept in a JSON settings file, and Local matches the installed English.pak hash against those
 * receipts or one built-in release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZALVIZO {
    public static class Engine {
        /// <summary>
        /// The query asks for at most one visible, non-deleted translation row for windows or all
        /// platforms, newest by published_at and then by id, so Latest only ever reads rows[0].
        /// </summary>
        public const string Feed = "https://translation-db.example/rest/v1/zalvizo_releases?select=id,version,title,download_url,file_name,file_bytes,published_at,platform&kind=eq.translation&is_visible=eq.true&is_deleted=eq.false&platform=in.(windows,all)&order=published_at.desc,id.desc&limit=1";
        /// <summary>
        /// Sent as the apikey header on both feed requests but not on the archive download.
        /// </summary>
        const string Key = "<SUPABASE_PUBLISHABLE_KEY>";
        public const string ProgressFeed = "https://translation-db.example/rest/v1/zalvizo_about_sections?select=translation_percent&id=eq.progress&kind=eq.progress&is_visible=eq.true&limit=1";
        /// <summary>
        /// KnownHash and KnownVersion describe one release that Local recognizes even when no
        /// receipt was saved for the root.
        /// </summary>
        public const string KnownHash = "6e874063de11043f5fa28a6f90ab9d5747c59bda80efa5539ffa421c27d0798c";
        public const string KnownVersion = "v0.7.9";
        /// <summary>
        /// Shared by Latest and the settings methods; TranslationProgress creates its own
        /// serializer instead.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVIZO-Updater", "settings.json");

        /// <summary>
        /// Returns the published completion percent, or null when the response does not hold
        /// exactly one row or the value falls outside 0 to 100; HTTP failures and oversized
        /// responses throw instead.
        /// </summary>
        public static async Task<decimal?> TranslationProgress(CancellationToken token) {
            using (HttpClient client = Http()) {
                // Overrides the 25-second default from Http for this small lookup.
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.Add("apikey", Key);
                using (HttpResponseMessage response = await client.GetAsync(ProgressFeed, token)) {
                    response.EnsureSuccessStatusCode();
                    string text = await response.Content.ReadAsStringAsync();
                    if (text.Length > 10000) throw new InvalidDataException("Răspuns prea mare.");
                    ProjectProgress[] rows = new JavaScriptSerializer().Deserialize<ProjectProgress[]>(text);
                    decimal? value = rows != null && rows.Length == 1 ? rows[0].translation_percent : null;
                    return value != null && value >= 0 && value <= 100 ? value : null;
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh client, and disposing the client disposes this handler too.
        /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
        /// leading to another host. Setting SecurityProtocol is process-wide and replaces the
        /// enabled protocol list with TLS 1.2 only.
        /// </summary>
        public static HttpClient Http() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            HttpClient client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(25);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZALVIZO-Updater/1.0");
            return client;
        }
        /// <summary>
        /// Throws when the feed returns no rows; otherwise returns the single newest row, and only
        /// after Validate has accepted it.
        /// </summary>
        public static async Task<Release> Latest(CancellationToken token) {
            using (HttpClient client = Http()) {
                client.DefaultRequestHeaders.Add("apikey", Key);
                using (HttpResponseMessage response = await client.GetAsync(Feed, token)) {
                    response.EnsureSuccessStatusCode();
                    string text = await response.Content.ReadAsStringAsync();
                    // The limit counts characters of the decoded string, not bytes.
                    if (text.Length > 100000) throw new InvalidDataException("Răspunsul serverului este prea mare.");
                    Release[] rows = Json.Deserialize<Release[]>(text);
                    if (rows == null || rows.Length == 0) throw new InvalidDataException("Nu există o versiune Windows publicată.");
                    Validate(rows[0]);
                    return rows[0];
                }
            }
        }
        /// <summary>
        /// Accepts a release only when its version is non-empty and at most 80 characters, and its
        /// download URL is a plain https link on port 443 of the raw content host with no user
        /// info, query or fragment. The unescaped path must sit under a 40-hex-digit commit folder
        /// of the fixed repository and translation folder and end in .rar, .zip or .7z. Its file
        /// name must equal file_name exactly, file_bytes must lie between 1 and 104857600 (100
        /// MiB), and platform must be windows or all.
        /// </summary>
        public static void Validate(Release r) {
            Uri uri;
            if (r == null || String.IsNullOrWhiteSpace(r.version) || r.version.Length > 80 || !Uri.TryCreate(r.download_url, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "raw.githubusercontent.com" || uri.Port != 443 || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new InvalidDataException("Legătura versiunii nu este validă.");
            // Unescaping turns %20 into spaces, so the regex can match the folder name with spaces
            // and the file name compares against file_name as stored.
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (!Regex.IsMatch(path, @"^/example-translator/zalvizo/[a-fA-F0-9]{40}/Baldur's Gate 3 Romanian Translate/[^/\\]+\.(rar|zip|7z)$", RegexOptions.IgnoreCase) || !String.Equals(Path.GetFileName(path), r.file_name, StringComparison.Ordinal) || r.file_bytes < 1 || r.file_bytes > 104857600 || (r.platform != "windows" && r.platform != "all")) throw new InvalidDataException("Arhiva nu corespunde sursei oficiale ZALVIZO.");
        }

        /// <summary>
        /// Validate runs again here so a Release built or changed after Latest cannot send the
        /// download elsewhere. The output file is opened with CreateNew, so an existing file at
        /// that path makes the call throw rather than be overwritten.
        /// </summary>
        public static async Task Download(Release release, string file, IProgress<int> progress, CancellationToken token) {
            Validate(release);
            // The linked source caps the whole transfer at five minutes while still honoring the
            // caller's token; token is reassigned so every later await uses the capped one.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                linked.CancelAfter(TimeSpan.FromMinutes(5));
                token = linked.Token;
                using (HttpClient client = Http()) {
                    client.Timeout = TimeSpan.FromMinutes(5);
                    // ResponseHeadersRead lets the size header be checked before any of the body
                    // is read.
                    using (HttpResponseMessage response = await client.GetAsync(release.download_url, HttpCompletionOption.ResponseHeadersRead, token)) {
                        response.EnsureSuccessStatusCode();
                        long? expected = response.Content.Headers.ContentLength;
                        // A missing Content-Length is allowed; the loop below then enforces the
                        // size byte by byte.
                        if (expected != null && expected.Value != release.file_bytes) throw new InvalidDataException("Dimensiunea arhivei diferă de cea publicată.");
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                            long done = 0; byte[] buffer = new byte[65536]; int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0) {
                                // Stops as soon as the running total passes file_bytes, so an
                                // oversized body is never written in full.
                                done += n; if (done > release.file_bytes) throw new InvalidDataException("Arhiva depășește dimensiunea publicată.");
                                await output.WriteAsync(buffer, 0, n, token);
                                // Example: with 32768 of 65536 bytes done this reports
                                // 32768*100/65536 = 50; done is a long, so the multiplication
                                // cannot overflow within the 100 MiB limit.
                                if (progress != null) progress.Report((int)(done * 100 / release.file_bytes));
                            }
                            // Catches a body that ends early, which the header check cannot do
                            // when the server sent no Content-Length.
                            if (done != release.file_bytes) throw new InvalidDataException("Descărcarea este incompletă.");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the file, 64 characters long, in the same form as
        /// KnownHash and the expectedHash that Install compares against.
        /// </summary>
        public static string Hash(string path) {
            using (SHA256 sha = SHA256.Create()) using (FileStream s = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        public static string Target(string root) { return Path.Combine(root, "Data", "Localization", "English.pak"); }
        /// <summary>
        /// Rebuilds the path using the on-disk letter case of each folder and uppercases a drive
        /// letter. Only directories are enumerated, so a final file name, or a segment that is not
        /// found or cannot be listed, keeps the given spelling, and later segments are appended
        /// under it.
        /// </summary>
        public static string DisplayPath(string path) {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (root.Length >= 2 && root[1] == ':') root = Char.ToUpperInvariant(root[0]) + root.Substring(1);
            string current = root;
            string[] parts = full.Substring(Path.GetPathRoot(full).Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) {
                string part = parts[i];
                string found = null;
                try { found = Directory.EnumerateDirectories(current).FirstOrDefault(folder => String.Equals(Path.GetFileName(folder), part, StringComparison.OrdinalIgnoreCase)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                current = found ?? Path.Combine(current, part);
            }
            return current;
        }
        /// <summary>
        /// Walks from the file's folder up to the drive root and rejects any existing folder that
        /// is a reparse point, such as a junction or symbolic link, then rejects the file itself if
        /// it is one; a file that does not exist passes.
        /// </summary>
        public static void NoLinks(string path) {
            for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Alege locația reală a jocului, nu o scurtătură sau un folder redirecționat.");
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("English.pak nu poate fi o legătură către alt fișier.");
        }
        /// <summary>
        /// Accepts either the game folder or its Data\Localization folder; in the latter case, when
        /// it holds English.pak, the root is taken from two levels up. The root passes only when
        /// Data\Localization\English.pak exists, at least one of bin\bg3.exe or bin\bg3_dx11.exe
        /// exists, and the path to English.pak contains no reparse points.
        /// </summary>
        public static string ResolveRoot(string folder) {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            if (File.Exists(Path.Combine(root, "English.pak")) && String.Equals(new DirectoryInfo(root).Name, "Localization", StringComparison.OrdinalIgnoreCase)) root = Path.GetFullPath(Path.Combine(root, "..", ".."));
            if (!File.Exists(Target(root)) || (!File.Exists(Path.Combine(root, "bin", "bg3.exe")) && !File.Exists(Path.Combine(root, "bin", "bg3_dx11.exe")))) throw new IOException("Alege folderul Baldurs Gate 3 care conține bin și Data. English.pak trebuie să existe deja în Data\\Localization.");
            NoLinks(Target(root)); return root;
        }
        /// <summary>
        /// Disposes each process handle right after listing it; the result is true when at least
        /// one process named bg3 or bg3_dx11 is running.
        /// </summary>
        public static bool GameRunning() { Process[] items = Process.GetProcessesByName("bg3").Concat(Process.GetProcessesByName("bg3_dx11")).ToArray(); foreach (Process p in items) p.Dispose(); return items.Length != 0; }
        public static void DeleteWork(string path) {
            string full = Path.GetFullPath(path), temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // Deletion is limited to direct children of the temp folder named ZALVIZO-Updater- or
            // ZALVIZO-Test- followed by 32 lowercase hex digits, which is the Guid "N" format.
            if (!String.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(full), @"^ZALVIZO-(Updater|Test)-[a-f0-9]{32}$")) throw new IOException("Folder temporar invalid.");
            // Passing a child path to NoLinks makes it check the work folder itself and every
            // parent for reparse points before the recursive delete.
            if (Directory.Exists(full)) { NoLinks(Path.Combine(full, "check")); Directory.Delete(full, true); }
        }
        /// <summary>
        /// Uses only the tar.exe in the Windows System folder, never one found on PATH.
        /// </summary>
        static string Tar { get { string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"); if (!File.Exists(path)) throw new IOException("Această versiune de Windows nu include tar.exe. Este necesar Windows 10 actualizat sau Windows 11."); return path; } }
        /// <summary>
        /// StandardOutputEncoding applies to the text reader used for the listing, while Extract
        /// reads the extracted file content as raw bytes from BaseStream.
        /// </summary>
        static ProcessStartInfo TarCommand(string args) { return new ProcessStartInfo(Tar, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 }; }
        /// <summary>
        /// Names containing a double quote or line break are rejected because they could not be
        /// wrapped in quotes as a single argument.
        /// </summary>
        static string Quote(string text) { if (text.IndexOf('"') >= 0 || text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0) throw new InvalidDataException("Nume de fișier invalid."); return "\"" + text + "\""; }
        /// <summary>
        /// Runs tar twice: first to list the archive and find exactly one English.pak at its top
        /// level, with or without a ./ prefix, then to stream that entry into destination. Returns
        /// the SHA-256 of the extracted file, which Install later takes as expectedHash.
        /// destination must not exist yet, because it is opened with CreateNew.
        /// </summary>
        public static string Extract(string archive, string destination, CancellationToken token) {
            string inside = null;
            using (Process listed = Process.Start(TarCommand("-tf " + Quote(archive)))) {
                // Both streams are drained asynchronously so tar cannot block on a full pipe while
                // WaitForExit waits.
                listed.StandardError.ReadToEndAsync(); Task<string> output = listed.StandardOutput.ReadToEndAsync();
                if (!listed.WaitForExit(30000)) { listed.Kill(); throw new IOException("Arhiva nu poate fi citită."); }
                string list = output.GetAwaiter().GetResult();
                // A listing longer than 100000 characters is refused, just like a non-zero exit
                // code.
                if (listed.ExitCode != 0 || list.Length > 100000) throw new InvalidDataException("Arhiva este invalidă sau formatul nu este acceptat.");
                string[] names = list.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The ordinal comparison means english.pak or entries inside subfolders do not
                // count, and two matching entries also fail the check below.
                string[] found = names.Where(x => String.Equals(x, "English.pak", StringComparison.Ordinal) || String.Equals(x, "./English.pak", StringComparison.Ordinal)).ToArray();
                if (found.Length != 1) throw new InvalidDataException("Arhiva trebuie să conțină un singur English.pak la rădăcină.");
                inside = found[0];
            }
            token.ThrowIfCancellationRequested();
            // The -xOf options write the entry to standard output, and -- ends option parsing so
            // the entry name is not read as an option.
            using (Process p = Process.Start(TarCommand("-xOf " + Quote(archive) + " -- " + Quote(inside))))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) {
                p.StandardError.ReadToEndAsync(); byte[] buffer = new byte[65536]; long total = 0; int read;
                // Caps the extracted data at 512 MiB (536870912 bytes), counted as it streams, and
                // checks for cancellation after each read.
                try { while ((read = p.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); total += read; if (total > 512L * 1024 * 1024) throw new InvalidDataException("Fișierul extras depășește limita permisă."); output.Write(buffer, 0, read); }
                    if (!p.WaitForExit(30000) || p.ExitCode != 0) throw new InvalidDataException("English.pak nu a putut fi extras.");
                } finally { if (!p.HasExited) p.Kill(); }
            }
            // The extracted file must be at least 16 bytes long and start with the ASCII bytes
            // LSPK.
            using (FileStream f = File.OpenRead(destination)) { byte[] sig = new byte[4]; if (f.Length < 16 || f.Read(sig, 0, 4) != 4 || Encoding.ASCII.GetString(sig) != "LSPK") throw new InvalidDataException("Fișierul extras nu este un pachet valid Baldur's Gate 3."); }
            return Hash(destination);
        }
        /// <summary>
        /// The order matters: resolve the root, refuse while the game runs, rehash the source, copy
        /// it to a temp file beside the target, rehash the copy, check for the game again, check
        /// for links, call beforeReplace, then File.Replace. Because the temp file sits in the same
        /// folder as English.pak, the replace stays on one volume. File.Replace moves the old
        /// English.pak to backup, and that path is returned; the temp file is deleted on success
        /// and on failure.
        /// </summary>
        public static string Install(string root, string source, string expectedHash, Action beforeReplace) {
            root = ResolveRoot(root);
            if (GameRunning()) throw new IOException("Închide Baldur's Gate 3 înainte de actualizare.");
            if (Hash(source) != expectedHash) throw new InvalidDataException("Fișierul pregătit s-a modificat. Reia actualizarea.");
            // Guid-based temp and backup names keep repeated or concurrent runs from colliding.
            string target = Target(root), dir = Path.GetDirectoryName(target), temp = Path.Combine(dir, ".zalvizo-" + Guid.NewGuid().ToString("N") + ".tmp"), backupDir = Path.Combine(dir, "ZALVIZO-Backups");
            NoLinks(Path.Combine(backupDir, "backup.pak")); Directory.CreateDirectory(backupDir);
            // The name combines the local time as yyyyMMdd-HHmmss with the first six hex
            // characters of a new Guid.
            string backup = Path.Combine(backupDir, "English-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pak");
            try { File.Copy(source, temp, false); if (Hash(temp) != expectedHash) throw new IOException("Verificarea copiei pregătite a eșuat."); if (GameRunning()) throw new IOException("Jocul a fost pornit. Închide-l și reia actualizarea."); NoLinks(target); if (beforeReplace != null) beforeReplace(); File.Replace(temp, target, backup, false); return backup; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Unreadable or invalid settings fall back to defaults. The serializer builds Installs
        /// without the case-insensitive comparer, so its records are copied into a fresh map; a
        /// missing map stays empty so Local can look records up.
        /// </summary>
        public static Settings LoadSettings() { try { Settings s = Json.Deserialize<Settings>(File.ReadAllText(SettingsPath)); if (s != null) { Dictionary<string, Receipt> installs = new Settings().Installs; if (s.Installs != null) foreach (KeyValuePair<string, Receipt> item in s.Installs) installs[item.Key] = item.Value; s.Installs = installs; return s; } } catch { } return new Settings(); }
        /// <summary>
        /// Writes to a uniquely named temp file first and then replaces or moves it over
        /// settings.json, so a failed write leaves the previous file in place; the UTF-8 text is
        /// written without a byte order mark.
        /// </summary>
        public static void SaveSettings(Settings settings) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)); string temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(temp, Json.Serialize(settings), new UTF8Encoding(false)); if (File.Exists(SettingsPath)) File.Replace(temp, SettingsPath, null); else File.Move(temp, SettingsPath); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// Returns null for an empty root. Otherwise it hashes the installed English.pak and
        /// returns the saved receipt for this root when its hash still matches, a built-in receipt
        /// when the hash equals KnownHash, or a receipt that holds only the hash.
        /// </summary>
        public static Receipt Local(string root, Settings settings) {
            if (String.IsNullOrEmpty(root)) return null;
            string hash = Hash(Target(root)); Receipt saved; if (settings.Installs.TryGetValue(root, out saved) && saved.Hash == hash) return saved;
            if (hash == KnownHash) return new Receipt { Version = KnownVersion, Hash = hash, Published = "2026-10-20T01:07:12.206087+03:00", Url = "https://raw.githubusercontent.com/example-translator/zalvizo/7c6044094b37ef8c6dd3f69e6016fa2584b60213/Baldur's%20Gate%203%20Romanian%20Translate/Baldurs_Gate_3_RO_20.10.2026_7933.rar" };
            return new Receipt { Hash = hash };
        }
        /// <summary>
        /// An install counts as current only when its receipt URL equals the latest download_url,
        /// so a receipt that holds only a hash never counts, even when the file matches.
        /// </summary>
        public static bool Current(Receipt installed, Release latest) { return installed != null && latest != null && installed.Url == latest.download_url; }
        /// <summary>
        /// Gathers candidate Steam folders from the registry, current user first and then the
        /// 32-bit machine key, followed by the two Program Files folders, and lets DetectSteam
        /// search them. Registry errors are ignored, so detection falls back to the default
        /// folders.
        /// </summary>
        public static string Detect() {
            List<string> roots = new List<string>();
            // SteamPath is preferred; InstallPath is read only when SteamPath is absent.
            try { foreach (string key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" }) { object v = Registry.GetValue(key, "SteamPath", null) ?? Registry.GetValue(key, "InstallPath", null); if (v != null) roots.Add(v.ToString()); } } catch { }
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));
            return DetectSteam(roots);
        }
        /// <summary>
        /// Searches each given Steam folder, then every library path listed in the
        /// steamapps\libraryfolders.vdf files, with case-insensitive duplicates removed. Returns
        /// the first steamapps\common\Baldurs Gate 3 folder that ResolveRoot accepts, or null.
        /// </summary>
        public static string DetectSteam(IEnumerable<string> steamRoots) {
            List<string> libraries = steamRoots.Where(x => !String.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> candidates = new List<string>(libraries);
            foreach (string library in libraries) {
                try {
                    string text = File.ReadAllText(Path.Combine(library, "steamapps", "libraryfolders.vdf"));
                    // Captures the value of each "path" "value" pair; the file escapes
                    // backslashes, so each doubled backslash is collapsed to one, turning
                    // D:\\Games into D:\Games.
                    foreach (Match m in Regex.Matches(text, "\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"")) {
                        candidates.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                } catch { }
            }
            foreach (string library in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
                // Any failure, including a folder that does not exist, just moves the search on to
                // the next candidate.
                try { return ResolveRoot(Path.Combine(library, "steamapps", "common", "Baldurs Gate 3")); } catch { }
            }
            return null;
        }
    }
}
