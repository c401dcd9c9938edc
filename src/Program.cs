/*
 * Starts the desktop app as a single instance, and a second launch only brings the running window
 * forward and exits. Before any form opens, it records the nocheck switch and installs handlers
 * that show unhandled exceptions in message boxes. It also starts a background cleanup of leftover
 * temp files and checks the stored token. A valid session opens TranscriptionForm with the same
 * ApiClient, otherwise Form1 opens. Logging out from the main form restarts the executable.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CytaNor;

internal static class Program
{
    /// <summary>
    /// Named mutex, shared across processes, used to detect an already running copy.
    /// </summary>
    private const string AppMutexName = "CytaNor_SingleInstance_AppMutex";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private const int SW_RESTORE = 9;

    public static bool DisableVersionCheck { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        using Mutex mutex = new Mutex(true, AppMutexName, out bool createdNew);
        // createdNew is false when another process already holds the named mutex.
        if (!createdNew)
        {
            BringExistingInstanceToFront();
            return;
        }

        ProcessCommandLineArgs(args);
        ApplicationConfiguration.Initialize();
        // CatchException routes UI-thread exceptions to ThreadException below instead of ending
        // the process. AppDomain.UnhandledException still covers other threads.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += (s, e) =>
        {
            Console.WriteLine($"[ThreadException] {e.Exception.Message}\n{e.Exception.StackTrace}");
            MessageBox.Show($"İşlem sırasında bir hata oluştu:\n\n{e.Exception.Message}",
                "Ses Döküm Pro - Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Console.WriteLine($"[UnhandledException] {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"Kritik bir sistem hatası oluştu:\n\n{ex.Message}",
                    "Ses Döküm Pro - Kritik Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Bir önceki oturumdan kalan geçici dosyaları temizle (çökme vb.).
        _ = System.Threading.Tasks.Task.Run(
            Services.Media.AudioProcessingService.CleanupOrphanedTempFiles);

        try
        {
            bool hasSession = false;
            ApiClient? checkClient = null;
            try
            {
                checkClient = new ApiClient();
                hasSession = checkClient.CheckToken().IsValid;
                if (hasSession)
                {
                    Console.WriteLine("Var olan oturum bulundu, ana uygulamaya yönlendiriliyor...");
                }
                else
                {
                    Console.WriteLine("Oturum bulunamadı veya süresi doldu, giriş formuna yönlendiriliyor...");
                }
            }
            catch (Exception sessionErr)
            {
                // A failing check is treated like a missing session, so the login form opens
                // instead of the app stopping.
                Console.WriteLine($"Oturum kontrolü hatası: {sessionErr.Message}");
                hasSession = false;
            }

            if (hasSession && checkClient != null)
            {
                // The ApiClient that validated the token is handed to the main form.
                var mainForm = new TranscriptionForm(checkClient);
                mainForm.FormClosed += (s, e) =>
                {
                    // Only a logout triggers the restart. Closing the main form any other way just
                    // ends Application.Run.
                    if (s is TranscriptionForm tForm && tForm.IsLoggedOut)
                    {
                        Application.Exit();
                        // Yeni örnek bu tek örnek kilidini bulup kapanmasın diye kilit önce bırakılır.
                        mutex.ReleaseMutex();
                        mutex.Dispose();
                        // The new process then starts with createdNew true and runs the session
                        // check again.
                        System.Diagnostics.Process.Start(Application.ExecutablePath);
                    }
                };
                Application.Run(mainForm);
            }
            else
            {
                Application.Run(new Form1());
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Uygulama başlatılırken bir hata oluştu:\n\n{ex.Message}\n\n{ex.StackTrace}",
                "Kritik Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void BringExistingInstanceToFront()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            // Other processes are matched by the same process name, and the first one with a main
            // window is used. SW_RESTORE un-minimizes it before it is brought to the foreground.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }
                ShowWindow(process.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(process.MainWindowHandle);
                break;
            }
        }
        catch
        {
            // Pencere öne getirilemese bile açık olan örneği bozmamak için sessiz kalıyoruz.
        }
    }

    private static void ProcessCommandLineArgs(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return;
        }

        foreach (var arg in args)
        {
            // Matching is case-insensitive and accepts the /, - or -- prefix. Any other argument
            // is ignored.
            var lower = arg.ToLower();
            if (lower == "/nocheck" || lower == "-nocheck" || lower == "--nocheck")
            {
                DisableVersionCheck = true;
            }
        }
    }
}
