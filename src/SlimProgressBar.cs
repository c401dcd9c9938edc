/*
 * Draws a thin horizontal bar whose filled width is proportional to Value over Maximum, painting
 * the full track first and then the fill over it. Both setters clamp their input and invalidate,
 * so each change triggers a repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CytaNor
{
    /// <summary>
    /// İnce ilerleme çubuğu: değere orantılı olarak dolar, tamamlandığında yeşile döner.
    /// </summary>
    internal sealed class SlimProgressBar : Control
    {
        public Color FillColor { get; set; } = Color.FromArgb(37, 99, 235);   // mavi-600
        public Color TrackColor { get; set; } = Color.FromArgb(226, 232, 240); // slate-200
        private int _value = 0;
        private int _maximum = 1;

        public SlimProgressBar()
        {
            // ResizeRedraw makes the fill width be recomputed whenever the control is resized.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        public int Maximum
        {
            get => _maximum;
            // Keeping Maximum at least 1 prevents division by zero in OnPaint; lowering it also
            // pulls Value down.
            set { _maximum = Math.Max(1, value); if (_value > _maximum) _value = _maximum; Invalidate(); }
        }

        public int Value
        {
            get => _value;
            // Values outside 0 to Maximum are clamped.
            set { _value = Math.Max(0, Math.Min(_maximum, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            var rect = new Rectangle(0, 0, Width, Height);
            using (var track = new SolidBrush(TrackColor))
                e.Graphics.FillRectangle(track, rect);

            // Example: Width 200, Value 3, Maximum 4 gives 150 pixels.
            int fillWidth = (int)Math.Round(Width * ((double)_value / _maximum));
            if (fillWidth > 0)
            {
                // The fill turns green once Value reaches Maximum.
                using var fill = new SolidBrush(_value >= _maximum ? Color.FromArgb(22, 163, 74) : FillColor);
                e.Graphics.FillRectangle(fill, new Rectangle(0, 0, fillWidth, Height));
            }
        }
    }
}
