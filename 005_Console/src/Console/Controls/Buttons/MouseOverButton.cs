/*
 * Draws a small image button that swaps among up to four images and paints a rounded gradient
 * highlight to match the mouse state. Mouse events on the control and on its embedded picture box
 * both feed the private State property. Its setter forces Disabled while the control is disabled
 * and pushes the matching image to the picture box, and each handler then invalidates so OnPaint
 * redraws the background for the new state. A mouse press, or PerformClick, raises ButtonClicked
 * at once rather than on release. InitializeComponent must run before State is first set, because
 * the image update uses the picture box it creates.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Console.Controls.Buttons
{
    [DefaultEvent("ButtonClicked")]
    [ToolboxItem(true)]
    public partial class MouseOverButton : UserControl, IButtonControl
    {
        // ---------------------------------------------------------------------------------
        #region Constants

        /// <summary>
        /// Defines the number of pixels used to pad the image rectangle. This prevents the used from clicking an
        /// outer edge but not registering a click.
        /// </summary>
        private static readonly int IMAGE_BUFFER = 2;

        #endregion
        // ---------------------------------------------------------------------------------
        #region Fields

        private MouseOverButtonState _state;

        /// <summary>
        /// Read only by OnPaint for the Normal and Disabled states; when false, those states paint
        /// no background at all.
        /// </summary>
        private bool showBorder;

        private DialogResult _dialogResult;

        /// <summary>
        /// Any of the four state images may be null; UpdateStateImage then falls back to
        /// _imageNormal, so only the normal image is needed for the button to show something.
        /// </summary>
        private Image _imageMouseClick;
        private Image _imageMouseOver;
        private Image _imageNormal;
        private Image _imageDisabled;

        #endregion

        /// <summary>
        /// Backing delegate for ButtonClicked. It stays null until a handler is added, which is why
        /// OnButtonClick checks it before invoking.
        /// </summary>
        ButtonClickedEventHandler buttonClicked;
        // ---------------------------------------------------------------------------------
        #region Events

        public event ButtonClickedEventHandler ButtonClicked
        {
            // Synchronized accessors lock on the instance, so concurrent add and remove calls
            // cannot lose a handler while the delegate is being combined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { buttonClicked += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { buttonClicked -= value; }
        }

        #endregion
        // ---------------------------------------------------------------------------------
        #region Public Interface

        /// <summary>
        /// Initializes a new instance of the <see cref="T:MouseOverButton"></see> class.
        /// </summary>
        public MouseOverButton()
        {
            // UserPaint and AllPaintingInWmPaint hand all background drawing to OnPaint, and
            // OptimizedDoubleBuffer stops the gradient from flickering on every state change.
            SetStyle
            (
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Must come before the State assignment below, because the State setter calls
            // UpdateStateImage, which dereferences featureImagePictureBox, and that field is only
            // created here.
            InitializeComponent();

            // A control created while disabled starts in Disabled, so the disabled image shows
            // from the start.
            State = Enabled ? MouseOverButtonState.Normal : MouseOverButtonState.Disabled;
        }
        #region IButtonControl Members

        /// <summary>
        /// Gets or sets the dialog result.
        /// </summary>
        /// <value>The dialog result.</value>
        public DialogResult DialogResult
        {
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
            }
        }

        /// <summary>
        /// Notifies the specified value.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void NotifyDefault(bool value) { }

        #endregion
        #region Control Members

        /// <summary>
        /// Raise a click event.
        /// </summary>
        public void PerformClick()
        {
            // Raises only ButtonClicked; it leaves State unchanged, does not repaint, and does not
            // raise the base Click event.
            OnButtonClick();
        }

        #endregion
        #endregion
        // ---------------------------------------------------------------------------------
        #region Private Properties
        private MouseOverButtonState State
        {
            get { return _state; }
            set
            {
                // For example, a MouseOver assignment while Enabled is false stores Disabled, so
                // hovering can never show the over image on a disabled button.
                _state = Enabled ? value : MouseOverButtonState.Disabled;
                UpdateStateImage();
            }
        }

        #endregion
        // ---------------------------------------------------------------------------------
        #region Public Properties

        [Category("Appearance")]
        public bool ShowBorder
        {
            get { return showBorder; }
            // The setter requests no repaint, so a new value shows at the next paint.
            set { showBorder = value; }
        }

        [Category("Appearance")]
        public Size ImageSize
        {
            get { return featureImagePictureBox.Size; }
            set
            {
                // The picture box is resized first so that ImageSizeChanged can read its new size
                // when it fits the control around it.
                featureImagePictureBox.Size = value;

                ImageSizeChanged();
            }
        }

        [Category("State Images")]
        public Image NormalImage
        {
            get { return _imageNormal; }
            set
            {
                _imageNormal = value;

                UpdateStateImage();
            }
        }

        [Category("State Images")]
        public Image DisabledImage
        {
            get { return _imageDisabled; }
            set
            {
                _imageDisabled = value;

                UpdateStateImage();
            }
        }

        [Category("State Images")]
        public Image MouseOverImage
        {
            get { return _imageMouseOver; }
            set
            {
                _imageMouseOver = value;

                UpdateStateImage();
            }
        }

        [Category("State Images")]
        public Image MouseClickImage
        {
            get { return _imageMouseClick; }
            set
            {
                _imageMouseClick = value;

                UpdateStateImage();
            }
        }
        #endregion
        // ---------------------------------------------------------------------------------
        #region Private Implementation

        private void UpdateStateImage()
        {
            // Normal, and any value not listed, falls to the default branch and uses the normal
            // image.
            switch (State)
            {
                case MouseOverButtonState.Disabled:
                    featureImagePictureBox.Image = _imageDisabled;
                    break;
                case MouseOverButtonState.MouseOver:
                    featureImagePictureBox.Image = _imageMouseOver;
                    break;
                case MouseOverButtonState.Clicked:
                    featureImagePictureBox.Image = _imageMouseClick;
                    break;
                default:
                    featureImagePictureBox.Image = _imageNormal;
                    break;
            }

            // Covers state images that were never assigned. For example, in the Clicked state with
            // no MouseClickImage, the picture box shows _imageNormal.
            if (featureImagePictureBox.Image == null)
            {
                featureImagePictureBox.Image = _imageNormal;
            }
        }

        private void ImageSizeChanged()
        {
            // Size is a struct, so this copy is edited and only assigned back at the end. That
            // gives at most one resize even when both dimensions change.
            Size windowSize = Size;

            bool updatePosted = false;

            // The control is kept IMAGE_BUFFER pixels larger than the image in each dimension. For
            // example, a 32x32 ImageSize makes the control 34x34.
            if (featureImagePictureBox.Size.Width + IMAGE_BUFFER != windowSize.Width)
            {
                windowSize.Width = featureImagePictureBox.Size.Width + IMAGE_BUFFER;

                updatePosted = true;
            }

            if (featureImagePictureBox.Size.Height + IMAGE_BUFFER != windowSize.Height)
            {
                windowSize.Height = featureImagePictureBox.Size.Height + IMAGE_BUFFER;

                updatePosted = true;
            }

            // Assigning Size only when a dimension differs avoids a needless layout pass when the
            // control already fits.
            if (updatePosted)
            {
                Size = windowSize;
            }
        }

        private void OnButtonClick()
        {
            // The event passes only the sender, with no mouse data, so handlers cannot tell a
            // mouse press from PerformClick.
            if (buttonClicked != null)
            {
                buttonClicked(this);
            }
        }

        #region Overrided Control Event Handlers

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.MouseEnter"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnMouseEnter(EventArgs e)
        {
            // Sets the hover state when the pointer enters the control's own surface outside the
            // picture box.
            State = MouseOverButtonState.MouseOver;

            Invalidate(false);

            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.MouseDown"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.MouseEventArgs"/> that contains the event data.</param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Shows the pressed look and raises ButtonClicked on the press itself, so one click
            // fires the event once, before MouseUp.
            State = MouseOverButtonState.Clicked;

            Invalidate(false);

            base.OnMouseDown(e);

            // Called after base.OnMouseDown, so ordinary MouseDown subscribers run before
            // ButtonClicked handlers.
            OnButtonClick();
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.MouseUp"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.MouseEventArgs"/> that contains the event data.</param>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Returns to Normal rather than MouseOver even if the pointer is still over the
            // control. The next mouse move restores the hover look.
            State = MouseOverButtonState.Normal;

            Invalidate(false);

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.MouseMove"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.MouseEventArgs"/> that contains the event data.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // MouseMove fires repeatedly, and this guard keeps the image swap and repaint to the
            // first move after a MouseUp or a re-entry.
            if (State != MouseOverButtonState.MouseOver)
            {
                State = MouseOverButtonState.MouseOver;

                Invalidate(false);
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Control.MouseLeave"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnMouseLeave(EventArgs e)
        {
            // The Enabled check in the State setter keeps a disabled control in Disabled here as
            // well.
            State = MouseOverButtonState.Normal;

            Invalidate(false);

            base.OnMouseLeave(e);
        }

        #endregion
        #region ChildControl Event Handlers

        /// <summary>
        /// The picture box covers most of the control, so mouse input over it reaches only the
        /// child. Moving from the control's edge onto the image raises the control's MouseLeave,
        /// which sets Normal, and then this handler, which sets MouseOver again. These child
        /// handlers do not call the base On methods, so the control's own MouseEnter, MouseDown and
        /// similar events are not raised for activity over the image.
        /// </summary>
        void ChildControl_MouseEnter(object sender, EventArgs e)
        {
            State = MouseOverButtonState.MouseOver;

            Invalidate(false);
        }

        void ChildControl_MouseDown(object sender, MouseEventArgs e)
        {
            // Mirrors OnMouseDown, so pressing on the image raises ButtonClicked just as pressing
            // on the border does.
            State = MouseOverButtonState.Clicked;

            Invalidate(false);

            OnButtonClick();
        }

        void ChildControl_MouseUp(object sender, MouseEventArgs e)
        {
            State = MouseOverButtonState.Normal;

            Invalidate(false);
        }

        void ChildControl_MouseLeave(object sender, EventArgs e)
        {
            State = MouseOverButtonState.Normal;

            Invalidate(false);
        }

        void ChildControl_MouseClick(object sender, MouseEventArgs e)
        {
            // Forwards the click so MouseClick subscribers on the control also see clicks on the
            // image. The coordinates in e are relative to the picture box, not to the control.
            OnMouseClick(e);
        }

        void ChildControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (State != MouseOverButtonState.MouseOver)
            {
                State = MouseOverButtonState.MouseOver;

                Invalidate(false);
            }
        }

        #endregion
        #region Paint Methods

        /// <summary>
        /// Paints the specified e.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Forms.PaintEventArgs"/> instance containing the event data.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Each state draws a full-surface background under the picture box, whose own
            // BackColor is transparent.
            switch (State)
            {
                case MouseOverButtonState.MouseOver:
                    DrawMouseOver(e.Graphics);
                    break;
                case MouseOverButtonState.Clicked:
                    DrawClicked(e.Graphics);
                    break;
                default:
                    // The default branch covers both Normal and Disabled, so with ShowBorder on, a
                    // disabled button gets the same faint border as a normal one.
                    if (showBorder)
                    {
                        DrawDefault(e.Graphics);
                    }
                    break;
            }
        }

        private void DrawMouseOver(Graphics graphics)
        {
            if (graphics != null)
            {
                using (var pen = new Pen(Color.FromArgb(156, 223, 255)))
                {
                    // Shrinking by one pixel on each side keeps the outline inside the client
                    // area. For example, a 28x28 control gives a 26x26 inner rectangle.
                    var inner = Rectangle.Inflate(ClientRectangle, -1, -1);

                    DrawRoundRectangle(graphics, pen, Color.FromArgb(247, 255, 255), Color.FromArgb(214, 243, 255), inner, 5);
                }
            }
        }

        private void DrawClicked(Graphics graphics)
        {
            if (graphics != null)
            {
                using (var pen = new Pen(Color.FromArgb(181, 231, 255)))
                {
                    var inner = Rectangle.Inflate(ClientRectangle, -1, -1);

                    DrawRoundRectangle(graphics, pen, Color.FromArgb(239, 247, 255), Color.FromArgb(198, 235, 255), inner, 5);
                }
            }
        }

        private void DrawDefault(Graphics graphics)
        {
            if (graphics != null)
            {
                // Alpha 128 makes the resting border and fill half transparent, so they are
                // fainter than the hover and pressed looks.
                using (var pen = new Pen(Color.FromArgb(128, 156, 223, 255)))
                {
                    var inner = Rectangle.Inflate(ClientRectangle, -1, -1);

                    DrawRoundRectangle(graphics, pen, Color.FromArgb(128, 247, 255, 255), Color.FromArgb(128, 214, 243, 255), inner, 5);
                }
            }
        }

        private void DrawRoundRectangle(Graphics graphics, Pen pen, Color fillColor1, Color fillColor2, RectangleF bounds, float radius)
        {
            if (graphics != null)
            {
                using (GraphicsPath roundRectPath = new GraphicsPath())
                {
                    // The path is built from a (0,0) origin using only the width and height of
                    // bounds; its X and Y are ignored. For example, with bounds of 26x26 and a
                    // radius of 5, each corner arc sits in a 10x10 square, such as the top-right
                    // one at (16,0).
                    roundRectPath.AddLine(radius, 0, bounds.Width - (radius * 2), 0);
                    roundRectPath.AddArc(bounds.Width - (radius * 2), 0, radius * 2, radius * 2, 270, 90);
                    roundRectPath.AddLine(bounds.Width, radius, bounds.Width, bounds.Height - (radius * 2));
                    roundRectPath.AddArc(bounds.Width - (radius * 2), bounds.Height - (radius * 2), radius * 2, radius * 2, 0, 90);
                    roundRectPath.AddLine(bounds.Width - (radius * 2), bounds.Height, radius, bounds.Height);
                    roundRectPath.AddArc(0, bounds.Height - (radius * 2), radius * 2, radius * 2, 90, 90);
                    roundRectPath.AddLine(0, bounds.Height - (radius * 2), 0, radius);
                    roundRectPath.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                    roundRectPath.CloseFigure();

                    // The gradient spans the whole client rectangle from top to bottom, not just
                    // bounds, so fillColor1 sits at the top edge and fillColor2 at the bottom.
                    using (LinearGradientBrush fillBrush = new LinearGradientBrush(ClientRectangle, fillColor1, fillColor2, LinearGradientMode.Vertical))
                    {
                        graphics.FillPath(fillBrush, roundRectPath);
                    }

                    // The outline is drawn after the fill so the pen stroke is not covered by the
                    // gradient.
                    graphics.DrawPath(pen, roundRectPath);
                }
            }
        }

        #endregion
        #region Control Event Handlers

        private void MouseOverButton_EnabledChanged(object sender, EventArgs e)
        {
            // Re-enabling returns to Normal rather than the earlier state, because a hover or
            // press from before the control was disabled is gone.
            State = Enabled ? MouseOverButtonState.Normal : MouseOverButtonState.Disabled;
        }

        #endregion
        #endregion
        // ---------------------------------------------------------------------------------
        #region Private Classes

        private enum MouseOverButtonState
        {
            /// <summary>
            /// Normal is the zero value, so _state is already Normal before the constructor assigns
            /// it.
            /// </summary>
            Normal,
            MouseOver,
            Clicked,
            Disabled
        }

        /// <summary>
        /// Carries only the sender.
        /// </summary>
        public delegate void ButtonClickedEventHandler(object sender);
        #endregion
    }
}
