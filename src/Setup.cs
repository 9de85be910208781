/*
 * Finds the bus program's folder, then adds or removes a marker-delimited HTML block in its
 * _internal\app.html page, either silently with /s or through a right-to-left dialog. Install
 * strips any earlier block, saves a block-free copy of the page once, and inserts a fresh block
 * before the last </body>. It then copies a local engine executable and its model files, when
 * these ship beside the installer, into _internal\ai, registers the engine to run at logon and
 * starts it. Uninstall stops and deletes that engine, then cuts the block out. Both dialog buttons
 * first offer to close the running bus program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// קו-AI installer/uninstaller. A single double-clickable .exe:
///   setup.exe            → interactive UI (Hebrew, right-to-left)
///   setup.exe /s         → silent install
/// It injects or removes the <!-- OTOBUSIM-AI-START --> … <!-- OTOBUSIM-AI-END -->
/// block into the bus program, keeping a pristine copy of the page on first install.
/// </summary>
static class Setup
{
    /// <summary>
    /// Install and Uninstall locate the block by the first START and the first END, and treat it as
    /// present only when END comes after START.
    /// </summary>
    const string START = "<!-- OTOBUSIM-AI-START -->";
    const string END = "<!-- OTOBUSIM-AI-END -->";

    /// <summary>
    /// Returns the first folder holding _internal\app.html, checking the fixed path first and then
    /// each direct subfolder of both Program Files roots that also holds the bus executable.
    /// Returns null when nothing matches.
    /// </summary>
    static string FindApp()
    {
        string direct = @"C:\Program Files\אוטובוסים";
        if (File.Exists(Path.Combine(direct, "_internal", "app.html"))) return direct;
        string[] roots = {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        foreach (string root in roots)
        {
            // A root that cannot be listed is skipped rather than failing the search.
            try
            {
                foreach (string dir in Directory.GetDirectories(root))
                    if (File.Exists(Path.Combine(dir, "Otobusim.exe")) &&
                        File.Exists(Path.Combine(dir, "_internal", "app.html")))
                        return dir;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Reads the whole injected block, UTF-8 text gzipped into the embedded resource, so each
    /// install writes the block exactly as built into this executable.
    /// </summary>
    static string Block()
    {
        using (Stream s = typeof(Setup).Assembly.GetManifestResourceStream("koai.gz"))
        using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
        using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
            return r.ReadToEnd();
    }

    /// <summary>Offer to close the bus program; returns false if the user cancels.</summary>
    static bool CloseBusApp(IWin32Window owner)
    {
        // The same process handles are later asked to close, so only instances seen at this moment
        // are handled.
        Process[] running = Process.GetProcessesByName("Otobusim");
        if (running.Length == 0) return true;
        DialogResult r = MessageBox.Show(owner,
            "תוכנת האוטובוסים פתוחה. לסגור אותה כדי להמשיך?", "קו-AI",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1,
            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        if (r != DialogResult.Yes) return false;
        foreach (Process p in running)
        {
            // Gives each window 5 seconds to close politely, then kills the process. A process
            // that has already exited throws here, and the error is ignored.
            try { p.CloseMainWindow(); if (!p.WaitForExit(5000)) p.Kill(); }
            catch { }
        }
        return true;
    }

    /// <summary>
    /// Rewrites app.html and returns its path. Running it twice leaves a single block, because any
    /// existing block is removed before the new one goes in.
    /// </summary>
    static string Install(string dir)
    {
        string app = Path.Combine(dir, "_internal", "app.html");
        string orig = Path.Combine(dir, "_internal", "app.before-ai.html");
        string html = File.ReadAllText(app, Encoding.UTF8);
        // The saved copy is written only when none exists, so later reinstalls never overwrite it.
        // Uninstall never reads it back.
        if (!File.Exists(orig))                      // first time: keep a pristine copy
        {
            string clean = html;
            int a = clean.IndexOf(START), b = clean.IndexOf(END);
            // END is 24 characters long. With START at index 100 and END at 500, this removes 500
            // + 24 - 100 = 424 characters, indices 100 to 523, which takes out both markers and
            // everything between them.
            if (a >= 0 && b > a) clean = clean.Remove(a, b + END.Length - a);
            File.WriteAllText(orig, clean, new UTF8Encoding(false));
        }
        int i = html.IndexOf(START), j = html.IndexOf(END);     // drop our old block …
        if (i >= 0 && j > i) html = html.Remove(i, j + END.Length - i);
        // LastIndexOf is used so the block lands before the final </body>. A page without </body>
        // gets the block appended at its end.
        int bodyEnd = html.LastIndexOf("</body>");             // … and inject a fresh one
        html = html.Insert(bodyEnd < 0 ? html.Length : bodyEnd, Block());
        // Pages are written as UTF-8 without a byte-order mark.
        File.WriteAllText(app, html, new UTF8Encoding(false));
        InstallSmart(dir);
        return app;
    }

    /// <summary>
    /// Kills the engine processes only when their executable path starts with dst, so processes of
    /// the same name running from elsewhere survive. A process whose module path cannot be read
    /// throws and is left running.
    /// </summary>
    static void StopSmart(string dst)
    {
        foreach (string name in new[] { "OtobusimAI", "llama-server" })
            foreach (Process pr in Process.GetProcessesByName(name))
            {
                try
                {
                    string fn = pr.MainModule.FileName;          // only ours, never someone else's
                    if (fn.StartsWith(dst, StringComparison.OrdinalIgnoreCase))
                    { pr.Kill(); pr.WaitForExit(5000); }
                }
                catch { }
            }
    }

    /// <summary>Upgrade to "AI חכם": local llama.cpp engine + model, started at logon.</summary>
    static void InstallSmart(string dir)
    {
        // The engine is looked for next to the installer, not in the current directory. If the
        // model folder, the executable or any .gguf file is missing, the install keeps only the
        // HTML block.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string srcModel = Path.Combine(root, "מנוע");
        string srcExe = Path.Combine(root, "OtobusimAI.exe");
        if (!Directory.Exists(srcModel) || !File.Exists(srcExe) ||
            Directory.GetFiles(srcModel, "*.gguf").Length == 0)
            return;                                              // this build has no smart engine
        string dst = Path.Combine(dir, "_internal", "ai");
        string dstModel = Path.Combine(dst, "מנוע");
        // Stopping the running engine first lets File.Copy overwrite its executable.
        StopSmart(dst);                                          // release the exe to copy it
        Directory.CreateDirectory(dstModel);
        File.Copy(srcExe, Path.Combine(dst, "OtobusimAI.exe"), true);
        foreach (string f in Directory.GetFiles(srcModel))       // skip files already in place
        {
            string to = Path.Combine(dstModel, Path.GetFileName(f));
            // Non-.gguf files are always copied. A .gguf file is skipped only when a file of the
            // same name and byte length already exists, which avoids recopying large model files
            // on reinstall.
            if (!File.Exists(to) || new FileInfo(to).Length != new FileInfo(f).Length || !f.EndsWith(".gguf"))
                File.Copy(f, to, true);
        }
        // The Run value quotes the path so a folder with spaces still launches, and passes "serve"
        // just as the immediate start below does.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            k.SetValue("KoAI", "\"" + Path.Combine(dst, "OtobusimAI.exe") + "\" serve");
        // A failed start is ignored, because the Run entry starts the engine at the next logon.
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dst, "OtobusimAI.exe"), "serve");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            Process.Start(psi);
        }
        catch { }
    }

    /// <returns>true if the block was removed; false if it was not installed</returns>
    static bool Uninstall(string dir)
    {
        // The marker positions are taken before any cleanup, but the page is written only at the
        // end, after the engine, its Run entry and the ai folder have been removed. That removal
        // happens even when no block is found.
        string app = Path.Combine(dir, "_internal", "app.html");
        string html = File.ReadAllText(app, Encoding.UTF8);
        int i = html.IndexOf(START), j = html.IndexOf(END);
        string ai = Path.Combine(dir, "_internal", "ai");       // "AI חכם" engine lives here
        StopSmart(ai);
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                k.DeleteValue("KoAI", false);
        }
        catch { }
        try { if (Directory.Exists(ai)) Directory.Delete(ai, true); }
        catch { }
        // A missing START, or an END before it, reports that the block was not installed and
        // leaves app.html unchanged.
        if (i < 0 || j < i) return false;
        File.WriteAllText(app, html.Remove(i, j + END.Length - i), new UTF8Encoding(false));
        return true;
    }

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        string dir = FindApp();
        // Only an exact first argument "/s" selects silent mode. Any other arguments open the
        // dialog.
        bool silent = args.Length > 0 && args[0] == "/s";

        if (silent)
        {
            // Silent mode uses exit codes: 2 means the program was not found, 1 means the install
            // threw, 0 means success. It never asks to close the running bus program.
            if (dir == null) return 2;
            try { Install(dir); return 0; } catch { return 1; }
        }

        Form f = new Form();
        f.Text = "התקנת קו-AI";
        f.RightToLeft = RightToLeft.Yes; f.RightToLeftLayout = true;
        f.Width = 520; f.Height = 330;
        f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.BackColor = Color.FromArgb(16, 21, 34);
        f.ForeColor = Color.White; f.Font = new Font("Segoe UI", 10.5f);

        Label logo = new Label();
        logo.Text = "🧠 קו-AI"; logo.Font = new Font("Segoe UI", 20, FontStyle.Bold);
        logo.AutoSize = true; logo.Location = new Point(20, 18);

        Label msg = new Label();
        msg.Text = "מודל AI לתוכנת האוטובוסים – עיגול קטן בפינת המסך,\nלוחצים עליו ומדברים איתו על קווים, תחנות והתוכנה.\nעובד בלי אינטרנט. הכל בתוך התוכנה.";
        msg.AutoSize = true; msg.Location = new Point(22, 70);
        msg.ForeColor = Color.FromArgb(190, 198, 215);

        Label foundAt = new Label();
        foundAt.AutoSize = true; foundAt.Location = new Point(22, 150);
        foundAt.ForeColor = Color.FromArgb(142, 152, 176); foundAt.Font = new Font("Segoe UI", 9);
        foundAt.Text = dir != null ? "נמצאה תוכנת האוטובוסים: " + dir
                                   : "⚠ לא נמצאה תוכנת האוטובוסים במחשב הזה.";

        // This factory gives both buttons the same flat, borderless look, and only their text and
        // colour differ.
        Func<string, Color, Button> mk = (t, c) =>
        {
            Button b = new Button();
            b.Text = t; b.Width = 150; b.Height = 42;
            b.FlatStyle = FlatStyle.Flat; b.BackColor = c; b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            b.FlatAppearance.BorderSize = 0;
            return b;
        };
        Button doInstall = mk("התקן", Color.FromArgb(255, 106, 19));
        doInstall.Location = new Point(330, 210);
        Button doRemove = mk("הסר", Color.FromArgb(52, 64, 94));
        doRemove.Location = new Point(170, 210);

        Label status = new Label();
        status.AutoSize = true; status.Location = new Point(22, 268);
        status.ForeColor = Color.FromArgb(62, 207, 110);

        // Without a found folder both actions stay disabled, because Install and Uninstall need
        // dir.
        doInstall.Enabled = doRemove.Enabled = (dir != null);

        doInstall.Click += delegate
        {
            if (!CloseBusApp(f)) return;
            try
            {
                f.Cursor = Cursors.WaitCursor;
                status.ForeColor = Color.FromArgb(62, 207, 110);
                // Refresh repaints the status text right away, because the install then blocks the
                // UI thread until it finishes.
                status.Text = "מתקין..."; f.Refresh();
                Install(dir);
                status.Text = "✓ הותקן! פתח את תוכנת האוטובוסים ולחץ על העיגול 🧠";
                DialogResult r = MessageBox.Show(f,
                    "קו-AI הותקן!\nלפתוח עכשיו את תוכנת האוטובוסים?", "קו-AI",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                if (r == DialogResult.Yes)
                {
                    // The dialog closes after the user chooses to launch, even if the launch
                    // fails.
                    try { Process.Start(Path.Combine(dir, "Otobusim.exe")); } catch { }
                    f.Close();
                }
            }
            catch (Exception x) { status.ForeColor = Color.OrangeRed; status.Text = "שגיאה: " + x.Message; }
            finally { f.Cursor = Cursors.Default; }
        };
        doRemove.Click += delegate
        {
            // Removal also needs the bus program closed first. Declining cancels it without
            // changing anything.
            if (!CloseBusApp(f)) return;
            try
            {
                status.ForeColor = Color.FromArgb(62, 207, 110);
                status.Text = Uninstall(dir) ? "✓ קו-AI הוסר מהתוכנה." : "קו-AI לא היה מותקן.";
            }
            catch (Exception x) { status.ForeColor = Color.OrangeRed; status.Text = "שגיאה: " + x.Message; }
        };

        f.Controls.AddRange(new Control[] { logo, msg, foundAt, doInstall, doRemove, status });
        // Interactive runs always return 0 once the window closes, whatever the outcome.
        Application.Run(f);
        return 0;
    }
}
