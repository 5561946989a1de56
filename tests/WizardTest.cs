/*
 * Runs the installer wizard form twice against a temporary home directory and turns the results
 * into a process exit code. The first run deletes the payload zips beside the executable, then
 * checks that the Welcome page blocks progress and names both missing files. The second run writes
 * both payload files and clicks through to the results page. It then checks that the packs landed
 * in shaderpacks and resourcepacks and that the older shader pack is gone. Each Check adds to one
 * shared static failure count, which decides the final verdict.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LanroRa
{
    /// <summary>
    /// The wizard job end to end: the real WizardForm, Next then Install, into a .minecraft under a
    /// throwaway XDG_CONFIG_HOME (Mono's ApplicationData). Needs a display (xvfb-run here).
    /// </summary>
    public static class WizardTest
    {
        static int failures = 0;

        static void Check(bool cond, string what)
        {
            Console.WriteLine((cond ? "[ok ] " : "[FAIL] ") + what);
            if (!cond) failures++;
        }

        // First control on the form whose text contains the given text.
        static Control Find(Control parent, string text)
        {
            // Depth-first search: a control's children are searched before its later siblings, and
            // the match is on a substring, so the first hit in that order wins.
            foreach (Control c in parent.Controls)
            {
                if (c.Text.Contains(text)) return c;
                Control f = Find(c, text);
                if (f != null) return f;
            }
            return null;
        }

        static WizardForm Open()
        {
            WizardForm form = new WizardForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        [STAThread]
        public static int Main()
        {
            // The GUID suffix keeps separate runs from sharing or clobbering one directory.
            string root = Path.Combine(Path.GetTempPath(), "lanrora-wizardtest-" + Guid.NewGuid().ToString("N"));
            string mc = Path.Combine(root, ".minecraft");
            Directory.CreateDirectory(Path.Combine(mc, "shaderpacks"));
            // Seeds an older pack so the test can confirm that installing removes it.
            File.WriteAllText(Path.Combine(mc, "shaderpacks", "LanroRa 6.0.zip"), "old");
            // Pointing both variables at the temp root keeps the wizard's .minecraft lookup, and
            // everything it writes, inside that root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Environment.SetEnvironmentVariable("HOME", root);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // the payload zips sit beside the exe, as in the download
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string shader = Path.Combine(baseDir, "LanroRa 7.01 Beta.zip"), dark = Path.Combine(baseDir, "LanroRa Dark UI.zip");
            // File.Delete does not throw when the file is already absent, so this works on a clean
            // build too.
            File.Delete(shader); File.Delete(dark);
            using (WizardForm form = Open())
            {
                Control miss = Find(form, "These files are missing");
                Check(!Find(form, "Next").Enabled, "payload absent -> Next is disabled");
                // The Welcome text names the shader payload as a version pattern, not its exact
                // file name.
                Check(miss != null && miss.Text.Contains("LanroRa <version>.zip") && miss.Text.Contains("LanroRa Dark UI.zip"),
                      "payload absent -> Welcome lists both missing zips");
            }

            File.WriteAllText(shader, "shader");
            File.WriteAllText(dark, "darkui");
            using (WizardForm form = Open())
            {
                // The same Button object is clicked twice; only its caption changes between pages.
                Button next = (Button)Find(form, "Next");
                next.PerformClick();   // Welcome -> Choose & options (the button now reads Install)
                Application.DoEvents();
                next.PerformClick();   // Install -> Results
                Application.DoEvents();
                // The versioned shader zip is expected under a fixed name without the version.
                Check(File.Exists(Path.Combine(mc, "shaderpacks", "LanroRa.zip")), "shaderpack installed as LanroRa.zip");
                Check(File.Exists(Path.Combine(mc, "resourcepacks", "LanroRa Dark UI.zip")), "Dark UI installed into resourcepacks");
                Check(!File.Exists(Path.Combine(mc, "shaderpacks", "LanroRa 6.0.zip")), "old LanroRa 6.0.zip cleared out");
                Check(Find(form, "INSTALLED SUCCESSFULLY") != null, "results page reads INSTALLED SUCCESSFULLY");
            }

            // Cleanup errors are swallowed so they cannot change the verdict.
            try { Directory.Delete(root, true); } catch {}
            Console.WriteLine();
            Console.WriteLine(failures == 0 ? "WIZARDTEST PASS" : "WIZARDTEST FAIL (" + failures + ")");
            // A non-zero exit marks failure for the calling script.
            return failures == 0 ? 0 : 1;
        }
    }
}
