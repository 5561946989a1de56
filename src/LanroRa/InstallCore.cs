using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace LanroRa
{
    /// <summary>
    /// The installer's logic that does not need a screen: payload discovery, the launcher scan,
    /// the Administrator check, the copy and the clean-up of old packs.
    /// </summary>
    public static class InstallCore
    {
        // Payload files, in order.
        public static readonly string[] ResPacks = { "LanroRa Dark UI.zip" };

        /// <summary>
        /// This is the fixed destination name for every target. The cleanup keeps it by name, since
        /// it also starts with "lanrora" and would otherwise be removed.
        /// </summary>
        public const string ShaderCanonical = "LanroRa.zip";

        // ---------------------------------------------------------------- discovery
        /// <summary>
        /// Find the shader zip. A wildcard rather than the exact name, because the real zip is
        /// versioned, e.g. "LanroRa 7.01 Beta.zip".
        /// Excludes the Dark UI zip, which has the same prefix.
        /// </summary>
        public static string FindShaderZip(string baseDir)
        {
            // Null means no shader zip, whether the folder is missing or cannot be listed.
            if (!Directory.Exists(baseDir)) return null;
            string[] all;
            try { all = Directory.GetFiles(baseDir, "LanroRa*.zip"); }
            catch { return null; }

            string first = null;
            foreach (string f in all)
            {
                string n = Path.GetFileName(f);
                // "LanroRa Dark UI.zip" also matches the wildcard, so it must be skipped or it
                // could be installed as the shaderpack.
                if (n.IndexOf("Dark UI", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Prefer the canonical name when it is present. Otherwise take the first versioned zip.
                if (string.Equals(n, ShaderCanonical, StringComparison.OrdinalIgnoreCase)) return f;
                // With no canonical name present, the result is the first match in
                // Directory.GetFiles order, not the highest version.
                if (first == null) first = f;
            }
            return first;
        }

        /// <summary>What is actually missing before install can run. Empty list = all good.</summary>
        public static List<string> MissingPayload(string baseDir)
        {
            List<string> missing = new List<string>();
            // The real name is versioned, so this list shows a pattern rather than a file name.
            if (FindShaderZip(baseDir) == null) missing.Add("LanroRa <version>.zip");
            foreach (string rp in ResPacks)
                if (!File.Exists(Path.Combine(baseDir, rp))) missing.Add(rp);
            return missing;
        }

        // ---------------------------------------------------------------- admin
        /// <summary>
        /// Is this process running as administrator?
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                // Any failure, including on a system without Windows identities, is treated as not
                // an administrator.
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------- detail
        /// <summary>
        /// Exception type and message, followed by the InnerException's when there is one.
        /// </summary>
        public static string Detail(Exception ex)
        {
            if (ex == null) return "(no exception)";
            string m = ex.GetType().Name + ": " + ex.Message;
            if (ex.InnerException != null)
                m += "  <- " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
            return m;
        }

        /// <summary>
        /// Turn a raw failure into something a player can act on.
        /// destExisted distinguishes a locked open file from a folder we cannot write into at all.
        /// </summary>
        public static string AccessHelp(string raw)
        {
            return AccessHelp(raw, null, false);
        }

        public static string AccessHelp(string raw, string destDir, bool destExisted)
        {
            string msg = raw + "  ||  ";
            if (destExisted)
            {
                // File is there and we could not replace it, most likely because the game still has it open.
                msg += "That file ALREADY EXISTS and could not be replaced. Most likely Minecraft " +
                       "or your launcher is running and holding it open - resource packs stay " +
                       "locked while the game is open. FIX: fully quit Minecraft AND the launcher " +
                       "(CurseForge / Modrinth / Prism), then run this again. Otherwise delete " +
                       "the old file yourself and re-run.";
            }
            else
            {
                // RunInstall counts a failure as blocked by searching for "BLOCKED BY WINDOWS".
                // Changing this wording silently turns off its early stop. Only this branch
                // produces it, so only a missing or unwritable destination counts, never a locked
                // existing file.
                msg += "BLOCKED BY WINDOWS - Could not write into that folder. Fully quit Minecraft and your " +
                       "launcher, then run this again.";
            }
            msg += "  ||  Only if EVERY copy in this run failed does that suggest Windows " +
                   "ransomware protection: " +
                   "Windows Security > Virus & threat protection > Ransomware protection > " +
                   "\"Allow an app through Controlled folder access\". If some copies " +
                   "succeeded, that is NOT the cause.";
            if (!string.IsNullOrEmpty(destDir))
                msg += "  ||  You can also drag the file into " + destDir + " yourself.";
            return msg;
        }

        // ---------------------------------------------------------------- byte-wise copy
        /// <summary>
        /// True when both files exist and have identical bytes.
        /// </summary>
        private static bool SameContent(string a, string b)
        {
            try
            {
                FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
                if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
                // ReadWrite sharing lets the comparison open a file the game or launcher still
                // holds open.
                using (FileStream s1 = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream s2 = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] x = new byte[65536], y = new byte[65536];
                    while (true)
                    {
                        // Equal lengths were checked first. Once both reads return 0 together,
                        // both files ended with every byte matched.
                        int n1 = s1.Read(x, 0, x.Length), n2 = s2.Read(y, 0, y.Length);
                        if (n1 != n2) return false;
                        if (n1 == 0) return true;
                        for (int i = 0; i < n1; i++) if (x[i] != y[i]) return false;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Stream the file across ourselves instead of using File.Copy.
        /// </summary>
        private static void WriteBytes(string sourceFile, string dest)
        {
            // Stream across and release both handles immediately.
            using (FileStream fsIn = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream fsOut = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The destination was opened with FileMode.Create, so an existing file is
                // truncated before the bytes are written.
                fsIn.CopyTo(fsOut);
            }
        }

        public class CopyResult
        {
            public bool Ok;
            public string Name, Msg;
            public CopyResult(bool ok, string name, string msg) { Ok = ok; Name = name; Msg = msg; }
        }

        /// <summary>
        /// Copy to <paramref name="destDir"/> under a CHOSEN name.
        ///
        /// There are two different files here and they must not be confused:
        ///   SOURCE  the versioned payload zip e.g. "LanroRa 7.01 Beta.zip" - it changes every
        ///           release, so it cannot be a hard-coded name.
        ///   DEST    the stable FILE NAME, e.g. LanroRa.zip, that Minecraft shows in the
        ///           shader list.
        /// </summary>
        public static CopyResult CopyAs(string sourceFile, string destDir, string destName)
        {
            // The name is worked out before the try so the outer catch can still report it. A null
            // source gives an empty name here; the "(none)" return below covers it.
            string name = destName ?? Path.GetFileName(sourceFile ?? "");
            try
            {
                if (string.IsNullOrEmpty(sourceFile))
                    return new CopyResult(false, "(none)", "internal error: empty source path");
                if (!File.Exists(sourceFile))
                    return new CopyResult(false, name, "not found at " + sourceFile);

                // This goes through AccessHelp without destExisted, so it carries the blocked
                // wording and counts toward RunInstall's limit.
                try { Directory.CreateDirectory(destDir); }
                catch (Exception exc) { return new CopyResult(false, name, AccessHelp("could not create " + destDir + " - " + Detail(exc))); }

                string dest = Path.Combine(destDir, name);
                // A directory at the destination path would make all three attempts fail with a
                // less useful error, so it is reported on its own.
                if (Directory.Exists(dest))
                    return new CopyResult(false, name, "a FOLDER named \"" + name + "\" already exists there - rename or remove it");

                // Skip a copy that is already identical, so the game never sees the file missing
                // while it is being rewritten.
                if (File.Exists(dest) && SameContent(sourceFile, dest))
                    return new CopyResult(true, name, destDir + "  (already up to date - not rewritten)");

                // A read-only target would make every overwrite below fail. If clearing the flag
                // fails, that is ignored and the copy attempts report the real error.
                if (File.Exists(dest))
                {
                    try
                    {
                        FileAttributes a = File.GetAttributes(dest);
                        if ((a & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            File.SetAttributes(dest, a & ~FileAttributes.ReadOnly);
                    }
                    catch { }
                }

                // 1) File.Copy straight over the old name.
                Exception last = null;
                // The three attempts run in order, and each success is confirmed by Verify. last
                // keeps only the most recent exception, so the reported cause is that of the final
                // attempt.
                try { File.Copy(sourceFile, dest, true); return Verify(dest, name, destDir); }
                catch (Exception e) { last = e; }

                // 2) Byte-wise write.
                try { WriteBytes(sourceFile, dest); return Verify(dest, name, destDir); }
                catch (Exception e) { last = e; }

                // 3) Write under a temp name then move it over. The temp file is removed on
                //    failure so no ".new" is left behind.
                string tmp = Path.Combine(destDir, name + ".new");
                try
                {
                    // FileMode.Create truncates any ".new" left by an earlier run rather than
                    // failing on it.
                    WriteBytes(sourceFile, tmp);
                    // A failed delete is ignored on purpose. File.Move then throws because dest
                    // still exists, and that exception becomes the one reported.
                    try { File.Delete(dest); } catch { }
                    File.Move(tmp, dest);
                    return Verify(dest, name, destDir);
                }
                catch (Exception e) { last = e; try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }

                // Checking File.Exists(dest) after all attempts picks the help text. If the old
                // file is still there it was most likely locked. If not, the folder itself refused
                // the write, and that is what counts toward RunInstall's blocked limit.
                return new CopyResult(false, name,
                    AccessHelp(Detail(last), destDir, File.Exists(dest)));
            }
            catch (Exception ex) { return new CopyResult(false, name, Detail(ex)); }
        }

        private static CopyResult Verify(string dest, string name, string destDir)
        {
            // Only existence is checked, not content or length.
            if (!File.Exists(dest))
                return new CopyResult(false, name, "copy reported success but the file is not there");
            return new CopyResult(true, name, destDir);
        }

        /// <summary>
        /// Remove OLD shaderpacks this installer put there.
        ///
        /// Minecraft builds the shader list by scanning the folder, so two copies of the same
        /// shaders under different names would be offered twice.
        ///
        /// We only ever touch a name that looks like OUR OWN packaging (a "LanroRa..." prefixed
        /// zip), keeping the name given in keepName. Hand-made packs are never touched.
        /// </summary>
        public static List<string> CleanOldShaderpacks(string shaderDir, string keepName, bool backup)
        {
            List<string> log = new List<string>();
            if (!Directory.Exists(shaderDir)) return log;

            string[] files;
            try { files = Directory.GetFiles(shaderDir); }
            catch { return log; }

            foreach (string f in files)
            {
                string name = Path.GetFileName(f);
                if (string.Equals(name, keepName, StringComparison.OrdinalIgnoreCase)) continue;

                string low = name.ToLowerInvariant();
                // Both a plain zip and one turned off by renaming it to .zip.disabled.
                if (!low.EndsWith(".zip") && !low.EndsWith(".zip.disabled")) continue;
                // Matches any spelling this installer has used, including old install hint files.
                bool ours = low.StartsWith("lanrora") ||
                            low.StartsWith("use lanrora installer") ||
                            low.StartsWith("use the installer");
                if (!ours) continue;

                try
                {
                    if (backup)
                    {
                        // The backup folder is a directory, so later GetFiles scans never list it.
                        // A backup with the same name overwrites the earlier one.
                        string bdir = Path.Combine(shaderDir, "old-packs-backup");
                        Directory.CreateDirectory(bdir);
                        File.Copy(f, Path.Combine(bdir, name), true);
                        log.Add("backed up " + name);
                    }
                    // If the backup copy throws, control jumps to the catch and the original is
                    // not deleted.
                    File.Delete(f);
                    log.Add("removed old " + name);
                }
                catch (Exception ex)
                {
                    // Locked files are typical if the game is running - report, do not fail.
                    log.Add("could not remove " + name + ": " + ex.Message);
                }
            }
            return log;
        }

        // ---------------------------------------------------------------- discovery (pure path logic)
        public class Hit
        {
            public string Label, Path;
            public Hit(string label, string path) { Label = label; Path = path; }
        }

        /// <summary>
        /// Find .minecraft folders. Path logic only - no filesystem writes.
        /// OS-specific roots are passed IN so the result is testable on any OS.
        /// </summary>
        public static List<Hit> FindInstalls(string appData, string userProfile)
        {
            List<Hit> found = new List<Hit>();
            Action<string, string> add = delegate(string label, string path)
            {
                // Missing folders are skipped. Paths are compared after GetFullPath, ignoring
                // case, so one folder reached two ways is listed once, under the first label.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                string canon;
                try { canon = Path.GetFullPath(path); } catch { return; }
                foreach (Hit h in found)
                    if (string.Equals(h.Path, canon, StringComparison.OrdinalIgnoreCase)) return;
                found.Add(new Hit(label, canon));
            };

            // The default folder is added first, so it keeps its own label if a launcher points at
            // the same place.
            add("Default (.minecraft)", Path.Combine(appData, ".minecraft"));

            // Many launchers keep the real game folder nested one level down. Check both shapes
            // in every known launcher rather than guessing one.
            var launchers = new[] {
                new { N = "CurseForge",   P = Path.Combine(userProfile, "curseforge", "minecraft", "Instances") },
                new { N = "Modrinth",     P = Path.Combine(appData, "com.modrinth.theseus", "profiles") },
                new { N = "Modrinth",     P = Path.Combine(appData, "ModrinthApp", "profiles") },
                new { N = "Prism",        P = Path.Combine(appData, "PrismLauncher", "instances") },
                new { N = "MultiMC",      P = Path.Combine(appData, ".multimc", "instances") },
                new { N = "ATLauncher",   P = Path.Combine(appData, "ATLauncher", "instances") },
                new { N = "GDLauncher",   P = Path.Combine(appData, "gdlauncher_next", "instances") },
            };
            foreach (var L in launchers)
            {
                if (!Directory.Exists(L.P)) continue;
                string[] inst;
                try { inst = Directory.GetDirectories(L.P); } catch { continue; }
                foreach (string i in inst)
                {
                    string iname = Path.GetFileName(i);
                    string nested = Path.Combine(i, ".minecraft");
                    // A nested .minecraft takes precedence. Otherwise the instance folder counts
                    // only if it already has a resourcepacks, shaderpacks or mods folder.
                    if (Directory.Exists(nested))
                        add(L.N + ": " + iname, nested);
                    else if (Directory.Exists(Path.Combine(i, "resourcepacks")) ||
                             Directory.Exists(Path.Combine(i, "shaderpacks")) ||
                             Directory.Exists(Path.Combine(i, "mods")))
                        add(L.N + ": " + iname, i);
                }
            }
            return found;
        }

        // ---------------------------------------------------------------- the install itself
        /// <summary>
        /// Copy the shaderpack (and optionally the Dark UI pack) into every target folder, then clean old packs.
        ///
        /// Returns the log lines. anyFail is set when any copy did not verify.
        /// spareCopy puts another copy in the folder given - normally the user's Downloads folder.
        /// </summary>
        public static List<string> RunInstall(string baseDir, List<Hit> targets, string downloads,
                                              bool cleanOld, bool withDarkUI, bool backupOld,
                                              bool spareCopy, out bool anyFail)
        {
            List<string> log = new List<string>();
            anyFail = false;

            // This may be null when no shader zip is found. It is not checked here: CopyAs returns
            // a "(none)" failure for every target and for the spare copy.
            string src = FindShaderZip(baseDir);

            if (targets.Count == 0)
            {
                log.Add("! No Minecraft selected - nothing was installed.");
                log.Add("  Tick an install on the previous page, or copy the zips by hand");
                log.Add("  (see READ ME FIRST.txt).");
                return log;
            }

            // Counts copies whose message marks Windows as blocking. The check runs before each
            // target, so two blocked copies in one target (shaderpack and Dark UI) stop the run
            // before the next target. A single blocked copy never stops it.
            int blocked = 0;
            foreach (Hit t in targets)
            {
                // If Windows is blocking writes, further targets would be blocked too - stop early.
                if (blocked >= 2)
                {
                    log.Add("");
                    log.Add("! Stopped early - Windows is blocking writes.");
                    // An empty raw text with no destination gives the blocked help without the
                    // drag-and-drop hint.
                    log.Add("  Nothing further was attempted. " + AccessHelp(""));
                    anyFail = true;
                    break;
                }

                log.Add("> " + t.Label);
                string shaderDir = Path.Combine(t.Path, "shaderpacks");
                CopyResult r = CopyAs(src, shaderDir, ShaderCanonical);
                log.Add((r.Ok ? "  [ok]   " : "  [FAIL] ") + "shaderpack -> " + ShaderCanonical + (r.Ok ? "" : " - " + r.Msg));
                // Old packs are cleaned only after the new pack verified, so a failed copy never
                // leaves the folder with no pack at all.
                if (r.Ok)
                {
                    if (cleanOld)
                        foreach (string l in CleanOldShaderpacks(shaderDir, ShaderCanonical, backupOld))
                            log.Add("  " + l);
                }
                else
                {
                    anyFail = true;
                    if (r.Msg.Contains("BLOCKED BY WINDOWS")) blocked++;
                }

                if (withDarkUI)
                {
                    string resDir = Path.Combine(t.Path, "resourcepacks");
                    foreach (string rp in ResPacks)
                    {
                        // The Dark UI pack keeps its own file name at the destination, unlike the
                        // shaderpack.
                        CopyResult rr = CopyAs(Path.Combine(baseDir, rp), resDir, rp);
                        log.Add((rr.Ok ? "  [ok]   " : "  [FAIL] ") + rr.Name + (rr.Ok ? "" : " - " + rr.Msg));
                        if (!rr.Ok) { anyFail = true; if (rr.Msg.Contains("BLOCKED BY WINDOWS")) blocked++; }
                    }
                }

                // A short pause between targets.
                try { Thread.Sleep(120); } catch { }
            }

            // This runs even after an early stop, and its failures do not add to the blocked
            // count.
            if (spareCopy)
            {
                log.Add("");
                log.Add("> Spare copy");
                CopyResult r = CopyAs(src, downloads, ShaderCanonical);
                log.Add((r.Ok ? "  [ok]   " : "  [FAIL] ") + ShaderCanonical + (r.Ok ? "  ->  " + downloads : " - " + r.Msg));
                if (!r.Ok) anyFail = true;
            }

            return log;
        }
    }
}
