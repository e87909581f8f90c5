/*
 * Configures WinForms and runs the setup window on an STA thread, which WinForms and the COM shell
 * object need.
 */
namespace CymeTec;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new InstallerForm());
        }
        catch (Exception exception)
        {
            // Any exception that escapes the form is written to a fixed file in the temp folder,
            // and that file's path is shown to the user.
            var log = Path.Combine(Path.GetTempPath(), "belvotix-spaces-setup-error.log");
            File.WriteAllText(log, exception.ToString());
            MessageBox.Show($"Belvotix Spaces Setup could not start.\n\nDetails saved to:\n{log}", "Belvotix Spaces Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
