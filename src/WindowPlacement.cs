/*
 * Persists a form's bounds, maximized flag and DPI as JSON in the user's application data folder,
 * and restores them at startup. Apply switches the form to manual positioning and first tries the
 * saved bounds. If they are unusable, it sizes the form from the design size scaled by the current
 * DPI and centers it on the monitor under the cursor. Save swallows every error.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace CytaNor
{
    /// <summary>
    /// Persistent window size/position, restored when still on a visible
    /// screen, else the responsive default fitted to the current monitor.
    /// </summary>
    internal static class WindowPlacement
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".TranscriptionAppBeta", "window.json");

        /// <summary>
        /// Must run inside OnLoad BEFORE base.OnLoad so WinForms keeps the
        /// bounds instead of re-centering to StartPosition.CenterScreen.
        /// </summary>
        public static void Apply(Form form, Size designSize, Size minSize, Size maxFirstSize)
        {
            form.StartPosition = FormStartPosition.Manual;
            if (TryRestore(form, minSize))
                return;

            Screen screen = Screen.FromPoint(Cursor.Position);
            Rectangle wa = screen.WorkingArea;
            float dpiScale = Dpi(form) / 96f;
            int wantW = (int)(designSize.Width * dpiScale);
            int wantH = (int)(designSize.Height * dpiScale);
            int capW = (int)(maxFirstSize.Width * dpiScale);
            int capH = (int)(maxFirstSize.Height * dpiScale);

            // Takes 60% of the work area, raised to the scaled design width and capped by the
            // scaled maximum. With a 1920 work area, design 1000 and cap 1400 at 96 DPI,
            // Clamp(1152, 1000, 1400) gives 1152.
            int w = Math.Min(wa.Width, Clamp((int)(wa.Width * 0.60), wantW, capW));
            int h = Math.Min(wa.Height, Clamp((int)(wa.Height * 0.85), wantH, capH));
            // Shrinks the minimum to fit the work area, so that minimum cannot push the bounds
            // below past the screen.
            form.MinimumSize = new Size(
                Math.Min(form.MinimumSize.Width, wa.Width),
                Math.Min(form.MinimumSize.Height, wa.Height));
            form.Bounds = new Rectangle(
                wa.Left + (wa.Width - w) / 2,
                wa.Top + (wa.Height - h) / 2,
                w, h);
        }

        public static void Save(Form form)
        {
            try
            {
                // A minimized form with no restore rectangle has nothing useful to record, so the
                // existing file is kept.
                if (form.WindowState == FormWindowState.Minimized && form.RestoreBounds.IsEmpty)
                    return;
                // When the form is maximized or minimized, RestoreBounds holds its normal-state
                // rectangle.
                Rectangle r = form.WindowState == FormWindowState.Normal
                    ? form.Bounds
                    : form.RestoreBounds;
                var o = new JObject
                {
                    ["x"] = r.X,
                    ["y"] = r.Y,
                    ["w"] = r.Width,
                    ["h"] = r.Height,
                    ["maximized"] = form.WindowState == FormWindowState.Maximized,
                    ["dpi"] = Dpi(form),
                };
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, o.ToString());
            }
            catch
            {                        // non-fatal
            }
        }

        private static bool TryRestore(Form form, Size minSize)
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                var o = JObject.Parse(File.ReadAllText(FilePath));
                var r = new Rectangle((int)o["x"]!, (int)o["y"]!, (int)o["w"]!, (int)o["h"]!);
                // Halving accepts stored sizes somewhat below the minimum; with an 800x600
                // minimum, anything from 400x300 up passes.
                if (r.Width < minSize.Width / 2 || r.Height < minSize.Height / 2)
                    return false;
                // At least a 120x80 patch must lie inside some screen's working area, so the
                // window stays grabbable.
                bool onScreen = Screen.AllScreens.Any(s =>
                {
                    var ix = Rectangle.Intersect(s.WorkingArea, r);
                    return ix.Width >= 120 && ix.Height >= 80;
                });
                if (!onScreen) return false;

                // clamp to its monitor's work area
                Rectangle wa = Screen.FromRectangle(r).WorkingArea;
                // Only the size is clamped, and the position is kept.
                r.Width = Math.Min(r.Width, wa.Width);
                r.Height = Math.Min(r.Height, wa.Height);
                form.MinimumSize = new Size(
                    Math.Min(form.MinimumSize.Width, wa.Width),
                    Math.Min(form.MinimumSize.Height, wa.Height));
                form.Bounds = r;
                // Maximizing after setting Bounds leaves those bounds as the size to restore to.
                if (o["maximized"]?.Value<bool>() == true)
                    form.WindowState = FormWindowState.Maximized;
                return true;
            }
            catch
            {
                // Bad JSON, missing keys or IO failures fall back to the default layout.
                return false;
            }
        }

        private static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));

        /// <summary>
        /// Horizontal DPI; dividing by 96 gives Apply's scale factor.
        /// </summary>
        private static float Dpi(Form form)
        {
            using Graphics g = form.CreateGraphics();
            return g.DpiX;
        }
    }
}
