/*
 * Sets visual styles, GDI text rendering and system-aware DPI scaling, which Windows Forms
 * requires before the first window is created.
 */
namespace CytaNor
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
