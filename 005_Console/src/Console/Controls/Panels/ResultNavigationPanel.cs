/*
 * Paints a vertical tab strip for a list of SingleQueryResultView objects over a solid or vertical
 * gradient background, and a left-click on a tab makes that view visible. Layout is deferred:
 * RecalcRequired sets a flag and invalidates, and the next OnPaint runs RecalcLayout. RecalcLayout
 * stacks the tabs through each view's Recalc and decides whether the docked ScrollControl is
 * shown. The scroll buttons move _scrollOffset and request another layout. The background brush
 * and the bold font are cached, dropped when the size, colours or font change, and rebuilt lazily
 * in OnPaint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Console.Controls.Views;
namespace Console.Controls.Panels
{
    [ToolboxItem(true)]
    public class ResultNavigationPanel : Panel
    {
        /// <summary>
        /// Gap between tabs, left and top inset, and starting height of the rectangle passed to
        /// each view's Recalc.
        /// </summary>
        static readonly int SEP_HEIGHT = 2;
        static readonly int TAB_OFFSET = 8;
        static readonly int TAB_HEIGHT = 48;

        /// <summary>
        /// Null means OnPaint must rebuild the brush from the gradient colours and the current
        /// client size.
        /// </summary>
        private Brush _background;
        private Color _gradientStart;
        private Color _gradientEnd;
        private List<SingleQueryResultView> _views;
        /// <summary>
        /// The tab under the pointer is drawn highlighted; _selectedView is the view made visible
        /// by the last click or by AddView.
        /// </summary>
        private SingleQueryResultView _viewMouseOver;
        private SingleQueryResultView _selectedView;
        private bool _recalcRequired;
        private Font _boldFont;
        private ScrollControl scroll;
        /// <summary>
        /// _scrollOffset is how many pixels the tabs are shifted up, kept between 0 and
        /// _scrollNeeded; _scrollNeeded is 0 when every tab fits.
        /// </summary>
        private int _scrollOffset;
        private int _scrollNeeded;

        public ResultNavigationPanel()
        {
            InitializeComponent();
            DoubleBuffered = true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region DesignTime Properties
        [Category("Gradient")]
        [Description("Start Gradient Color")]
        [RefreshProperties(RefreshProperties.Repaint)]
        public Color GradientStart
        {
            get { return _gradientStart; }
            set
            {
                _gradientStart = value;
                ResetBackground();
            }
        }

        [Category("Gradient"), Description("End Gradient Color"), RefreshProperties(RefreshProperties.Repaint)]
        public Color GradientEnd
        {
            get { return _gradientEnd; }
            set
            {
                _gradientEnd = value;
                ResetBackground();
            }
        }

        #endregion

        #region Runtime Properties

        /// <summary>
        /// Setting the list neither relayouts nor changes the selection; call RecalcRequired
        /// afterwards.
        /// </summary>
        public List<SingleQueryResultView> Views
        {
            get { return _views; }
            set { _views = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clear the background brush so we can recreate it based on size and gradient.
        /// </summary>
        public void ResetBackground()
        {
            // Repaint only when a brush existed; if none is cached, the next paint builds one
            // anyway.
            if (_background != null)
            {
                _background.Dispose();
                _background = null;
                Invalidate();
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            // Dropping the bold font makes OnPaint derive it again from the new Font.
            if (_boldFont != null)
            {
                _boldFont.Dispose();
                _boldFont = null;
            }
        }

        /// <summary>
        /// Clicking the already selected tab or empty space does nothing. A disposed clicked view
        /// is not shown, but it still becomes _selectedView.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            if (MouseButtons.Left == e.Button)
            {
                SingleQueryResultView viewClicked = GetViewFromPoint(e.Location);
                if (viewClicked != null
                    && _selectedView != viewClicked)
                {
                    if (!viewClicked.IsDisposed)
                    {
                        viewClicked.Visible = true;
                    }
                    if (_selectedView != null && !_selectedView.IsDisposed)
                    {
                        _selectedView.Visible = false;
                    }
                    _selectedView = viewClicked;
                    Invalidate();
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Repaint only when the hovered tab changes, not on every move.
            SingleQueryResultView viewMouse = GetViewFromPoint(e.Location);
            base.OnMouseMove(e);

            if (_viewMouseOver != viewMouse)
            {
                _viewMouseOver = viewMouse;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (_viewMouseOver != null)
            {
                _viewMouseOver = null;
                Invalidate();
            }
        }

        /// <summary>
        /// Tabs are tested in list order, so the first containing rectangle wins.
        /// </summary>
        private SingleQueryResultView GetViewFromPoint(Point point)
        {
            if (_views != null)
            {
                foreach (SingleQueryResultView view in _views)
                {
                    if (view.RectTab.Contains(point))
                    {
                        return view;
                    }
                }
            }
            return null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Layout is applied here, so a RecalcRequired call takes effect on the next paint.
            if (_recalcRequired)
                RecalcLayout();

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            if (_background == null)
            {
                // Equal colours get a solid brush; otherwise the gradient is sized to the current
                // client rectangle, which is why a resize must drop it.
                if (_gradientStart == _gradientEnd)
                {
                    _background = new SolidBrush(_gradientStart);
                }
                else
                {
                    _background = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, _gradientStart, _gradientEnd, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                }
            }

            e.Graphics.FillRectangle(_background, ClientRectangle);
            if (_views != null)
            {
                // After each check drawingSelected equals view.Visible, and a flip means the state
                // changed from the previous tab. As a result the separator is drawn only above a
                // hidden tab that follows another hidden tab: for hidden, visible, hidden, hidden,
                // only the fourth tab gets a line.
                bool drawingSelected = true;
                if (_boldFont == null)
                {
                    _boldFont = new Font(Font, FontStyle.Bold);
                }

                foreach (SingleQueryResultView view in _views)
                {
                    bool drawingMouseOver = (_viewMouseOver == view);

                    if (view.Visible != drawingSelected)
                    {
                        drawingSelected = !drawingSelected;
                    }
                    else
                    {
                        if (!drawingSelected)
                        {
                            // The line sits in the SEP_HEIGHT gap above the tab and stops
                            // TAB_OFFSET short of its right edge.
                            e.Graphics.DrawLine(Pens.LightGray, view.RectTab.Left, view.RectTab.Top - SEP_HEIGHT, view.RectTab.Right - TAB_OFFSET, view.RectTab.Top - SEP_HEIGHT);
                        }
                    }

                    // Actual Tab Drawing...
                    view.DrawTab(e.Graphics, drawingSelected ? _boldFont : Font, drawingMouseOver);

                    // The visible tab gets a gray outline with rounded corners. Diagonals join it
                    // to the panel's top-right and bottom-right corners, so the tab appears open
                    // to the right edge.
                    if (drawingSelected)
                    {
                        // Top Right
                        Rectangle rect = ClientRectangle;
                        // One 8x8 arc square is reused and moved to each corner in turn.
                        Rectangle arc = new Rectangle(rect.Right - 9, view.RectTab.Top - 8, 8, 8);
                        e.Graphics.DrawArc(Pens.Gray, arc, 360, 90);
                        e.Graphics.DrawLine(Pens.Gray, ClientRectangle.Right - 1, ClientRectangle.Top, view.RectTab.Right - 1, view.RectTab.Top - 4);
                        e.Graphics.DrawLine(Pens.Gray, view.RectTab.Right - 5, view.RectTab.Top, view.RectTab.X + 4, view.RectTab.Top);

                        // Top Left
                        arc.X = view.RectTab.Left;
                        arc.Y = view.RectTab.Top;
                        e.Graphics.DrawArc(Pens.Gray, arc, 180, 90);
                        e.Graphics.DrawLine(Pens.Gray, arc.X, view.RectTab.Top + 4, arc.X, view.RectTab.Bottom - 4);

                        // Bottom Left
                        arc.Y = view.RectTab.Bottom - arc.Height;
                        e.Graphics.DrawArc(Pens.Gray, arc, 90, 90);
                        e.Graphics.DrawLine(Pens.Gray, view.RectTab.Right - 5, view.RectTab.Bottom, view.RectTab.X + 4, view.RectTab.Bottom);

                        // Bottom Right
                        arc.X = view.RectTab.Right - 1 - arc.Width;
                        arc.Y = view.RectTab.Bottom;
                        e.Graphics.DrawArc(Pens.Gray, arc, 270, 90);
                        e.Graphics.DrawLine(Pens.Gray, view.RectTab.Right - 1, view.RectTab.Bottom + 4, ClientRectangle.Right - 1, ClientRectangle.Bottom);
                    }
                }

                // With an empty list, only the right border line is drawn.
                if (_views.Count == 0)
                {
                    e.Graphics.DrawLine(Pens.Gray, ClientRectangle.Right - 1, ClientRectangle.Top, ClientRectangle.Right - 1, ClientRectangle.Bottom );
                }
            }
        }

        /// <summary>
        /// Dropping the brush lets the next paint size the gradient to the new client area.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            ResetBackground();
            base.OnSizeChanged(e);
            RecalcRequired();
        }

        /// <summary>
        /// Lays out the tabs downward from (TAB_OFFSET, TAB_OFFSET) by passing one rectangle by ref
        /// to each view, and the final rect.Y is taken as the bottom of the stack.
        /// </summary>
        public void RecalcLayout()
        {
            _recalcRequired = false;
            if (_views == null)
            {
                scroll.Visible = false;
                return;
            }

            if (_views.Count <= 0)
            {
                scroll.Visible = false;
                return;
            }

            Rectangle rect = new Rectangle(
                TAB_OFFSET,
                TAB_OFFSET,
                Size.Width - TAB_OFFSET,
                TAB_HEIGHT);

            foreach (SingleQueryResultView view in _views)
            {
                view.Recalc(ref rect);
                rect.Y += SEP_HEIGHT;
            }

            if (rect.Y > ClientRectangle.Bottom)
            {
                // The overflow plus the scroll bar's height, since the docked bar covers the
                // bottom of the panel. Example: tabs ending at Y 400 in a 300-pixel client with a
                // 48-pixel bar give 148.
                _scrollNeeded = rect.Y - ClientRectangle.Bottom + scroll.Height;
            }
            else
            {
                _scrollNeeded = 0;
            }

            if (_scrollNeeded > 0)
            {
                scroll.Visible = true;
                // Clamp an offset left over from a longer list or a taller layout.
                if (_scrollOffset > _scrollNeeded)
                {
                    _scrollOffset = _scrollNeeded;
                }
                // The first pass placed the tabs unshifted; this pass lays them out again starting
                // offset pixels higher. With a zero offset the first pass is kept.
                if (_scrollOffset > 0)
                {
                    rect = new Rectangle(
                        TAB_OFFSET,
                        TAB_OFFSET - _scrollOffset,
                        Size.Width - TAB_OFFSET,
                        TAB_HEIGHT);
                    foreach (SingleQueryResultView view in _views)
                    {
                        view.Recalc(ref rect);
                        rect.Y += SEP_HEIGHT;
                    }
                }
                scroll.ScrollDownEnabled = (_scrollOffset < _scrollNeeded);
                scroll.ScrollUpEnabled = (_scrollOffset > 0);
            }
            else
            {
                // Reset so that a later overflow starts scrolled to the top.
                _scrollOffset = 0;
                scroll.Visible = false;
            }
        }

        internal void RecalcRequired()
        {
            _recalcRequired = true;
            Invalidate();
        }

        /// <summary>
        /// Empties the list in place rather than replacing it, so every holder of the same list
        /// reference sees it empty.
        /// </summary>
        internal void ClearResults()
        {
            _scrollOffset = 0;
            _scrollNeeded = 0;
            if (_views != null)
            {
                _views.Clear();
            }
            _viewMouseOver = null;
            _selectedView = null;
            RecalcRequired();
        }

        /// <summary>
        /// When nothing is selected, the list's first view, not necessarily the added one, becomes
        /// selected and visible. No relayout is requested here.
        /// </summary>
        internal void AddView(SingleQueryResultView view)
        {
            if (_views == null)
            {
                _views = new List<SingleQueryResultView>();
            }
            _views.Add(view);
            if (_selectedView == null)
            {
                _selectedView = _views[0];
                _selectedView.Visible = true;
            }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.scroll = new Console.Controls.Panels.ScrollControl();
            this.SuspendLayout();
            // 
            // scroll
            // 
            this.scroll.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(161)))), ((int)(((byte)(190)))), ((int)(((byte)(228)))));
            this.scroll.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.scroll.Location = new System.Drawing.Point(0, 52);
            this.scroll.Name = "scroll";
            this.scroll.ScrollDownEnabled = true;
            this.scroll.ScrollUpEnabled = true;
            this.scroll.Size = new System.Drawing.Size(200, 48);
            this.scroll.TabIndex = 0;
            this.scroll.Visible = false;
            this.scroll.ScrollUp += new Console.Controls.Panels.ScrollControl.ScrollUpEventHandler(this.scroll_ScrollUp);
            this.scroll.ScrollDown += new Console.Controls.Panels.ScrollControl.ScrollDownEventHandler(this.scroll_ScrollDown);
            // 
            // ResultNavigationPanel
            // 
            this.Controls.Add(this.scroll);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Scrolls by a fixed 50 pixels (one tab height plus one separator) and is clamped to
        /// _scrollNeeded; RecalcLayout then repositions the tabs.
        /// </summary>
        private void scroll_ScrollDown(object sender)
        {
            _scrollOffset += TAB_HEIGHT + SEP_HEIGHT;
            if (_scrollOffset > _scrollNeeded)
            {
                _scrollOffset = _scrollNeeded;
            }
            RecalcRequired();
        }

        /// <summary>
        /// Scrolls back by the same 50 pixels and is clamped at 0.
        /// </summary>
        private void scroll_ScrollUp(object sender)
        {
            _scrollOffset -= TAB_HEIGHT + SEP_HEIGHT;
            if (_scrollOffset < 0)
            {
                _scrollOffset = 0;
            }
            RecalcRequired();
        }
    }
}
