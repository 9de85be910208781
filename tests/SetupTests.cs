/*
 * Tests a setup program that is loaded by reflection, by calling its non-public static methods and
 * by running a copy of it silently. Each test gets its own random temp folder and places a page at
 * `_internal/app.html` under a program folder. The tests check how the setup edits that page and
 * keeps a clean copy beside it, how it starts, registers and removes an engine process, and what
 * its window shows. Dispose kills any process still running from the temp folder before deleting
 * it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests : IDisposable
{
    const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Resolved once, and throws at type load if the setup assembly can't be found, so every test
    /// fails early instead of with a null reference.
    /// </summary>
    static readonly Type Setup = Type.GetType("Setup, setup", true);
    readonly string tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public SetupTests()
    {
        Directory.CreateDirectory(tmp);
        Registry.CurrentUser.CreateSubKey(RUN).Close();         // as every Windows user has it
    }

    public void Dispose()
    {
        // Kills engines before the delete, because a folder holding a running executable can't be
        // removed.
        foreach (int id in Engines(tmp))
            Process.GetProcessById(id).Kill();
        Directory.Delete(tmp, true);
    }

    /// <summary>Ids of the processes that run from under the folder, also when their file is deleted.</summary>
    static int[] Engines(string under)
    {
        return Process.GetProcesses().Where(p =>
        {
            // MainModule throws for processes this test can't inspect, such as system ones, so
            // those are skipped instead of failing the scan.
            try { return p.MainModule.FileName.StartsWith(under); }
            catch { return false; }
        }).Select(p => p.Id).ToArray();
    }

    /// <summary>
    /// Polls for about five seconds (50 tries, 100 ms apart) for a process under the folder whose
    /// id differs from old; passing 0 accepts any engine.
    /// </summary>
    static int StartedEngine(string under, int old)
    {
        for (int n = 0; n < 50; n++, Thread.Sleep(100))
            foreach (int id in Engines(under))
                if (id != old) return id;
        throw new Exception("the engine did not start from " + under);
    }

    static object Call(string name, params object[] args)
    {
        // Unwraps the reflection wrapper so asserts and stack traces show the setup's own
        // exception.
        try { return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException x) { throw x.InnerException; }
    }

    static string WritePage(string dir, string html)
    {
        string app = Path.Combine(dir, "_internal", "app.html");
        Directory.CreateDirectory(Path.GetDirectoryName(app));
        File.WriteAllText(app, html);
        return app;
    }

    /// <summary>
    /// Copies the setup assembly to the temp root once, runs it with /s in the given working
    /// folder, and returns its exit code.
    /// </summary>
    int Silent(string workingFolder)
    {
        string exe = Path.Combine(tmp, "setup.exe");              // nothing of the engine beside it
        if (!File.Exists(exe)) File.Copy(Setup.Assembly.Location, exe);
        ProcessStartInfo psi = new ProcessStartInfo(exe, "/s");
        psi.WorkingDirectory = workingFolder; psi.UseShellExecute = false;
        using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }

    [Fact]
    public void SilentInstallPutsOneBlockBeforeTheLastBodyAndKeepsACleanCopy()
    {
        string page = "<html dir=\"rtl\"><body><script>var t = '</body>';</script><p>קווים</p></body></html>";
        string pc = Path.Combine(tmp, "pc");
        string app = WritePage(Path.Combine(pc, @"C:\Program Files\אוטובוסים"), page);
        Assert.Equal(0, Silent(pc));
        Assert.Equal(0, Silent(pc));
        // The `</body>` inside the script string comes earlier, so only the last one gets the
        // block; running twice must still leave exactly one block.
        Assert.Equal(page.Insert(page.LastIndexOf("</body>"), (string)Call("Block")), File.ReadAllText(app));
        string orig = Path.Combine(Path.GetDirectoryName(app), "app.before-ai.html");
        Assert.Equal(page, File.ReadAllText(orig));
        File.Delete(orig); Directory.CreateDirectory(orig);        // the clean copy can't be written
        // With a folder where the clean copy belongs, the run from pc is expected to exit with 1,
        // while the run from the temp root is expected to exit with 2.
        Assert.Equal(1, Silent(pc));
        Assert.Equal(2, Silent(tmp));
    }

    [Fact]
    public void InstallAndUninstallFollowThePageRules()
    {
        string block = (string)Call("Block");
        string page = "<p>קווים</p><p>תחנות</p>";                  // no </body>, an old block inside
        // Index 12 is the length of the first paragraph, so the old block sits between the two
        // paragraphs and Install must remove it.
        string app = WritePage(tmp, page.Insert(12, "<!-- OTOBUSIM-AI-START -->ישן<!-- OTOBUSIM-AI-END -->"));
        Call("Install", tmp);
        // With no `</body>`, the new block is appended at the end.
        Assert.Equal(page + block, File.ReadAllText(app));
        Assert.Equal(page, File.ReadAllText(Path.Combine(tmp, "_internal", "app.before-ai.html")));
        Assert.True((bool)Call("Uninstall", tmp));
        Assert.Equal(page, File.ReadAllText(app));
        // A second Uninstall finds nothing to remove and returns false.
        Assert.False((bool)Call("Uninstall", tmp));
    }

    [Fact]
    public void InstallRunsTheEngineFromTheProgramAndUninstallTakesItAway()
    {
        WritePage(tmp, "<body></body>");
        string ai = Path.Combine(tmp, "_internal", "ai");
        Call("Install", tmp);
        Assert.True(File.Exists(Path.Combine(ai, "מנוע", "model.gguf")));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN))
            Assert.Equal("\"" + Path.Combine(ai, "OtobusimAI.exe") + "\" serve", k.GetValue("KoAI"));
        int first = StartedEngine(ai, 0);
        // Reinstalling must replace the running engine, leaving exactly one engine with a new id.
        Call("Install", tmp);                                     // over the running engine
        Assert.Equal(new[] { StartedEngine(ai, first) }, Engines(ai));
        Assert.True((bool)Call("Uninstall", tmp));
        Assert.Empty(Engines(ai));
        Assert.False(Directory.Exists(ai));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN))
            Assert.Null(k.GetValue("KoAI"));
    }

    static Form Opened(int count)
    {
        // Waits up to ten seconds until exactly count forms are open and the newest is visible.
        for (int n = 0; n < 100; n++, Thread.Sleep(100))
            if (Application.OpenForms.Count == count && Application.OpenForms[count - 1].Visible)
                return Application.OpenForms[count - 1];
        throw new Exception("no window number " + count);
    }

    [Fact]
    public void WindowShowsTheProgramAndEachResultAfterAFailureInGreen()
    {
        string pc = Path.Combine(tmp, "pc"), dir = @"C:\Program Files\אוטובוסים", cwd = Environment.CurrentDirectory;
        string orig = Path.Combine(Path.GetDirectoryName(WritePage(Path.Combine(pc, dir), "<body></body>")), "app.before-ai.html");
        Directory.CreateDirectory(orig);                           // the first Install fails
        Environment.CurrentDirectory = pc;
        // WinForms needs an STA thread, and a background thread can't keep the test process alive
        // if the window never closes.
        Thread ui = new Thread(() => Call("Main", (object)new string[0]));
        ui.IsBackground = true; ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Form f = Opened(1);
        // Controls belong to the UI thread, so they are read through Invoke.
        Control[] c = (Control[])f.Invoke((Func<Control[]>)(() => f.Controls.Cast<Control>().ToArray()));
        Assert.Equal("נמצאה תוכנת האוטובוסים: " + dir, c[2].Text);
        Func<Color> status = () => (Color)f.Invoke((Func<Color>)(() => c[5].ForeColor));
        Action install = ((Button)c[3]).PerformClick, remove = ((Button)c[4]).PerformClick;
        f.Invoke(install);
        Assert.Equal(Color.OrangeRed, status());
        f.Invoke(remove);                                          // "was not installed"
        Assert.Equal(Color.FromArgb(62, 207, 110), status());
        f.Invoke(install);
        Directory.Delete(orig);
        // BeginInvoke, because this install opens a modal dialog that would block a synchronous
        // Invoke.
        f.BeginInvoke(install);
        Form asked = Opened(2);                                    // "open the bus program now?"
        Assert.Equal(Color.FromArgb(62, 207, 110), status());
        f.Invoke((Action)(() => asked.DialogResult = DialogResult.Yes));   // Yes closes the window
        // Join returns once Main ends after the dialog answer closes the window, and only then is
        // the working folder restored.
        ui.Join();
        Environment.CurrentDirectory = cwd;
    }
}
