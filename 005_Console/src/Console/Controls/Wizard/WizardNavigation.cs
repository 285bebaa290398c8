/*
 * Draws the wizard's page list as a column of tabs on a gradient panel, and turns mouse input into
 * hover highlights and PageClicked events. Layout is lazy: RecalcRequired and size changes set a
 * flag and invalidate, and the next OnPaint calls RecalcLayout, which hands a rectangle to each
 * page's Recalc. Painting and hit testing both read the rectangle that each page then exposes
 * through RectTab. The background brush, bold font and disabled text brush are cached, and the
 * first two are rebuilt after a size, colour or font change.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Console.Controls.Wizard
{
    [Designer(typeof(WizardNavigationDesigner))]
    [ToolboxItem(false)]
    public class WizardNavigation : Panel
    {
        private static readonly Int32 SEP_HEIGHT = 2;
        private static readonly Int32 TAB_OFFSET = 0;
        private static readonly Int32 TAB_HEIGHT = 36;
        private static readonly Int32 SHADOW_TOP = 0;

        /// <summary>
        /// Raised with the page that was clicked; no EventArgs object is created.
        /// </summary>
        public delegate void PageClickEventHandler(Object sender, WizardPage page);

        #region Public Events
        public event PageClickEventHandler PageClicked;
        #endregion

        private Brush _background;
        private Color _gradientStart;
        private Color _gradientEnd;

        /// <summary>
        /// Supplied by the owner. Assigning it does not request a layout pass by itself; that
        /// happens on RecalcRequired or a resize.
        /// </summary>
        private WizardPageCollection _pages;

        /// <summary>
        /// The enabled page currently highlighted under the pointer, or null.
        /// </summary>
        private WizardPage _pageMouseOver = null;

        /// <summary>
        /// Set by RecalcRequired and by size changes, and cleared by RecalcLayout, which OnPaint
        /// runs first whenever this flag is set.
        /// </summary>
        private Boolean _recalcRequired = false;

        private Font _boldFont = null;

        private Brush disabledTextBrush;

        #region Constructor
        public WizardNavigation()
        {
            this.DoubleBuffered = true;
        }
        #endregion

        #region Dispose()
        /// <summary>
        /// Releases the cached background brush and disabled text brush when disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && disabledTextBrush != null)
                disabledTextBrush.Dispose();
            if (disposing && _background != null)
                _background.Dispose();

            base.Dispose(disposing);
        }
        #endregion

        #region GradientStart
        [DefaultValue(typeof(Color), "0xFFFFFF")]
        [Category("Gradient")]
        [Description("Start Gradient Color")]
        [RefreshProperties(RefreshProperties.Repaint)]
        public Color GradientStart
        {
            get
            {
                return _gradientStart;
            }
            set
            {
                _gradientStart = value;
                ResetBackground();
            }
        }
        #endregion

        #region GradientEnd
        [DefaultValue(typeof(Color), "0xFFFFFF")]
        [Category("Gradient")]
        [Description("End Gradient Color")]
        [RefreshProperties(RefreshProperties.Repaint)]
        public Color GradientEnd
        {
            get
            {
                return _gradientEnd;
            }
            set
            {
                _gradientEnd = value;
                ResetBackground();
            }
        }
        #endregion

        #region Pages
        public WizardPageCollection Pages
        {
            get
            {
                return _pages;
            }
            set
            {
                _pages = value;
            }
        }
        #endregion

        #region ResetBackground
        /// <summary>
        /// Drops the cached background brush so that OnPaint rebuilds it for the current colours
        /// and client size. A repaint is requested only when a brush actually existed.
        /// </summary>
        public void ResetBackground()
        {
            if (this._background != null)
            {
                this._background.Dispose();
                this._background = null;
                this.Invalidate();
            }
        }
        #endregion

        #region OnFontChanged
        /// <summary>
        /// Discards the bold font so that the next paint derives it from the new Font.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            if (_boldFont != null)
            {
                _boldFont.Dispose();
                _boldFont = null;
            }
        }
        #endregion

        #region OnMouseClick()
        /// <summary>
        /// Only a left click on an enabled page raises PageClicked. Hit testing is skipped entirely
        /// while no handler is attached.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            if (this.PageClicked != null)
            {
                if (MouseButtons.Left == e.Button)
                {
                    WizardPage page = this.GetPageFromPoint(e.Location);

                    if (page != null && page.Enabled)
                        PageClicked(this, page);
                }
            }
        }
        #endregion

        #region OnMouseMove()
        protected override void OnMouseMove(MouseEventArgs e)
        {
            WizardPage page = this.GetPageFromPoint(e.Location);

            base.OnMouseMove(e);

            // Hovering over a disabled page while nothing is highlighted changes nothing. Moving
            // from an enabled page onto a disabled one falls through to the next step and clears
            // the highlight.
            if (page != null && !page.Enabled && _pageMouseOver == null)
                return;

            // Repaints only when the hovered page changes, so ordinary movement inside one tab
            // causes no redraw.
            if (!Object.ReferenceEquals(_pageMouseOver, page))
            {
                _pageMouseOver = null;

                if (page != null && page.Enabled)
                    _pageMouseOver = page;

                this.Invalidate();
            }
        }
        #endregion

        #region OnMouseLeave()
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (_pageMouseOver != null)
            {
                _pageMouseOver = null;

                this.Invalidate();
            }
        }
        #endregion

        #region GetPageFromPoint()
        /// <summary>
        /// Returns the first page, in collection order, whose tab rectangle contains the point.
        /// Returns null when there are no pages or none match.
        /// </summary>
        private WizardPage GetPageFromPoint(Point point)
        {
            if (_pages != null)
                foreach (WizardPage page in _pages)
                    if (page.RectTab.Contains(point))
                        return page;

            return null;
        }
        #endregion

        #region OnPaint
        /// <summary>
        /// Paints the background, a right-hand shadow, and then for each page an active tab, an
        /// optional hover hint and its text, in that order so that the text lands on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;

            Color shadow = Color.FromArgb(70, 118, 181);
            Color halfShadow = Color.FromArgb(32, shadow);
            // Translucent tints of the base blue, used for the diagonal bars and the hover fill;
            // the second one is first brightened to 0.95.
            Color oneFourthShadow = Color.FromArgb(128, ColorAid.ChangeBrightness(shadow, 0.95f));

            // Runs the pending layout before any page rectangle is read.
            if (_recalcRequired)
                this.RecalcLayout();

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Setup the background gradient / brush
            if (_background == null)
            {
                // If the start and end colors are same, we simply use the starting color
                if (_gradientStart == _gradientEnd)
                    _background = new SolidBrush(_gradientStart);
                else
                    _background = new LinearGradientBrush(ClientRectangle, _gradientStart, _gradientEnd, LinearGradientMode.Vertical);
            }

            graphics.FillRectangle(_background, ClientRectangle);

            // Draw the shadow line on the right
            using (Bitmap shadowBitmap = new Bitmap(this.Width, this.Height))
            {
                // Shadow Right
                Rectangle shadowRect = new Rectangle(Point.Empty, this.Size);
                // Moves the strip to start 3 pixels left of the right edge; it is then made 4
                // pixels wide and full height.
                shadowRect.Offset(shadowRect.Width - 3, SHADOW_TOP);

                // Shadow Rectangle
                shadowRect.Size = new Size(4, shadowRect.Height);

                using (LinearGradientBrush shadowBrush = new LinearGradientBrush(new Rectangle(0, 0, 3, shadowRect.Height), Color.Transparent, Color.FromArgb(48, 189, 190, 191), LinearGradientMode.Horizontal))
                {
                    graphics.FillRectangle(shadowBrush, shadowRect);
                }

                // Shadow Edge
                using (LinearGradientBrush shadowEdgeBrush = new LinearGradientBrush(new Rectangle(0, SHADOW_TOP, 1, shadowRect.Height), Color.FromArgb(220, 221, 222), Color.FromArgb(189, 190, 191), LinearGradientMode.Vertical))
                {
                    // A one-pixel line in the last column, shaded grey from top to bottom.
                    graphics.FillRectangle(shadowEdgeBrush, new Rectangle(this.ClientRectangle.Width - 1, SHADOW_TOP, 1, shadowRect.Height));
                }
            }

            // start to draw pages

            if (_pages != null)
            {
                Boolean tab = true;

                if (_boldFont == null)
                    _boldFont = new Font(this.Font, FontStyle.Bold);

                foreach (WizardPage page in _pages)
                {
                    Boolean mouseOver = Object.ReferenceEquals(_pageMouseOver, page);

                    // Equivalent to tab = _pages.IsActivePage(page): true only for a page the
                    // collection reports as active.
                    if (_pages.IsActivePage(page) != tab)
                        tab = !tab;

                    if (tab)
                    {
                        #region draw active page / tab
                        Rectangle rect = page.RectTab;
                        // Example: a 36-pixel tab gives size 9, so the white notch spans from 9 to
                        // 27 pixels below the top, with its point 9 pixels in from x = rect.Width
                        // at the vertical middle.
                        Int32 size = rect.Height / 4;
                        Int32 right = rect.Width;
                        Int32 top = rect.Top;
                        Int32 bottom = rect.Bottom;

                        // fill with main color
                        using (SolidBrush brush = new SolidBrush(shadow))
                            graphics.FillRectangle(brush, rect);

                        // then make shaded bars
                        Rectangle bars = rect;
                        // The bars lose 2 pixels at top and bottom and are split into two halves,
                        // shaded with opposite diagonal gradients.
                        bars.Inflate(0, -2);

                        Rectangle scary = new Rectangle(bars.Left + (bars.Width / 2), bars.Y, bars.Width / 2, bars.Height);

                        bars.Width = bars.Width / 2;

                        // left
                        using (LinearGradientBrush top_bars = new LinearGradientBrush(bars, halfShadow, oneFourthShadow, LinearGradientMode.ForwardDiagonal))
                            graphics.FillRectangle(top_bars, bars);
                        using (LinearGradientBrush bottom_bars = new LinearGradientBrush(scary, halfShadow, oneFourthShadow, LinearGradientMode.BackwardDiagonal))
                            graphics.FillRectangle(bottom_bars, scary);

                        // right
                        Point[] array = new Point[] { new Point(right, top + size), new Point(right - size, rect.Top + rect.Height / 2), new Point(right, bottom - size) };
                        graphics.FillPolygon(Brushes.White, array);
                        #endregion
                    }
                    // The hover hint is drawn only for pages that are not active.
                    if (mouseOver && !tab)
                    {
                        #region draw hover hint
                        Rectangle rect = page.RectTab;

                        using (Pen shadowPen = new Pen(shadow))
                        {
                            graphics.DrawLine(shadowPen, rect.Left, rect.Top, rect.Right, rect.Top);
                            graphics.DrawLine(shadowPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
                        }

                        using (SolidBrush halfShadowBrush = new SolidBrush(halfShadow))
                        {
                            // fade out shadow
                            rect.Size = new Size(rect.Width, rect.Height - 3);
                            // Example: a tab at (0, 38) sized 200 x 36 gets lines at y 38 and y 74
                            // and a fill at (0, 40) sized 200 x 33, which leaves both lines
                            // visible.
                            rect.Location = new Point(rect.Left, rect.Top + 2);
                            graphics.FillRectangle(halfShadowBrush, rect);
                        }
                        #endregion
                    }

                    if (disabledTextBrush == null)
                        disabledTextBrush = new SolidBrush(Color.FromArgb(128, SystemColors.WindowText));

                    #region draw text
                    using (StringFormat format = new StringFormat())
                    {
                        format.Alignment = StringAlignment.Near;
                        format.LineAlignment = StringAlignment.Center;

                        Rectangle rect = page.RectTab;
                        // Text starts 15 pixels in from the tab's left edge and is vertically
                        // centred.
                        rect.X += 15;

                        // White on the active tab, black on other enabled pages, and
                        // half-transparent window text on disabled ones.
                        Brush textBrush = page.Enabled ? (tab ? Brushes.White : Brushes.Black) : disabledTextBrush;

                        graphics.DrawString(page.Text, this.Font, textBrush, rect, format);
                    }
                    #endregion
                }

                // With an empty collection, an extra gray line is drawn at the right edge.
                if (_pages.Count == 0)
                {
                    e.Graphics.DrawLine(Pens.Gray, ClientRectangle.Right - 1, ClientRectangle.Top, ClientRectangle.Right - 1, ClientRectangle.Bottom);
                }
            }
        }
        #endregion

        #region OnSizeChanged()
        /// <summary>
        /// The cached gradient is sized to the old client area, and tab widths follow the control
        /// width, so both are renewed.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            this.ResetBackground();
            base.OnSizeChanged(e);
            this.RecalcRequired();
        }
        #endregion

        #region RecalcLayout()
        /// <summary>
        /// Lays out the tabs from top to bottom inside the padding. Each page gets the same
        /// rectangle by reference, which its Recalc may advance, and then 2 more pixels of spacing
        /// are added. Example: with no padding and a width of 200, the first page starts at (0, 0)
        /// sized 200 x 36.
        /// </summary>
        public void RecalcLayout()
        {
            _recalcRequired = false;

            if (_pages == null)
                return;

            if (_pages.Count <= 0)
                return;

            Rectangle rect;

            /* set top of first tab rect */
            rect = new Rectangle(this.Padding.Left,
                this.Padding.Top,
                this.Size.Width - this.Padding.Right - this.Padding.Left,
                TAB_HEIGHT);

            foreach (WizardPage page in _pages)
            {
                /* update page rect */
                page.Recalc(ref rect);

                /* offset next page top */
                rect.Y += SEP_HEIGHT;
            }
        }
        #endregion

        #region RecalcRequired()
        /// <summary>
        /// Marks the layout as stale and invalidates, so the work is done once on the next paint
        /// however often this is called.
        /// </summary>
        internal void RecalcRequired()
        {
            _recalcRequired = true;
            this.Invalidate();
        }
        #endregion
    }
}
