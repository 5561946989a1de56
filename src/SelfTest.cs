/*
 * Runs a console regression pass over InstallCore inside a fresh, uniquely named temp sandbox. It
 * builds fake source zips, Minecraft folders and Downloads folders, calls InstallCore, and checks
 * the results on disk and in the returned text. Check prints each result and counts failures in
 * the static counter, which Run turns into exit code 0 or 1 at the end. The steps depend on their
 * order: the two source zips written early feed every later install, and the hits found by
 * FindInstalls are reused by the full install and the spare-copy runs.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace LanroRa
{
    /// <summary>
    /// Headless regression test for InstallCore. Exercises the same code paths the GUI uses,
    /// against a throwaway sandbox in the temp folder.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Shared by Check and Run and never reset inside Run, so a second call in the same process
        /// would carry the earlier count forward.
        /// </summary>
        static int failures = 0;

        /// <summary>
        /// Records one assertion: it prints an "[ok ]" or "[FAIL]" prefix with the description and
        /// counts a failure when cond is false.
        /// </summary>
        static void Check(bool cond, string what)
        {
            Console.WriteLine((cond ? "[ok ] " : "[FAIL] ") + what);
            if (!cond) failures++;
        }

        public static int Run()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run works in its own
            // folder and never sees files left by another run.
            string root = Path.Combine(Path.GetTempPath(), "lanrora-selftest-" + Guid.NewGuid().ToString("N"));
            string src = Path.Combine(root, "src");
            Directory.CreateDirectory(src);

            // 1) empty source folder -> both required
            Check(InstallCore.MissingPayload(src).Count == 2, "MissingPayload reports shaderpack + Dark UI when folder is empty");

            // The version text in this name is not a fixed name, so the FindShaderZip check below
            // only passes if the lookup matches by pattern. The file bodies are short plain
            // strings, not real archives, so later checks compare names and copied text only.
            File.WriteAllText(Path.Combine(src, "LanroRa 1.20-26.2.zip"), "shader");
            File.WriteAllText(Path.Combine(src, "LanroRa Dark UI.zip"), "darkui");

            Check(InstallCore.MissingPayload(src).Count == 0, "MissingPayload clean once payload is present (NEXT stays enabled)");
            Check(InstallCore.FindShaderZip(src) != null, "shaderpack found by pattern, not hard-coded name");
            Check(InstallCore.ResPacks.Length == 1 && InstallCore.ResPacks[0] == "LanroRa Dark UI.zip", "Animations pack fully removed from the required list");

            // 2) instance detection: default + one custom launcher folder
            string appdata = Path.Combine(root, "AppData");
            string user = Path.Combine(root, "User");
            Directory.CreateDirectory(Path.Combine(appdata, ".minecraft"));
            Directory.CreateDirectory(Path.Combine(appdata, "PrismLauncher", "instances", "Fabric", ".minecraft"));
            // Sandbox folders stand in for the real AppData and user folders, so detection runs
            // only against the two trees created just above.
            var hits = InstallCore.FindInstalls(appdata, user);
            // Two hits are expected: the plain .minecraft and the .minecraft nested under the
            // Prism instance folder.
            Check(hits.Count == 2, "FindInstalls finds default + Prism instance (got " + hits.Count + ")");

            // 3) stale pack cleanup vs unrelated packs
            string sp = Path.Combine(appdata, ".minecraft", "shaderpacks");
            Directory.CreateDirectory(sp);
            // Two of the three seeded packs carry the LanroRa name and one does not; the install
            // must remove only the first two.
            File.WriteAllText(Path.Combine(sp, "LanroRa_4.1.zip"), "old");
            File.WriteAllText(Path.Combine(sp, "Use LanroRa Installer.zip"), "placeholder");
            File.WriteAllText(Path.Combine(sp, "DapperSkies.zip"), "unrelated");

            string downloads = Path.Combine(root, "Downloads");
            Directory.CreateDirectory(downloads);

            // 4) full install with Dark UI on
            bool hadErr;
            // The hits include the Prism instance, but the checks below look only at the default
            // .minecraft folder, where the stale packs were seeded.
            InstallCore.RunInstall(src, hits, downloads, true, true, false, false, out hadErr);
            Check(!hadErr, "RunInstall reports success");
            Check(File.Exists(Path.Combine(sp, "LanroRa.zip")), "shaderpack installed under the canonical name");
            Check(!File.Exists(Path.Combine(sp, "LanroRa_4.1.zip")), "old LanroRa shaderpack removed");
            Check(!File.Exists(Path.Combine(sp, "Use LanroRa Installer.zip")), "placeholder pack removed");
            Check(File.Exists(Path.Combine(sp, "DapperSkies.zip")), "unrelated shaderpack left alone");
            // The prefix match ignores case, so "LanroRa.zip" and "LanroRa_4.1.zip" both count.
            // "Use LanroRa Installer.zip" does not start with the name, which is why it is checked
            // on its own above.
            int lanroraCount = 0;
            foreach (string f in Directory.GetFiles(sp))
                if (Path.GetFileName(f).ToLowerInvariant().StartsWith("lanrora")) lanroraCount++;
            Check(lanroraCount == 1, "exactly ONE LanroRa entry in the shader list (got " + lanroraCount + ")");
            Check(File.Exists(Path.Combine(appdata, ".minecraft", "resourcepacks", "LanroRa Dark UI.zip")), "Dark UI installed into resourcepacks");
            Check(!File.Exists(Path.Combine(appdata, ".minecraft", "resourcepacks", "LanroRa Animations.zip")), "no Animations pack is ever written");
            // The last flag was false in this call, so Downloads must stay empty.
            Check(!File.Exists(Path.Combine(downloads, "LanroRa.zip")), "nothing is written to Downloads (no dropper behaviour)");

            // 4b) copy-failure diagnostics, hardening and idempotency
            InstallCore.CopyResult cr = InstallCore.CopyAs(Path.Combine(src, "nope.zip"), downloads, "nope.zip");
            Check(!cr.Ok && cr.Msg.StartsWith("not found"), "missing source reported clearly");

            string idem = Path.Combine(root, "idem");
            Directory.CreateDirectory(idem);
            string dark = Path.Combine(src, "LanroRa Dark UI.zip");
            InstallCore.CopyResult c1 = InstallCore.CopyAs(dark, idem, "LanroRa Dark UI.zip");
            Check(c1.Ok, "first copy writes the file");
            // Re-run with an identical file: must be skipped and stay Ok, not fail as locked/held.
            InstallCore.CopyResult c2 = InstallCore.CopyAs(dark, idem, "LanroRa Dark UI.zip");
            Check(c2.Ok && c2.Msg.Contains("already up to date"), "re-run skips the write entirely when the file is identical");
            string target = Path.Combine(idem, "LanroRa Dark UI.zip");
            DateTime after1 = File.GetLastWriteTimeUtc(target);
            // The short pause means a rewrite of the file would leave a later write time than
            // after1, so equal times show the file was not written again.
            System.Threading.Thread.Sleep(20);
            InstallCore.CopyAs(dark, idem, "LanroRa Dark UI.zip");
            Check(File.GetLastWriteTimeUtc(target) == after1,
                "identical re-run does not touch the file on disk at all");
            // A genuinely different file must still be replaced.
            File.WriteAllText(target, "stale");
            InstallCore.CopyResult c3 = InstallCore.CopyAs(dark, idem, "LanroRa Dark UI.zip");
            Check(c3.Ok && File.ReadAllText(target) == "darkui", "an out-of-date file IS still replaced");
            Check(Directory.GetFiles(idem, "*.new").Length == 0, "no leftover .new temp files");

            string clash = Path.Combine(root, "clash");
            // A folder sits at the exact target file name, so the copy cannot succeed and the
            // message must mention the folder.
            Directory.CreateDirectory(Path.Combine(clash, "LanroRa Dark UI.zip")); // folder, same name
            InstallCore.CopyResult c4 = InstallCore.CopyAs(Path.Combine(src, "LanroRa Dark UI.zip"), clash, "LanroRa Dark UI.zip");
            Check(!c4.Ok && c4.Msg.Contains("FOLDER"), "folder-name clash reported clearly instead of bare access denied");

            string ro = Path.Combine(root, "readonly");
            Directory.CreateDirectory(ro);
            string roFile = Path.Combine(ro, "LanroRa Dark UI.zip");
            File.WriteAllText(roFile, "old");
            // With the read-only attribute set, the test expects CopyAs to overwrite the file
            // anyway and report Ok.
            File.SetAttributes(roFile, FileAttributes.ReadOnly);
            InstallCore.CopyResult c5 = InstallCore.CopyAs(Path.Combine(src, "LanroRa Dark UI.zip"), ro, "LanroRa Dark UI.zip");
            Check(c5.Ok, "read-only destination is overwritten instead of failing");
            Check(File.ReadAllText(roFile) == "darkui", "read-only file actually replaced");

            // Dark UI unticked -> Dark UI is not installed, the shaderpack still is
            string optOffRoot = Path.Combine(root, "optoff");
            Directory.CreateDirectory(Path.Combine(optOffRoot, "shaderpacks"));
            // The shaderpacks folder is made in advance and resourcepacks is not, so any Dark UI
            // file found below could only have been created by the install.
            List<InstallCore.Hit> optHits = new List<InstallCore.Hit> { new InstallCore.Hit("Test", optOffRoot) };
            // eOpt is reused by the backup run and is never checked; this case checks only which
            // files exist afterwards.
            bool eOpt; InstallCore.RunInstall(src, optHits, downloads, false, false, false, false, out eOpt);
            Check(!File.Exists(Path.Combine(optOffRoot, "resourcepacks", "LanroRa Dark UI.zip")),
                  "Dark UI is skipped when its option is off");
            Check(File.Exists(Path.Combine(optOffRoot, "shaderpacks", "LanroRa.zip")),
                  "shaderpack still installs with Dark UI off");

            // older LanroRa build for a DIFFERENT MC version: removed, with a backup copy when backup is on
            string backupRoot = Path.Combine(root, "backup");
            string backupPacks = Path.Combine(backupRoot, "shaderpacks");
            Directory.CreateDirectory(backupPacks);
            // The version part differs from the "1.20-26.2" source name, so this build counts as
            // an older pack for another MC version, not as the current file.
            File.WriteAllText(Path.Combine(backupPacks, "LanroRa 1.16-1.19.zip"), "older build");
            List<InstallCore.Hit> bHits = new List<InstallCore.Hit> { new InstallCore.Hit("Test2", backupRoot) };
            InstallCore.RunInstall(src, bHits, downloads, true, false, true, false, out eOpt);
            // The third flag is true only in this call, and the copy is expected in an
            // old-packs-backup subfolder inside shaderpacks.
            Check(File.Exists(Path.Combine(backupPacks, "old-packs-backup", "LanroRa 1.16-1.19.zip")), "backup option keeps a copy of the replaced pack");
            Check(!File.Exists(Path.Combine(backupPacks, "LanroRa 1.16-1.19.zip")), "older LanroRa build for another MC version is auto-removed");

            // spare copy option
            string dl3 = Path.Combine(root, "Downloads3");
            Directory.CreateDirectory(dl3);
            // Both runs reuse the same hits and the same dl3 folder, and only the last flag
            // differs, so the spare copy can only come from that flag.
            bool e3; InstallCore.RunInstall(src, hits, dl3, false, false, false, false, out e3);
            Check(!File.Exists(Path.Combine(dl3, "LanroRa.zip")), "spare copy OFF -> nothing written to Downloads");
            InstallCore.RunInstall(src, hits, dl3, false, false, false, true, out e3);
            Check(File.Exists(Path.Combine(dl3, "LanroRa.zip")), "spare copy ON -> copy appears in Downloads");

            // the raw error must always be printed first, guidance after
            Check(InstallCore.AccessHelp("x").Length > 0, "AccessHelp available for fail-fast message");
            string helpTxt = InstallCore.AccessHelp("RAW_ERROR_TEXT");
            Check(helpTxt.StartsWith("RAW_ERROR_TEXT"), "the REAL error text is printed first, not swallowed");
            Check(helpTxt.Contains("Controlled folder access"), "access-denied message names Controlled folder access");

            // existing-file failure must blame a running game FIRST and rule out
            // ransomware protection when some copies succeeded.
            string held = InstallCore.AccessHelp("e", @"C:\rp", true);
            Check(held.Contains("held") || held.Contains("holding it open"),
                  "existing-file failure blames a running game FIRST, not ransomware protection");
            Check(held.Contains("If some copies succeeded"), "message states ransomware protection is ruled out by partial success");
            Check(held.Contains(@"C:\rp"), "message tells the user exactly which folder to drop the file into");

            // Detail() must surface the exception TYPE and message, not just 'Access to the path ... denied'
            Check(InstallCore.Detail(new System.UnauthorizedAccessException("boom")).StartsWith("UnauthorizedAccessException: boom"),
                  "Detail() reports exception TYPE and message");
            Check(InstallCore.Detail(new System.IO.IOException("outer", new Exception("inner"))).Contains("inner"),
                  "Detail() includes the inner exception");

            // empty selection -> clean success, no writes
            string dl2 = Path.Combine(root, "Downloads2");
            Directory.CreateDirectory(dl2);
            List<InstallCore.Hit> none = new List<InstallCore.Hit>();
            // With an empty target list there is nothing to write, yet hadErr must still come back
            // false.
            InstallCore.RunInstall(src, none, dl2, false, true, false, false, out hadErr);
            Check(!hadErr, "RunInstall with no targets succeeds");
            Check(!File.Exists(Path.Combine(dl2, "LanroRa Dark UI.zip")), "no targets selected -> installs nothing, writes nothing");

            // shaderpacks that cannot be created counts as blocked; after two such targets the run stops
            List<InstallCore.Hit> blockedHits = new List<InstallCore.Hit>();
            for (int i = 1; i <= 3; i++)
            {
                string b = Path.Combine(root, "blocked" + i);
                Directory.CreateDirectory(b);
                // A plain file named shaderpacks sits where the folder should be, so the folder
                // cannot be created in any of the three targets.
                File.WriteAllText(Path.Combine(b, "shaderpacks"), "a file, not a folder");
                blockedHits.Add(new InstallCore.Hit("Blocked" + i, b));
            }
            // The returned log is searched for exact lines. The absence of "> Blocked3" shows the
            // third target was never started once two targets were blocked.
            List<string> blockedLog = InstallCore.RunInstall(src, blockedHits, dl2, false, false, false, false, out hadErr);
            Check(hadErr && blockedLog.Contains("! Stopped early - Windows is blocking writes.") && !blockedLog.Contains("> Blocked3"),
                  "two blocked targets stop the run before the third is attempted");

            // Errors during cleanup are ignored, so leftover sandbox files cannot change the
            // result or the exit code.
            try { Directory.Delete(root, true); } catch {}
            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "SELFTEST PASS" : "SELFTEST FAIL (" + failures + ")");
            // Returns 0 when every check passed and 1 otherwise, whatever the number of failures.
            return failures == 0 ? 0 : 1;
        }
    }
}
