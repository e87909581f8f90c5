/*
 * Runs the setup window, a fixed 960x540 borderless form whose carousel hosts Back, Next, a cancel
 * cross and a progress bar. Next starts BeginInstallAsync, which copies the MSI embedded in the
 * assembly to a uniquely named temp file and runs msiexec silently on it. On success it launches
 * the installed shell, puts a shortcut on the desktop and closes. BeginInstallAsync shares the
 * installing flag, the cancellation source and the msiexec process with CancelInstall, which kills
 * the running installer and cancels the token so the install path rolls back.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CymeTec;

internal sealed class InstallerForm : Form
{
    private readonly CarouselPanel carousel;
    private readonly PillButton backButton;
    private readonly PillButton nextButton;
    private readonly CloseIconButton cancelButton;
    private readonly PillProgressBar progressBar;
    private CancellationTokenSource? cancellation;
    private Process? msiexec;
    private bool installing;

    public InstallerForm()
    {
        Text = "Belvotix Spaces Setup";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 540);
        MinimumSize = ClientSize;
        MaximumSize = ClientSize;
        BackColor = Color.Black;
        ShowInTaskbar = true;

        carousel = new CarouselPanel(LoadImage("installer1.png"), LoadImage("installer2.png")) { Dock = DockStyle.Fill };
        Controls.Add(carousel);

        progressBar = new PillProgressBar { Visible = false, Size = new Size(164, 7) };
        cancelButton = new CloseIconButton { Size = new Size(26, 26), AccessibleName = "Cancel installation" };
        backButton = MakeButton("Back", Color.FromArgb(228, 228, 228), Color.FromArgb(140, 140, 140));
        nextButton = MakeButton("Next", Color.FromArgb(18, 18, 18), Color.White);
        backButton.Enabled = false;
        backButton.Click += (_, _) => { };
        // Next starts the install, while Back stays disabled and its handler does nothing.
        nextButton.Click += async (_, _) => await BeginInstallAsync();
        cancelButton.Click += (_, _) => CancelInstall();
        carousel.Controls.Add(progressBar);
        carousel.Controls.Add(backButton);
        carousel.Controls.Add(nextButton);
        carousel.Controls.Add(cancelButton);
        carousel.Resize += (_, _) => PositionControls();
        PositionControls();
    }

    private PillButton MakeButton(string text, Color fill, Color foreground)
    {
        return new PillButton(text)
        {
            Size = new Size(92, 38),
            FillColor = fill,
            ForeColor = foreground,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular)
        };
    }

    private void PositionControls()
    {
        // The buttons sit 24 px from the bottom and right edges. At 960x540 this puts Next's top
        // at 478, the cross at x 910, Next at 810 and Back at 710. The 164-px progress bar lands
        // at x 738, y 493, in the space Next and Back leave while they are hidden.
        var y = ClientSize.Height - 24 - nextButton.Height;
        cancelButton.Location = new Point(ClientSize.Width - 24 - cancelButton.Width, y + 7);
        nextButton.Location = new Point(cancelButton.Left - 8 - nextButton.Width, y);
        backButton.Location = new Point(nextButton.Left - 8 - backButton.Width, y);
        progressBar.Location = new Point(cancelButton.Left - 8 - progressBar.Width, y + (nextButton.Height - progressBar.Height) / 2);
    }

    private async Task BeginInstallAsync()
    {
        // Blocks a second click from starting a parallel install while one is running.
        if (installing) return;
        installing = true;
        cancellation = new CancellationTokenSource();
        nextButton.Visible = false;
        backButton.Visible = false;
        progressBar.Visible = true;
        progressBar.Value = 0;
        carousel.SetTransitioning(true);

        // A GUID name makes a clash with an existing file unlikely, which matters because
        // ExtractPayloadAsync opens the file with CreateNew and that fails if the file already
        // exists.
        var tempMsi = Path.Combine(Path.GetTempPath(), $"belvotix-spaces-{Guid.NewGuid():N}.msi");
        try
        {
            await ExtractPayloadAsync(tempMsi, cancellation.Token);
            progressBar.Value = 100;

            // /qn runs msiexec with no UI and /norestart suppresses a reboot. The path is quoted
            // because the temp folder can contain spaces.
            var startInfo = new ProcessStartInfo("msiexec.exe", $"/i \"{tempMsi}\" /qn /norestart")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            msiexec = Process.Start(startInfo);
            // Waiting with the token lets CancelInstall end the wait by raising
            // OperationCanceledException, which leads into the rollback path.
            if (msiexec is not null) await msiexec.WaitForExitAsync(cancellation.Token);

            // 3010 is the Windows Installer code for success with a restart required. If no
            // process was started the code is null, and that also counts as failure.
            if (msiexec?.ExitCode is not (0 or 3010)) throw new InvalidOperationException("Installation was not completed.");
            await Task.Delay(450);
            LaunchInstalledAppAndCreateShortcut();
            Close();
        }
        catch (OperationCanceledException)
        {
            // A user cancellation rolls back with no error message.
            await RollbackAsync(tempMsi);
            return;
        }
        catch
        {
            // Any other failure, including one from creating the shortcut or launching the app,
            // rolls back and reports an error.
            await RollbackAsync(tempMsi);
            MessageBox.Show(this, "Belvotix Spaces could not be installed.", "Belvotix Spaces Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ResetWelcome();
        }
        finally
        {
            // These fields are cleared so CancelInstall and later runs never touch a disposed
            // process or token source.
            msiexec?.Dispose();
            msiexec = null;
            cancellation?.Dispose();
            cancellation = null;
        }
    }

    private async Task ExtractPayloadAsync(string destination, CancellationToken token)
    {
        using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvotix Spaces.msi")
            ?? throw new FileNotFoundException("Embedded MSI payload is missing.");
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            copied += read;
            // Progress is the percentage of the resource length copied so far. For example, after
            // the first 64 KB chunk of a 640 KB payload it reads 10. The update runs on the UI
            // thread because the awaits resume there.
            progressBar.Value = (int)Math.Clamp(copied * 100 / input.Length, 0, 100);
        }
    }

    private void CancelInstall()
    {
        // Before an install has started, the cross simply closes the window.
        if (!installing)
        {
            Close();
            return;
        }
        try
        {
            // Killing the whole tree also stops any child processes of msiexec. If the process
            // exits between the check and Kill, the exception is ignored.
            if (msiexec is { HasExited: false }) msiexec.Kill(entireProcessTree: true);
        }
        catch
        {
        }
        // Cancelling after the kill makes the pending wait or copy throw
        // OperationCanceledException.
        cancellation?.Cancel();
    }

    private async Task RollbackAsync(string tempMsi)
    {
        // The bar steps down 4 points every 12 ms, so a full bar empties in 26 steps, taking at
        // least a third of a second.
        for (var value = progressBar.Value; value >= 0; value -= 4)
        {
            progressBar.Value = value;
            await Task.Delay(12);
        }
        try
        {
            File.Delete(tempMsi);
        }
        catch
        {
        }
        // The close is posted to the message loop instead of called directly, and only when the
        // window handle exists.
        if (IsHandleCreated) BeginInvoke(Close);
    }

    private void ResetWelcome()
    {
        installing = false;
        nextButton.Visible = true;
        backButton.Visible = true;
        progressBar.Visible = false;
        carousel.SetTransitioning(false);
    }

    private static void LaunchInstalledAppAndCreateShortcut()
    {
        // Checks the per-machine folder first, then the per-user one. If neither holds the
        // executable, no shortcut is made and nothing is launched.
        var target = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Belvotix Spaces", "belvotix-spaces-shell.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvotix Spaces", "belvotix-spaces-shell.exe")
        }.FirstOrDefault(File.Exists);
        if (target is null) return;

        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Belvotix Spaces.lnk");
        // The shortcut is written through the WScript.Shell COM object, using late binding through
        // dynamic.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows shortcut support is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        // ",0" selects the first icon inside the executable.
        link.IconLocation = $"{target},0";
        link.Description = "Belvotix Spaces";
        link.Save();
        // Releases the COM wrappers now instead of waiting for finalization.
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    private static Image LoadImage(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded installer artwork is missing: " + name);
        // The stream is disposed when the method returns, and the clone is what gets returned. A
        // failed cast throws with the resource name.
        return Image.FromStream(stream).Clone() as Image ?? throw new InvalidDataException(name);
    }
}
