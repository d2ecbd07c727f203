/*
 * Drives the launcher's WinForms UI in-process and checks its settings files. LauncherTests
 * supplies All and Click, which the other classes use to find controls by type, text or accessible
 * name. Tests that need an install call InstallTests.Installed first, so the launcher opens on its
 * options page; SettingsTests round-trip the ini, PlayTests check the started game and the folder
 * opener, and BindingDialogTests work modal dialogs through a timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The install-path file beside the test assembly; deleting it leaves the launcher with no
    /// install, so it opens on setup.
    /// </summary>
    static readonly string Locator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RacerRevenge.install-path");

    /// <summary>
    /// Depth first: each control is followed by all of its descendants, nested panels included.
    /// </summary>
    internal static Control[] All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }
    /// <summary>
    /// Single throws unless exactly one button carries the text, so duplicate captions fail too.
    /// </summary>
    internal static void Click(Control root, string text) { All(root).OfType<Button>().Single(b => b.Text == text).PerformClick(); }

    [Fact]
    public void StartsOnTheSetupPageWithoutAnInstall()
    {
        File.Delete(Locator);
        using (var form = new LauncherForm(false))
        {
            form.Show(); Application.DoEvents();
            Assert.Contains(All(form), c => c is Button && c.Text == "Install");
        }
    }

    [Fact]
    public void PhysicalKeysRegistersF5()
    {
        // Code maps 0x3f to 0x3e, and Name turns that code into "F5".
        Assert.Equal(0x3e, PhysicalKeys.Code(0x3f));
        Assert.Equal("F5", PhysicalKeys.Name(PhysicalKeys.Code(0x3f)));
    }
}

public class SettingsTests
{
    [Fact]
    public void SaveWritesValuesAndBindingsAndKeepsOtherKeys()
    {
        var dir = InstallTests.Temp(); var ini = Path.Combine(dir, "RacerRevengePC.ini");
        // An unknown section and an existing value, so the test can see that Save keeps keys it
        // does not manage.
        File.WriteAllText(ini, "[Custom]\nFoo=bar\n[Video]\nGamma=2\n");
        var s = Settings.Read(dir);
        s.Width = 1600; s.Maximized = false; s.Device = "Keyboard"; s.P1 = 5;
        var brake = KeyboardLayout.For(0).First(a => a.Id == "Brake");
        s.Keyboard.Set(0, brake, PhysicalKeys.Code(0x3f));
        PadLayout.Assign(s.Controllers.Items[1, 2].Buttons, 0, 2);
        s.Save(dir);
        var text = File.ReadAllText(ini);
        Assert.Contains("Foo=bar", text); Assert.Contains("Gamma=2", text);
        var back = Settings.Read(dir);
        Assert.Equal(1600, back.Width); Assert.False(back.Maximized); Assert.Equal("Keyboard", back.Device); Assert.Equal(5, back.P1);
        Assert.Equal(0x3e, back.Keyboard.Get(0, brake));
        Assert.Equal(2, back.Controllers.Items[1, 2].Buttons[0]);
    }

    [Fact]
    public void KeyboardDefaultsAreKnownAndUniqueAndBadValuesKeepThem()
    {
        var layout = new KeyboardLayout();
        for (int f = 0; f < 2; f++)
        {
            var codes = KeyboardLayout.For(f).Select(a => layout.Get(f, a)).ToArray();
            Assert.Equal(codes.Length, codes.Distinct().Count());
            Assert.DoesNotContain(codes, c => PhysicalKeys.Name(c).StartsWith("Scan "));
        }
        var boost = KeyboardLayout.For(1).First(a => a.Id == "Boost");
        // Every Boost read returns 9999, which Load rejects, and every other read returns "",
        // which fails to parse, so nothing changes.
        layout.Load((section, key) => key == "Boost" ? "9999" : "");
        Assert.Equal(new KeyboardLayout().Get(1, boost), layout.Get(1, boost));
        // Reset(0) restores family 0 only, so family 1's cleared Boost stays 0.
        layout.Set(1, boost, 0); layout.Reset(0);
        Assert.Equal(0, layout.Get(1, boost));
    }
}

public class PlayTests
{
    [Fact]
    public void PlayStartsTheGameWithTheTestFlagAndClosesTheLauncher()
    {
        var dest = InstallTests.Installed();
        // With testPlayCapture set, showing the form starts the game and disposes the form; the
        // loop waits up to about 2 s for that.
        var form = new LauncherForm(true);
        form.Show();
        for (int i = 0; i < 100 && !form.IsDisposed; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        Assert.True(form.IsDisposed);
        var started = Path.Combine(dest, "started.txt");
        // The game process writes started.txt on its own schedule, so this polls for up to about
        // 15 s.
        for (int i = 0; i < 300 && !File.Exists(started); i++) System.Threading.Thread.Sleep(50);
        // The first line holds the arguments, the second the working directory, which must be the
        // install folder.
        Assert.Equal("--assets .\n" + dest + "\n", File.ReadAllText(started));
        Assert.True(File.Exists(Path.Combine(dest, "RacerRevengePC.ini")));
    }

    /// <summary>
    /// dup, dup2, open and close from libc let the test point file descriptor 1 at the log and
    /// restore it afterwards.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    [Fact]
    public void OpenGameFolderRunsExplorerWithTheFolder()
    {
        var dest = InstallTests.Installed(); var log = Path.Combine(Path.GetDirectoryName(dest), "explorer.txt");
        // out/stubs is found relative to the test assembly and put first on PATH, so programs
        // started by name are looked up there first; the finally block restores PATH.
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../out/stubs"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        // The stand-in writes its listing to the standard output it inherits, so fd 1 points at the log meanwhile.
        int saved = dup(1), file = open(log, 0x241, 0x1a4); dup2(file, 1); close(file);
        try
        {
            using (var form = new LauncherForm(false))
            {
                form.Show(); Application.DoEvents();
                LauncherTests.Click(form, "Open game folder");
                // Waits up to about 5 s for the listing to reach the game executable's line.
                for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("  RacerRevengePC.exe\n"); i++) System.Threading.Thread.Sleep(50);
            }
        }
        finally { dup2(saved, 1); close(saved); Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith(dest + "\n", File.ReadAllText(log));
        Assert.Contains("\n  RacerRevengePC.exe\n", File.ReadAllText(log));
    }
}

public class BindingDialogTests
{
    /// <summary>
    /// Clicks text on the options page and runs act on the dialog of type T that it opens.
    /// </summary>
    static void Dialog<T>(LauncherForm form, string text, Action<T> act) where T : Form
    {
        // Click does not return while the dialog is open, so the timer, started beforehand, does
        // the work from inside the dialog's message loop.
        Exception error = null;
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (dialog == null) return;
            // Stopped first, so act runs once even when it outlasts an interval.
            timer.Stop();
            // Setting DialogResult closes the modal dialog: OK after act succeeds, Cancel when it
            // throws.
            try { act(dialog); dialog.DialogResult = DialogResult.OK; }
            catch (Exception e) { error = e; dialog.DialogResult = DialogResult.Cancel; }
        };
        timer.Start();
        LauncherTests.Click(form, text);
        timer.Dispose();
        // The failure is rethrown here, after the dialog has closed and Click has returned.
        if (error != null) throw error;
    }

    static Button Key(Form editor, string label) { return LauncherTests.All(editor).OfType<Button>().Single(b => b.AccessibleName == "Rebind " + label); }
    static string Status(Form editor) { return LauncherTests.All(editor).OfType<Label>().Single(l => l.AccessibleRole == AccessibleRole.StatusBar).Text; }

    /// <summary>
    /// Feeds a key-down with Mono's lParam (X keycode in bits 16 to 23, bit 30 set) to the editor's filter.
    /// </summary>
    static void Press(BindingEditor editor, long lParam)
    {
        // Activates the editor and pumps messages first; 0x100 is a key-down, and PreFilterMessage
        // must return true, meaning the editor consumed it.
        editor.Activate(); Application.DoEvents();
        var m = Message.Create(editor.Handle, 0x100, IntPtr.Zero, new IntPtr(lParam));
        Assert.True(editor.PreFilterMessage(ref m));
    }

    static LauncherForm Options()
    {
        InstallTests.Installed();
        var form = new LauncherForm(false); form.Show(); Application.DoEvents(); return form;
    }

    [Fact]
    public void KeyboardBindingsBindRefuseClashesAndSurviveSave()
    {
        using (var form = Options())
        {
            Dialog<BindingEditor>(form, "Keyboard bindings…", editor =>
            {
                // The first key is already Pitch up's, so Brake keeps its binding and the status
                // explains why; the next press binds F5.
                Key(editor, "Brake").PerformClick(); Press(editor, 0x40190001);
                Assert.Equal("W is assigned to Pitch up. Clear that binding first or choose another key.", Status(editor));
                Press(editor, 0x40470001); Assert.Equal("F5", Key(editor, "Brake").Text);
                Key(editor, "Boost").PerformClick(); Press(editor, 0x41770001); Assert.Equal("Unbound", Key(editor, "Boost").Text);
                Key(editor, "Repair").PerformClick(); Press(editor, 0x40090001); Assert.Equal("R", Key(editor, "Repair").Text);
                LauncherTests.Click(editor, "Twin engine");
                Key(editor, "Boost").PerformClick(); Press(editor, 0x40480001);
                // Restores only the Twin engine family, whose Boost shows its default code as "Key
                // 44"; the Standard changes remain.
                LauncherTests.Click(editor, "Restore layout defaults");
                Assert.Equal("Key 44", Key(editor, "Boost").Text);
            });
            LauncherTests.Click(form, "Save settings");
        }
        using (var form = new LauncherForm(false))
        {
            form.Show(); Application.DoEvents();
            Dialog<BindingEditor>(form, "Keyboard bindings…", editor =>
            {
                Assert.Equal("F5", Key(editor, "Brake").Text); Assert.Equal("Unbound", Key(editor, "Boost").Text);
            });
        }
    }

    [Fact]
    public void ControllerBindingsOpenForEveryPresetSwapAndSurviveSave()
    {
        using (var form = Options())
        {
            Dialog<PadEditor>(form, "Controller bindings…", editor =>
            {
                var combos = LauncherTests.All(editor).OfType<ComboBox>().ToArray();
                var players = combos.Single(c => c.AccessibleName == "Player"); var presets = combos.Single(c => c.AccessibleName == "Preset to edit");
                // Visits all 2 × 8 player and preset pairs from last to first, so each must load
                // without error and the editor ends on player 0, preset 0.
                for (int p = 1; p >= 0; p--) for (int i = 7; i >= 0; i--) { players.SelectedIndex = p; presets.SelectedIndex = i; }
                var boost = LauncherTests.All(editor).OfType<ComboBox>().Single(c => c.AccessibleName == "Boost");
                // Y was Reset pod's, so the two swap and Reset pod takes Boost's former A / Cross.
                boost.SelectedItem = "Y / Triangle";
                Assert.Equal("Assignments swapped. Each physical input has one job in this preset.", Status(editor));
                Assert.Equal("A / Cross", LauncherTests.All(editor).OfType<ComboBox>().Single(c => c.AccessibleName == "Reset pod").SelectedItem);
            });
            LauncherTests.Click(form, "Save settings");
        }
        using (var form = new LauncherForm(false))
        {
            form.Show(); Application.DoEvents();
            Dialog<PadEditor>(form, "Controller bindings…", editor =>
                Assert.Equal("Y / Triangle", LauncherTests.All(editor).OfType<ComboBox>().Single(c => c.AccessibleName == "Boost").SelectedItem));
        }
    }
}
