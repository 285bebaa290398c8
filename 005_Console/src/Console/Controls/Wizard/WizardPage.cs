/*
 * A panel that serves as one page of a wizard and also draws its own caption in the owner's list
 * of page tabs. The owner calls Recalc to give each page a stacked header rectangle, then DrawTab
 * to paint the caption there with a brush chosen by enabled and hover state. When the page text
 * changes, a WizardBaseDialog parent is told through OnPageTextChanged. Validation is left to
 * ValidatePage subscribers, and IsValid reports whatever they return.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Permissions;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace Console.Controls.Wizard
{
    [
        ToolboxItem(false),
        Designer(typeof(WizardPageDesigner))
    ]
    public class WizardPage : Panel
    {
        //*************************************************************************
        private string _subtitleText = string.Empty;
        /// <summary>
        /// Title and subtitle text are only stored here; nothing in this class draws them.
        /// </summary>
        private string _titleText = string.Empty;
        /// <summary>
        /// Header area set by Recalc and exposed through RectTab; it is empty until Recalc has run.
        /// </summary>
        private Rectangle _rectTab;
        /// <summary>
        /// Area the caption is drawn in: the header rectangle moved right by TEXT_OFFSET and
        /// narrowed by the same amount.
        /// </summary>
        private Rectangle _rectText;
        private StringFormat _format = null;

        /// <summary>
        /// At zero, the caption rectangle is identical to the header rectangle.
        /// </summary>
        private static readonly int TEXT_OFFSET = 0;

        // for the tab header label
        private static SolidBrush _brushText =
            new SolidBrush(Color.FromArgb(unchecked((int)0xFF000000 | 0x0000008B)));
        /// <summary>
        /// Static brush shared by every page, used by DrawTab while the mouse is over an enabled
        /// page's header.
        /// </summary>
        private static SolidBrush _brushTextGlow =
            new SolidBrush(Color.FromArgb(unchecked((int)0xFF000000 | 0x00E68B2C)));

        /// <summary>
        /// Handlers get the focus flag and the error list passed to IsValid, and return true when
        /// the page passes.
        /// </summary>
        public delegate bool ValidatePageEventHandler(bool setFocus, List<string> errors);

        public event ValidatePageEventHandler ValidatePage;

        [
            Bindable(true),
            Browsable(true),
            EditorBrowsable(EditorBrowsableState.Always)
        ]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        [Browsable(true)]
        public string TitleText
        {
            get { return _titleText; }
            set { _titleText = value; }
        }


        [Browsable(true)]
        public string SubtitleText
        {
            get { return _subtitleText; }
            set { _subtitleText = value; }
        }

        internal Rectangle RectTab
        {
            get { return _rectTab; }
        }

        protected override void Dispose(bool disposing) { base.Dispose(disposing); }

        /// <summary>
        /// Scans only the direct child controls and keeps the focusable one with the lowest
        /// TabIndex. The strict less-than means that on a tie the child that comes first in
        /// Controls wins.
        /// </summary>
        public void FocusFirstTabIndex()
        {
            Control ctrl = null;
            foreach (Control c in Controls)
            {
                if (c.CanFocus)
                {
                    if (ctrl == null || c.TabIndex < ctrl.TabIndex)
                    {
                        ctrl = c;
                    }
                }
            }
            // With no focusable child, focus goes to the page itself.
            if (ctrl != null)
                ctrl.Focus();
            else
                Focus();
        }

        /// <summary>
        /// rect is passed by ref so pages can be laid out one after another. Each call stores the
        /// current slot and then moves rect down by its own height for the next page. Example:
        /// (0,0,120,24) is stored, and rect becomes (0,24,120,24).
        /// </summary>
        internal void Recalc(ref Rectangle rect)
        {
            _rectTab = new Rectangle(rect.Location, rect.Size);
            _rectText = new Rectangle(rect.Location.X + TEXT_OFFSET, rect.Location.Y, rect.Size.Width - TEXT_OFFSET, rect.Size.Height);

            rect.Offset(0, rect.Height);
        }

        internal void DrawTab(Graphics graphics, Font font, bool mouseOver)
        {
            // The StringFormat is built on the first draw and reused after that; it left-aligns
            // and vertically centres the caption.
            if (_format == null)
            {
                _format = new StringFormat();
                _format.Alignment = StringAlignment.Near;
                _format.LineAlignment = StringAlignment.Center;
            }

            // A disabled page is always drawn in gray, whatever the hover state; otherwise the
            // hover flag picks the glow brush or the normal brush.
            graphics.DrawString(Text, font, (Enabled ? (mouseOver ? _brushTextGlow : _brushText) : Brushes.Gray), _rectText, _format);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);

            // The parent dialog is notified only when it is a WizardBaseDialog, so its tab
            // captions can follow the new text.
            if (this.Parent is Dialogs.WizardBaseDialog)
                ((Dialogs.WizardBaseDialog)this.Parent).OnPageTextChanged(this);
        }

        internal virtual bool IsValid(bool setFocus, List<string> errors)
        {
            // With no subscribers the page counts as valid. With several subscribers, the
            // multicast call returns only the last handler's result.
            return ((ValidatePage == null) || ValidatePage(setFocus, errors));
        }
    }
}
