/*
 * Paints a clickable control from three images for the normal, hover and pressed looks, or from
 * flat colored fills when no image applies. The mouse and enabled handlers only update the over
 * and down flags and invalidate. OnPaint then picks the image from those flags and Enabled, grays
 * it when disabled, and centers the caption on top.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace AldeNor
{
    internal class SkinButton : Control
    {
        readonly Image normal, hover, pressed;
        /// <summary>
        /// over tracks the cursor being inside; down is set only by a left press and is cleared by
        /// any release or by leaving.
        /// </summary>
        bool over, down;
        string caption;

        public string Caption { get { return caption; } set { caption = value; Invalidate(); } }
        public Font CaptionFont { get; set; }

        public SkinButton(Image normal, Image hover, Image pressed)
        {
            this.normal = normal;
            this.hover = hover;
            this.pressed = pressed;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // Without a normal image the control starts at 110 by 40 pixels.
            Size = normal != null ? normal.Size : new Size(110, 40);
        }

        protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears down, so dragging out and back in shows hover rather than pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { over = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            // Each ?? falls through when a state is off or its image is null. With no pressed
            // image, a press while hovering shows hover, and otherwise normal.
            Image img = (Enabled && down ? pressed : null) ?? (Enabled && over ? hover : null) ?? normal;
            if (img == null)
            {
                // The fill color follows the same priority as the images: disabled, then pressed,
                // then hover, then normal.
                using (SolidBrush fill = new SolidBrush(!Enabled ? Color.FromArgb(70, 55, 40) : down ? Color.FromArgb(60, 35, 15) : over ? Color.FromArgb(120, 70, 30) : Color.FromArgb(90, 40, 10)))
                    g.FillRectangle(fill, r);
                // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
                using (Pen border = new Pen(Color.FromArgb(255, 235, 190))) g.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);
            }
            else if (Enabled) g.DrawImage(img, r);
            else
            {
                // Every output color channel becomes 0.3 R + 0.59 G + 0.11 B of the source, which
                // yields gray, and alpha is scaled to 0.6 so the disabled image also looks faded.
                ColorMatrix gray = new ColorMatrix(new float[][] { new float[] { .3f, .3f, .3f, 0, 0 }, new float[] { .59f, .59f, .59f, 0, 0 }, new float[] { .11f, .11f, .11f, 0, 0 }, new float[] { 0, 0, 0, .6f, 0 }, new float[] { 0, 0, 0, 0, 1 } });
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(gray);
                    g.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
                }
            }
            // NoPrefix prints '&' literally instead of as a mnemonic underline; without a
            // CaptionFont, the control's own Font is used.
            if (!String.IsNullOrEmpty(caption))
                TextRenderer.DrawText(g, caption, CaptionFont ?? Font, r, Enabled ? Color.FromArgb(255, 235, 190) : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            base.OnPaint(e);
        }
    }
}
