/*
 * Starts the desktop app once per data profile. A named mutex derived from the profile path blocks
 * a second copy for the same profile. After that, the terms window must be accepted before the
 * main window is prepared and shown. The shell is attached once the window has loaded. Start and
 * attach failures are logged and end the app with exit codes 1 and 2.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace PrilaTra.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Named mutex held for the whole session and released in OnExit.
    /// </summary>
    private Mutex? instance;
    /// <summary>
    /// True only when this process created the mutex; a second copy sees false.
    /// </summary>
    private bool ownsInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // The environment variable overrides the default profile folder under local
            // application data.
            var root = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "Profile");
            var fullRoot = Path.GetFullPath(root);
            // Uppercasing the full path means the same folder written with different letter case
            // gives the same key.
            var fullRootBytes = Encoding.UTF8.GetBytes(fullRoot.ToUpperInvariant());
            var hashBytes = SHA256.HashData(fullRootBytes);
            // Keeps the first 24 hex characters, which are 12 bytes of the digest.
            var key = Convert.ToHexString(hashBytes)[..24];
            instance = new Mutex(true, @"Local\" + "GALRETO-" + key, out ownsInstance);
            if (!ownsInstance)
            {
                MessageBox.Show("PrilaTra is already running for this profile.", "PrilaTra");
                Shutdown();
                return;
            }
            // Stops the app from ending when the terms window closes, before any main window
            // exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Ends the app if the terms are not obtained for this profile.
            if (!TermsWindow.Obtain(root))
            {
                Shutdown();
                return;
            }

            DesktopBootstrap.Prepare();
            var window = new MainWindow();
            MainWindow = window;
            // From here on, closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                // Unsubscribes right away, so Attach runs only on the first Loaded event.
                window.Loaded -= onLoaded;
                try
                {
                    DesktopBootstrap.Attach(window);
                }
                catch (Exception shellException)
                {
                    DesktopBootstrap.LogFailure("SHELL_START", shellException);
                    MessageBox.Show(
                        window,
                        "GALRETO could not initialize its interface. Your stored profile has not been removed. Details are in galreto-desktop.log.",
                        "PrilaTra",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(2);
                }
            };
            window.Loaded += onLoaded;
            window.Show();
        }
        catch (Exception ex)
        {
            DesktopBootstrap.LogFailure("APP_START", ex);
            MessageBox.Show(
                "GALRETO could not start. Check the runtime and the protected profile. Details are in galreto-desktop.log.",
                "PrilaTra",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex is only called by the owner, since releasing a mutex the thread does not
        // hold throws.
        if (ownsInstance) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}
