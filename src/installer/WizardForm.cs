/*
 * Builds a three-page installer wizard and, on its last page, hands the user's choices to
 * InstallCore and shows the outcome. The constructor collects the source folder, the Downloads
 * path, any missing payload files and the detected game folders once, then builds the fixed
 * sidebar and footer. The single `page` index drives everything: ShowPage clears the body panel,
 * recolours the sidebar steps and rebuilds the controls for the current page. OnNext copies the
 * ticked folders and option boxes into fields before it advances. PageInstall runs the install
 * synchronously as soon as it is built and colours each returned log line. Main either runs a
 * self-test or starts the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanroRa
{
    // Step-by-step wizard: a dark app window with a sidebar that lists the steps.
    public class WizardForm : Form
    {
        /// <summary>
        /// Fixed texts for the title bar, sidebar and footer; the support link is only copied to
        /// the clipboard or shown as label text, never opened.
        /// </summary>
        const string AppTitle = "LanroRa";
        const string Publisher = "ZENRARIA";
        const string SupportUrl = "https://linktr.ee/ZENRARIA";
        /// <summary>
        /// Dark palette shared by every control; ColCard marks raised surfaces and the current
        /// step, and ColOk/ColWarn/ColErr colour log lines and the result banner.
        /// </summary>
        static readonly Color ColBg = Color.FromArgb(18, 20, 25);
        static readonly Color ColSide = Color.FromArgb(13, 15, 19);
        static readonly Color ColCard = Color.FromArgb(28, 31, 38);
        static readonly Color ColText = Color.FromArgb(232, 235, 240);
        static readonly Color ColMuted = Color.FromArgb(138, 146, 160);
        static readonly Color ColAccent = Color.FromArgb(94, 174, 255);
        static readonly Color ColAccent2 = Color.FromArgb(64, 210, 200);
        static readonly Color ColOk = Color.FromArgb(88, 214, 122);
        static readonly Color ColWarn = Color.FromArgb(240, 190, 90);
        static readonly Color ColErr = Color.FromArgb(245, 118, 118);

        /// <summary>
        /// Folder the executable runs from, passed to InstallCore as the place the payload is read
        /// from.
        /// </summary>
        readonly string baseDir;
        readonly string downloads;
        /// <summary>
        /// Detected game folders, found once in the constructor; their order must match the checked
        /// list on page 1 because OnNext maps list indexes straight back into this list.
        /// </summary>
        readonly List<InstallCore.Hit> installs;
        /// <summary>
        /// Payload files InstallCore reports as absent; it is computed only once, so returning to
        /// the welcome page does not re-check the folder.
        /// </summary>
        readonly List<string> missing;
        Panel body, side;
        Button btnNext, btnBack, btnCancel;
        Label supportLink;
        CheckedListBox lst;
        CheckBox cbClean, cbDark, cbSpare;
        /// <summary>
        /// Start at the same values as the page-1 boxes so the fields and the boxes agree before
        /// the user changes anything.
        /// </summary>
        bool optClean = true, optDark = true, optSpare = false;
        /// <summary>
        /// One label per wizard step; PaintSteps recolours them by comparing each index with
        /// `page`.
        /// </summary>
        Label[] stepLabels = new Label[3];

        /// <summary>
        /// After the install page is shown, Back is disabled and guarded by installDone, so a
        /// finished install cannot be re-entered.
        /// </summary>
        int page = 0;              // 0 welcome, 1 choose, 2 install+results
        bool installDone = false;
        /// <summary>
        /// Filled by OnNext when leaving page 1 and read by PageInstall; it stays empty if nothing
        /// is ticked or nothing was detected.
        /// </summary>
        List<InstallCore.Hit> selected = new List<InstallCore.Hit>();
        public WizardForm()
        {
            // Detection runs before any control exists, because PageWelcome and PageChoose read
            // `missing` and `installs` when they are built.
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            missing = InstallCore.MissingPayload(baseDir);
            installs = InstallCore.FindInstalls(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            Text = AppTitle + " - Installer";
            // Layout arithmetic: the 248-wide sidebar plus the 652-wide body and footer fill the
            // 900 width, and the 548-high body plus the 72-high footer fill the 620 height.
            ClientSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border and no maximise keep the hand-placed absolute coordinates valid.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = ColBg;
            ForeColor = ColText;
            Font = new Font("Segoe UI", 9.5f);

            BuildSidebar();
            BuildFooter();

            // With 30px padding on each side, 652 − 60 leaves 592, the width used for every card,
            // list and log on the pages.
            body = new Panel { Location = new Point(248, 0), Size = new Size(652, 548), BackColor = ColBg, Padding = new Padding(30, 30, 30, 10) };
            Controls.Add(body);
            // The first page must be built after the sidebar and footer, since ShowPage touches
            // stepLabels and the footer buttons.
            ShowPage();
        }

        // ---- sidebar -----------------------------------------------------
        void BuildSidebar()
        {
            side = new Panel { Location = new Point(0, 0), Size = new Size(248, 620), BackColor = ColSide };
            Controls.Add(side);

            var mark = new Panel { Location = new Point(28, 42), Size = new Size(46, 4), BackColor = ColAccent };
            side.Controls.Add(mark);

            side.Controls.Add(new Label { Text = AppTitle, AutoSize = true, Location = new Point(26, 60),
                ForeColor = ColText, Font = new Font("Segoe UI", 20f, FontStyle.Bold) });
            side.Controls.Add(new Label { Text = "by " + Publisher, AutoSize = true, Location = new Point(28, 98),
                ForeColor = ColAccent2, Font = new Font("Segoe UI", 9.5f) });

            string[] names = { "Welcome", "Choose & options", "Finish" };
            for (int i = 0; i < stepLabels.Length; i++)
            {
                // Steps sit 46px apart starting at 168, so they land at y = 168, 214 and 260.
                int y = 168 + i * 46;
                stepLabels[i] = new Label { Text = "  " + (i + 1) + ".   " + names[i], Location = new Point(0, y),
                    Size = new Size(248, 34), TextAlign = ContentAlignment.MiddleLeft, ForeColor = ColMuted,
                    Padding = new Padding(24, 0, 0, 0) };
                side.Controls.Add(stepLabels[i]);
            }

            side.Controls.Add(new Label
            {
                Text = "Copies two zip files into your\r\nMinecraft folders. Nothing is\r\ndownloaded. No admin rights.",
                Location = new Point(28, 400), Size = new Size(200, 70), ForeColor = ColMuted, Font = new Font("Segoe UI", 8.5f)
            });
        }

        /// <summary>
        /// Worked example for page = 1: step 0 counts as done and turns ColAccent2, step 1 is
        /// current with card background and bold text, and step 2 stays muted on the sidebar
        /// colour.
        /// </summary>
        void PaintSteps()
        {
            for (int i = 0; i < stepLabels.Length; i++)
            {
                bool current = i == page;
                bool done = i < page;
                stepLabels[i].ForeColor = current ? ColText : (done ? ColAccent2 : ColMuted);
                stepLabels[i].BackColor = current ? ColCard : ColSide;
                stepLabels[i].Font = new Font("Segoe UI", 9.5f, current ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        // ---- footer nav --------------------------------------------------
        void BuildFooter()
        {
            var foot = new Panel { Location = new Point(248, 548), Size = new Size(652, 72), BackColor = ColCard };
            Controls.Add(foot);

            // The Next button is the only accented one: dark text on ColAccent, bold, with no
            // border.
            btnNext = Btn("Next", new Point(516, 20), 110, ColAccent, Color.FromArgb(12, 14, 18), true);
            btnBack = Btn("Back", new Point(410, 20), 96, ColCard, ColText, false);
            btnCancel = Btn("Cancel", new Point(24, 20), 96, ColCard, ColMuted, false);
            foot.Controls.Add(btnNext); foot.Controls.Add(btnBack); foot.Controls.Add(btnCancel);

            btnNext.Click += OnNext;
            // Back is a no-op on the first page and once the install has run.
            btnBack.Click += (a, e) => { if (page > 0 && !installDone) { page--; ShowPage(); } };
            btnCancel.Click += (a, e) => Close();

            supportLink = new Label { Text = "♥  Support ZENRARIA", Location = new Point(516, 52), Size = new Size(120, 16),
                TextAlign = ContentAlignment.MiddleRight, ForeColor = ColMuted, Font = new Font("Segoe UI", 8), Cursor = Cursors.Hand };
            supportLink.MouseEnter += (a, e) => supportLink.ForeColor = ColAccent2;
            supportLink.MouseLeave += (a, e) => supportLink.ForeColor = ColMuted;
            supportLink.Click += (a, e) => CopySupportLink();
            foot.Controls.Add(supportLink);
        }

        /// <summary>
        /// Setting the clipboard can throw, for example when another process holds it; the catch
        /// then puts the link itself in the label so the user can still read it.
        /// </summary>
        void CopySupportLink()
        {
            try { Clipboard.SetText(SupportUrl); supportLink.Text = "link copied!"; }
            catch { supportLink.Text = SupportUrl; }
            supportLink.ForeColor = ColAccent2;
        }

        /// <summary>
        /// Builds a flat 34px-high footer button; an accented button gets bold text and no border,
        /// and the others get a 1px grey border.
        /// </summary>
        Button Btn(string text, Point loc, int w, Color back, Color fore, bool accent)
        {
            var b = new Button { Text = text, Location = loc, Size = new Size(w, 34),
                FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore,
                Font = new Font("Segoe UI", 9.5f, accent ? FontStyle.Bold : FontStyle.Regular), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = accent ? 0 : 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(62, 68, 80);
            return b;
        }

        Label Head(string t, int y)
        {
            return new Label { Text = t, Location = new Point(0, y), AutoSize = true, ForeColor = ColText,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold) };
        }

        /// <summary>
        /// Setting MaximumSize height to 0 leaves height unlimited, so the auto-sized label wraps
        /// at width w and grows downward.
        /// </summary>
        Label Para(string t, int y, int w, Color c)
        {
            return new Label { Text = t, Location = new Point(0, y), AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = c };
        }

        /// <summary>
        /// Cards are always 592 wide, the body's inner width, and only their top and height vary.
        /// </summary>
        Panel Card(int y, int h)
        {
            return new Panel { Location = new Point(0, y), Size = new Size(592, h), BackColor = ColCard };
        }

        // ---- navigation --------------------------------------------------
        void OnNext(object sender, EventArgs e)
        {
            // Choices must be harvested before `page` changes and ShowPage clears the body,
            // because the list and checkboxes are discarded with it.
            if (page == 1)
            {
                selected.Clear();
                // A disabled list holds only the placeholder row with no matching entry in
                // `installs`, so it is skipped; reading it would index past the empty list.
                if (lst != null && lst.Enabled)
                    for (int i = 0; i < lst.Items.Count; i++)
                        if (lst.GetItemChecked(i)) selected.Add(installs[i]);
                optClean = cbClean != null && cbClean.Checked;
                optDark = cbDark != null && cbDark.Checked;
                optSpare = cbSpare != null && cbSpare.Checked;
            }
            // On the results page Next reads "Finish" and closes the form instead of advancing.
            if (page >= 2) { Close(); return; }
            page++;
            ShowPage();
        }

        void ShowPage()
        {
            // Page controls are rebuilt from scratch on every visit, so lst and the option boxes
            // come back with their built-in defaults whenever page 1 is shown again.
            body.Controls.Clear();
            PaintSteps();
            if (page == 0) PageWelcome();
            else if (page == 1) PageChoose();
            else PageInstall();
        }

        void PageWelcome()
        {
            btnBack.Enabled = false;
            btnNext.Text = "Next";
            body.Controls.Add(Head("Welcome", 0));
            body.Controls.Add(Para("This puts LanroRa into your Minecraft in a couple of clicks.", 40, 580, ColMuted));

            var card = Card(78, 150);
            body.Controls.Add(card);
            string[,] rows = {
                { "1", "Shaderpack", "goes into your shaderpacks folder" },
                { "2", "Dark UI", "optional dark menu resource pack" },
                { "3", "Tidy up", "older LanroRa packs are cleared out" }
            };
            // Rows are spaced 40px apart from y = 22, giving 22, 62 and 102 inside the 150-high
            // card.
            for (int i = 0; i < 3; i++)
            {
                var num = new Label { Text = rows[i, 0], Location = new Point(22, 22 + i * 40), Size = new Size(24, 22),
                    ForeColor = ColAccent, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
                var t1 = new Label { Text = rows[i, 1], Location = new Point(54, 23 + i * 40), Size = new Size(110, 20),
                    ForeColor = ColText, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                var t2 = new Label { Text = rows[i, 2], Location = new Point(170, 23 + i * 40), Size = new Size(400, 20), ForeColor = ColMuted };
                card.Controls.Add(num); card.Controls.Add(t1); card.Controls.Add(t2);
            }

            // With any payload file missing, Next is disabled, so the wizard cannot move past the
            // welcome page until the program is restarted from a complete folder.
            if (missing.Count > 0)
            {
                btnNext.Enabled = false;
                var c = Card(246, 108);
                c.BackColor = Color.FromArgb(52, 30, 32);
                body.Controls.Add(c);
                c.Controls.Add(new Label
                {
                    Text = "These files are missing from this folder:\r\n   " + string.Join("\r\n   ", missing.ToArray()) +
                           "\r\n\r\nExtract the WHOLE zip and keep every file together, then retry.",
                    Location = new Point(20, 16), Size = new Size(552, 84), ForeColor = ColErr
                });
            }
            else
            {
                // Next must be re-enabled here because the footer button is shared across pages
                // and keeps its last state.
                btnNext.Enabled = true;
                var c = Card(246, 96);
                c.BackColor = Color.FromArgb(32, 38, 46);
                body.Controls.Add(c);
                c.Controls.Add(new Label { Text = "If Windows blocks this", Location = new Point(20, 14), AutoSize = true,
                    ForeColor = ColAccent2, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
                c.Controls.Add(new Label
                {
                    Text = "Windows ransomware protection can stop installers writing to your folders.\r\n" +
                           "Windows Security > Virus & threat protection > Ransomware protection >\r\n" +
                           "Allow an app through Controlled folder access.  Or copy the zips in by hand.",
                    Location = new Point(20, 38), Size = new Size(552, 52), ForeColor = ColMuted
                });
            }
        }

        void PageChoose()
        {
            btnBack.Enabled = true;
            btnNext.Enabled = true;
            btnNext.Text = "Install";
            body.Controls.Add(Head("Where should it go?", 0));

            lst = new CheckedListBox { Location = new Point(0, 46), Size = new Size(592, 156), BackColor = ColCard,
                ForeColor = ColText, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false,
                Font = new Font("Segoe UI", 9.5f) };
            body.Controls.Add(lst);

            // When nothing was detected, Next stays enabled, so the install page still runs, with
            // an empty selection.
            if (installs.Count == 0)
            {
                lst.Enabled = false;
                lst.Items.Add("   No Minecraft found automatically", false);
                body.Controls.Add(Para("Nothing detected. Copy the two zips in by hand - see READ ME FIRST.txt.", 210, 580, ColWarn));
            }
            else
            {
                for (int i = 0; i < installs.Count; i++)
                {
                    // A folder is pre-ticked when its label starts with "Default" or when it is
                    // the only one; for example, labels "Default" and "Extra" tick only the first,
                    // while a single "Extra" is ticked.
                    bool def = installs[i].Label.StartsWith("Default");
                    lst.Items.Add("  " + installs[i].Label + "   -   " + installs[i].Path, def || installs.Count == 1);
                }
                body.Controls.Add(Para("Your main Minecraft is ticked. Tick more only if you want them - installing into many at once can trip Windows ransomware protection.", 210, 580, ColMuted));
            }

            body.Controls.Add(new Label { Text = "OPTIONS", Location = new Point(0, 244), AutoSize = true, ForeColor = ColAccent2,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
            var oc = Card(268, 118);
            body.Controls.Add(oc);
            cbClean = Opt("Remove older LanroRa packs for this Minecraft version", 16, true);
            cbDark = Opt("Install the Dark UI resource pack", 46, true);
            cbSpare = Opt("Also leave a spare copy in my Downloads folder", 76, false);
            oc.Controls.Add(cbClean); oc.Controls.Add(cbDark); oc.Controls.Add(cbSpare);
        }

        /// <summary>
        /// Builds one option row inside the options card; `on` sets the box's starting state.
        /// </summary>
        CheckBox Opt(string text, int y, bool on)
        {
            return new CheckBox { Text = text, Location = new Point(18, y), Size = new Size(556, 24),
                ForeColor = ColText, Checked = on, Cursor = Cursors.Hand };
        }

        void PageInstall()
        {
            btnBack.Enabled = false;
            btnNext.Enabled = true;
            btnNext.Text = "Finish";
            // Marked done before anything runs, so Back stays blocked even if the install reports
            // failures.
            installDone = true;
            body.Controls.Add(Head("Results", 0));

            var log = new RichTextBox { Location = new Point(0, 46), Size = new Size(592, 210), BackColor = ColCard,
                ForeColor = ColText, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Consolas", 9f) };
            body.Controls.Add(log);

            // Setting SelectionColor before AppendText colours only the newly added text, so each
            // line keeps its own colour.
            Action<string, Color> add = (t, c) => { log.SelectionColor = c; log.AppendText(t + "\r\n"); };
            add("source: " + baseDir, ColMuted);
            add("running as: " + (InstallCore.IsAdmin() ? "administrator" : "normal user"), ColMuted);
            add("", ColText);
            bool anyFail;
            // The install runs on the UI thread while the page is built, so the window does not
            // respond until RunInstall returns its log lines and failure flag.
            var lines = InstallCore.RunInstall(baseDir, selected, downloads, optClean, optDark, false, optSpare, out anyFail);
            bool blocked = false;
            foreach (var l in lines)
            {
                // A blocked copy is detected only by this marker text in a log line, not by a
                // separate result value.
                if (l.Contains("BLOCKED BY WINDOWS")) blocked = true;
                // Checks run in this order: "[FAIL]", then "[ok]", then a ">" or "!" prefix. So ">
                // copy [ok]" turns green rather than accent, and lines matching none use the plain
                // text colour.
                Color c = l.Contains("[FAIL]") ? ColErr : (l.Contains("[ok]") ? ColOk : (l.StartsWith(">") ? ColAccent : (l.StartsWith("!") ? ColWarn : ColText)));
                add(l, c);
            }

            // A blocked copy outranks a general failure: if both are set, the banner is the
            // warning colour with the blocked message.
            var done = new Panel { Location = new Point(0, 266), Size = new Size(592, 38), BackColor = blocked ? ColWarn : (anyFail ? ColErr : ColOk) };
            done.Controls.Add(new Label { Text = blocked ? "WINDOWS BLOCKED THE COPY - see below" : (anyFail ? "SOMETHING FAILED - see the red lines above" : "INSTALLED SUCCESSFULLY"),
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(12, 14, 18),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) });
            body.Controls.Add(done);

            if (blocked)
            {
                // Admin status is read again to choose the advice, since running elevated changes
                // which steps are still worth trying.
                bool admin = InstallCore.IsAdmin();
                string adv = admin
                    ? "Windows ransomware protection is blocking this app.\r\n\r\n" +
                      "You are already running as administrator, so this is NOT a permissions\r\n" +
                      "problem - admin does not bypass Controlled folder access.\r\n\r\n" +
                      "   1.  Windows Security  >  Virus & threat protection\r\n" +
                      "   2.  Ransomware protection  >  Manage ransomware protection\r\n" +
                      "   3.  Allow an app through Controlled folder access  >  add this\r\n" +
                      "        installer   (or switch Controlled folder access off)\r\n" +
                      "   4.  Run this installer again"
                    : "Windows is blocking this app from writing to your folders.\r\n\r\n" +
                      "   1.  Close Minecraft and any launcher (CurseForge, Modrinth)\r\n" +
                      "   2.  Right-click the installer  >  \"Run as administrator\"\r\n" +
                      "   3.  If it STILL fails, it is ransomware protection, which admin\r\n" +
                      "        does not bypass: Windows Security > Virus & threat protection\r\n" +
                      "        > Ransomware protection > Allow an app through Controlled\r\n" +
                      "        folder access  >  add this installer";
                body.Controls.Add(Para(adv, 312, 580, ColWarn));
            }
            else
            {
                // Shown only when nothing was blocked, even if anyFail is set; the red lines and
                // banner above carry the failure.
                body.Controls.Add(Para("In Minecraft:\r\n\r\n   Video Settings  >  Shaders          ->   pick \"LanroRa\"\r\n   Options  >  Resource Packs      ->   enable \"LanroRa Dark UI\"", 316, 580, ColText));
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Windows Forms and clipboard access need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The self-test path returns its own exit code and never creates a window.
            if (args.Length > 0 && args[0] == "--selftest")
                return SelfTest.Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the wizard closes; the process then exits with 0 whatever the install
            // outcome.
            Application.Run(new WizardForm());
            return 0;
        }
    }
}
