/*
 * Sets the taskbar identity from the brand's data folder name and ignores a missing shell32
 * export. Installs message-box handlers for UI-thread and unhandled exceptions, then runs the main
 * form.
 */
using System.Runtime.InteropServices;

namespace WaveSmith.Desktop;

static class Program
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // Keeps the taskbar identity aligned with the active brand.
            SetCurrentProcessExplicitAppUserModelID(
                "AudioEditor." + BrandConfiguration.Current.DataFolderName);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.Message, BrandConfiguration.Current.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            MessageBox.Show(e.ExceptionObject.ToString(), BrandConfiguration.Current.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Blank arguments and paths that do not exist are dropped. The remaining ones are passed
        // to the form as full paths.
        Application.Run(new MainForm(args.Where(a => !string.IsNullOrWhiteSpace(a) && File.Exists(a)).Select(Path.GetFullPath).ToArray(), null));
    }
}
