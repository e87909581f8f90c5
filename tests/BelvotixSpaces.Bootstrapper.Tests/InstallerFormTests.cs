using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeTec;

public sealed class InstallerFormTests
{
    [Fact]
    public void StartLoadsArtworkAndShowsWelcomeScreen()
    {
        ApplicationConfiguration.Initialize();
        var form = new InstallerForm();
        var state = Array.Empty<bool>();
        Color shown = default;
        Assert.True(Run(form, () =>
        {
            // The order of these four flags matches the expected array checked after the loop
            // ends.
            state = [Find<PillButton>(form, "Back").Enabled, Find<PillButton>(form, "Next").Visible, Find<CloseIconButton>(form).Visible, Find<PillProgressBar>(form).Visible];
            using var bitmap = new Bitmap(form.Width, form.Height);
            // Renders the form's first child into a bitmap, so the pixel at (480,100) can be
            // compared with the same pixel of the embedded artwork.
            form.Controls[0].DrawToBitmap(bitmap, form.ClientRectangle);
            shown = bitmap.GetPixel(480, 100);
            form.Close();
        }));
        Assert.Equal(new[] { false, true, true, false }, state);
        using var artwork = new Bitmap(typeof(InstallerForm).Assembly.GetManifestResourceStream("installer1.png")!);
        Assert.Equal(artwork.GetPixel(480, 100).ToArgb(), shown.ToArgb());
    }

    [Fact]
    public void NextExtractsPackageRunsMsiexecAndCloses()
    {
        var before = Packages();
        Assert.True(Install(Stubs(), _ => { }));
        // Single over the set difference requires exactly one new package file from this run.
        var package = Assert.Single(Packages().Except(before));
        using var payload = new MemoryStream();
        typeof(InstallerForm).Assembly.GetManifestResourceStream("Belvotix Spaces.msi")!.CopyTo(payload);
        Assert.Equal(payload.ToArray(), File.ReadAllBytes(package));
        File.Delete(package);
    }

    [Fact]
    public void CloseDuringInstallEndsMsiexecDeletesPackageAndCloses()
    {
        // The script writes its shell pid beside itself and then execs sleep, which keeps that
        // pid, so the file names the process that must be ended.
        var fake = FakeMsiexec("echo $$ > \"$(dirname \"$0\")/pid\"; exec sleep 30");
        var pid = Path.Combine(fake, "pid");
        var before = Packages();
        var cancelled = false;
        Assert.True(Install(fake, form =>
        {
            if (cancelled || !File.Exists(pid)) return;
            cancelled = true;
            Click(Find<CloseIconButton>(form));
        }));
        Assert.Empty(Packages().Except(before));
        // The /proc check assumes a Linux host.
        Assert.False(Directory.Exists("/proc/" + File.ReadAllText(pid).Trim()));
    }

    [Fact]
    public void FailedInstallDeletesPackageShowsErrorAndReturnsToWelcome()
    {
        var before = Packages();
        bool errorShown = false, welcome = false;
        Assert.True(Install(FakeMsiexec("exit 1603"), form =>
        {
            // Any other open form is taken to be the error dialog; once it is closed, the next
            // tick sees none and checks the welcome state.
            var others = Application.OpenForms.Cast<Form>().Where(open => open != form).ToList();
            if (others.Count > 0)
            {
                errorShown = true;
                others.ForEach(open => open.Close());
            }
            else if (errorShown)
            {
                welcome = Find<PillButton>(form, "Next").Visible && !Find<PillProgressBar>(form).Visible;
                form.Close();
            }
        }));
        Assert.True(errorShown);
        Assert.True(welcome);
        Assert.Empty(Packages().Except(before));
    }

    private static bool Install(string msiexecDirectory, Action<InstallerForm> tick)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", msiexecDirectory + Path.PathSeparator + path);
        try
        {
            var form = new InstallerForm();
            var started = false;
            return Run(form, () =>
            {
                if (started) tick(form);
                else Click(Find<PillButton>(form, "Next"));
                started = true;
            });
        }
        finally
        {
            // Restores PATH even if the run throws.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static bool Run(Form form, Action tick)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        var closedInTime = true;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow < deadline)
            {
                tick();
                return;
            }
            // A false result means the deadline, not the test, closed the forms.
            closedInTime = false;
            // Copying to a list is needed because closing forms changes OpenForms; newest forms
            // close first.
            foreach (var open in Application.OpenForms.Cast<Form>().Reverse().ToList()) open.Close();
        };
        // Starting the timer on Shown ensures the first tick finds a displayed form.
        form.Shown += (_, _) => timer.Start();
        Application.Run(form);
        return closedInTime;
    }

    /// <summary>
    /// Searches only the direct children of the first container; First throws when nothing matches.
    /// </summary>
    private static T Find<T>(Form form, string? text = null) where T : Control =>
        form.Controls[0].Controls.OfType<T>().First(control => text is null || control.Text == text);

    /// <summary>
    /// Calls the protected OnClick through reflection to raise Click without simulating input.
    /// </summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    private static string[] Packages() => Directory.GetFiles(Path.GetTempPath(), "belvotix-spaces-*.msi");

    /// <summary>
    /// CallerFilePath gives this source file's compile-time path; the stubs folder is two levels
    /// above its directory.
    /// </summary>
    private static string Stubs([CallerFilePath] string source = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs"));

    private static string FakeMsiexec(string script)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(directory, "msiexec.exe");
        // The file is a shell script despite its name; chmod makes it runnable when found through
        // PATH.
        File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
        Process.Start("chmod", $"+x \"{file}\"")!.WaitForExit();
        return directory;
    }
}
