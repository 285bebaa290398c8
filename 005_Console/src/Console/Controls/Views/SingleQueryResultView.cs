/*
 * Shows the outcome of one query target in a Results tab and a Messages tab, and also paints a tab
 * for itself on a Graphics supplied by the caller. BuildResults fills both tabs once the target is
 * complete or cancelled, and until then shows a status bar over each tab. Recalc must run before
 * DrawTab. It stores the tab and text rectangles, advances the caller's rectangle and drops the
 * cached path, so that DrawTab rebuilds the path for the new bounds. The gradient brushes, path
 * and string format are created lazily on first draw, and the brushes and path are released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Core.SQL.QueryHelpers;
using Console.Helpers.UI;
using System.Drawing.Drawing2D;
using System.Drawing;

namespace Console.Controls.Views
{
    public class SingleQueryResultView : UserControl
    {
        private QueryTarget _target;
        private static readonly Int32 TEXT_OFFSET = 8;
        /// <summary>
        /// Shared by every instance and filled by the first constructor to run, so all views reuse
        /// the same two icons.
        /// </summary>
        private static ImageList _images = null;
        private StringFormat _format = null;
        private Rectangle _rectTab;
        private Rectangle _rectText;
        private static SolidBrush _brushText = new SolidBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
        private static SolidBrush _brushTextGlow = new SolidBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
        private GraphicsPath _path = null;
        private LinearGradientBrush _brushActive = null;
        private LinearGradientBrush _brushMouseOver = null;
        /// <summary>
        /// Set once the tabs have been filled for the current _target. It is cleared whenever a
        /// different target object is passed, so a finished target is loaded into the grids only
        /// once.
        /// </summary>
        private Boolean _resultsBuilt = false;

        private System.ComponentModel.IContainer components = null;
        private TabControl tabView;
        private TabPage tabResults;
        private TabPage tabMessages;
        private Console.Controls.Panels.DataSetPanel dataSetResults;
        private RichTextBox textMessage;
        private StatusControl ctlStatusResults;
        private StatusControl ctlStatusMessage;

        #region Constructor
        public SingleQueryResultView()
        {
            this.InitializeComponent();

            if (_images == null)
            {
                _images = new ImageList();

                _images.ColorDepth = ColorDepth.Depth32Bit;
                _images.ImageSize = new Size(16, 16);
                _images.TransparentColor = Color.Transparent;

                _images.Images.Add("Results", Console.Properties.Resources._16_table_sql);
                _images.Images.Add("Messages", Console.Properties.Resources._16_messages);
            }

            this.tabView.ImageList = _images;
            this.tabResults.ImageKey = "Results";
            this.tabMessages.ImageKey = "Messages";
        }
        #endregion

        #region Public Methods

        #region BuildResults()
        public void BuildResults(QueryTarget target)
        {
            // Compared by reference. Passing the same object again after completion keeps the
            // built results, while a new object, even one with equal content, forces a rebuild.
            if (!Object.ReferenceEquals(_target, target))
                _resultsBuilt = false;

            _target = target;

            // A null target is stored, but the tabs and status bars stay as they were.
            if (target != null)
            {
                if (target.Complete || target.Cancelled)
                {
                    ctlStatusMessage.Visible = false;
                    ctlStatusResults.Visible = false;

                    if (_resultsBuilt)
                        return;

                    _resultsBuilt = true;

                    textMessage.Text = target.QueryMessages;

                    // When BuildDataGrids reports false, the Results tab is taken out. When it
                    // later reports true for another target, the tab is put back at index 0 so
                    // that it stays ahead of Messages.
                    if (!this.dataSetResults.BuildDataGrids(target))
                        this.tabView.TabPages.Remove(this.tabResults);
                    else if (!this.tabView.TabPages.Contains(this.tabResults))
                        this.tabView.TabPages.Insert(0, this.tabResults);
                }
                else
                {
                    // The query is still running, so the status bars are shown and brought to the
                    // front of their containers, above the grids and the message text.
                    ctlStatusMessage.Visible = true;
                    ctlStatusMessage.BringToFront();

                    ctlStatusResults.Visible = true;
                    ctlStatusResults.BringToFront();
                }
            }
        }
        #endregion

        #endregion

        #region Internal Properties

        #region RectTab
        internal Rectangle RectTab
        {
            get
            {
                return _rectTab;
            }
        }
        #endregion

        #endregion

        #region Internal Methods

        #region Recalc()
        internal void Recalc(ref Rectangle rect)
        {
            // Example: rect at (0, 0) sized 200 x 36 gives a tab with the same bounds and a text
            // area at (8, 0) sized 192 x 36, and leaves rect at (0, 36) for the next caller.
            _rectTab = new Rectangle(rect.Location, rect.Size);

            _rectText = new Rectangle(new Point(rect.Location.X + TEXT_OFFSET, rect.Location.Y),
                new Size(rect.Size.Width - TEXT_OFFSET, rect.Size.Height));

            rect.Offset(0, rect.Height);

            // The path depends on _rectTab, so it is disposed here and rebuilt on the next
            // DrawTab.
            if (_path != null)
            {
                _path.Dispose();
                _path = null;
            }
        }
        #endregion

        #region DrawTab()
        internal void DrawTab(Graphics graphics, Font font, Boolean mouseOver)
        {
            if (_path == null)
                _path = GraphicsHelper.RoundRect(_rectTab, 5);

            // A visible view gets the strong gradient. A hidden view is filled only while hovered;
            // otherwise only its text is drawn.
            if (this.Visible)
            {
                // Built once from the _rectTab current at that moment and kept afterwards.
                if (_brushActive == null)
                    _brushActive = new LinearGradientBrush(_rectTab, Color.FromArgb(0xFF, 0xFF, 0x93, 0x0F), Color.FromArgb(0xFF, 0xFF, 0xDD, 0xB8), LinearGradientMode.Vertical);

                graphics.FillPath(_brushActive, _path);
            }
            else if (mouseOver)
            {
                if (_brushMouseOver == null)
                    _brushMouseOver = new LinearGradientBrush(_rectTab, Color.FromArgb(0xFF, 0xFF, 0xFB, 0xE8), Color.FromArgb(0xFF, 0xFF, 0xE5, 0xC5), LinearGradientMode.Vertical);

                graphics.FillPath(_brushMouseOver, _path);
            }

            if (_format == null)
            {
                _format = new StringFormat();
                _format.Alignment = StringAlignment.Near;
                _format.LineAlignment = StringAlignment.Center;
                _format.Trimming = StringTrimming.EllipsisCharacter;
                _format.FormatFlags = StringFormatFlags.NoWrap;
            }

            // Draws the instance and the database on two lines, left aligned, vertically centred
            // and trimmed with an ellipsis. A disabled view uses gray text.
            if (_target != null)
                graphics.DrawString(_target.Instance + "\n" + _target.Database, font,
                    !this.Enabled ? Brushes.Gray : (!mouseOver ? _brushText : _brushTextGlow), _rectText, _format);
        }
        #endregion

        #endregion

        #region Protected Methods

        #region Dispose()
        /// <summary>
        /// Releases the designer container and the lazily created path and gradient brushes. The
        /// static brushes and the image list are shared by all instances and are left alone.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            if (disposing)
            {
                if (_path != null)
                {
                    _path.Dispose();
                    _path = null;
                }

                if (_brushActive != null)
                {
                    _brushActive.Dispose();
                    _brushActive = null;
                }

                if (_brushMouseOver != null)
                {
                    _brushMouseOver.Dispose();
                    _brushMouseOver = null;
                }
            }

            base.Dispose(disposing);
        }
        #endregion

        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Designer layout: each status bar is added to the same container as the grid or the
        /// message text and anchored across the top, so BuildResults can lay it over that content
        /// just by toggling its visibility.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabView = new TabControl();
            this.tabResults = new TabPage();
            this.dataSetResults = new Console.Controls.Panels.DataSetPanel();
            this.tabMessages = new TabPage();
            this.textMessage = new RichTextBox();
            this.ctlStatusResults = new StatusControl();
            this.ctlStatusMessage = new StatusControl();
            this.tabView.SuspendLayout();
            this.tabResults.SuspendLayout();
            this.dataSetResults.SuspendLayout();
            this.tabMessages.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabView
            // 
            this.tabView.Controls.Add(this.tabResults);
            this.tabView.Controls.Add(this.tabMessages);
            this.tabView.Dock = DockStyle.Fill;
            this.tabView.Location = new Point(0, 0);
            this.tabView.Name = "tabView";
            this.tabView.SelectedIndex = 0;
            this.tabView.Size = new Size(430, 247);
            this.tabView.TabIndex = 0;
            // 
            // tabResults
            // 
            this.tabResults.Controls.Add(this.dataSetResults);
            this.tabResults.Location = new Point(4, 22);
            this.tabResults.Name = "tabResults";
            this.tabResults.Padding = new Padding(3);
            this.tabResults.Size = new Size(422, 221);
            this.tabResults.TabIndex = 0;
            this.tabResults.Text = "Results";
            this.tabResults.UseVisualStyleBackColor = true;
            // 
            // dataSetResults
            // 
            this.dataSetResults.AutoScroll = true;
            this.dataSetResults.BackColor = Color.Transparent;
            this.dataSetResults.Controls.Add(this.ctlStatusResults);
            this.dataSetResults.Dock = DockStyle.Fill;
            this.dataSetResults.Location = new Point(3, 3);
            this.dataSetResults.Name = "dataSetResults";
            this.dataSetResults.Size = new Size(416, 215);
            this.dataSetResults.TabIndex = 0;
            // 
            // tabMessages
            // 
            this.tabMessages.Controls.Add(this.ctlStatusMessage);
            this.tabMessages.Controls.Add(this.textMessage);
            this.tabMessages.Location = new Point(4, 22);
            this.tabMessages.Name = "tabMessages";
            this.tabMessages.Padding = new Padding(3);
            this.tabMessages.Size = new Size(422, 221);
            this.tabMessages.TabIndex = 1;
            this.tabMessages.Text = "Messages";
            this.tabMessages.UseVisualStyleBackColor = true;
            // 
            // textMessage
            // 
            this.textMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textMessage.BackColor = Color.White;
            this.textMessage.BorderStyle = BorderStyle.None;
            this.textMessage.Font = new Font("Courier New", 8.25f);
            this.textMessage.Location = new Point(6, 6);
            this.textMessage.Name = "textMessage";
            this.textMessage.ReadOnly = true;
            this.textMessage.Size = new Size(410, 212);
            this.textMessage.TabIndex = 0;
            this.textMessage.Text = "";
            // 
            // ctlStatusResults
            // 
            this.ctlStatusResults.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.ctlStatusResults.BackColor = Color.Transparent;
            this.ctlStatusResults.Location = new Point(3, 3);
            this.ctlStatusResults.Name = "ctlStatusResults";
            this.ctlStatusResults.Size = new Size(410, 28);
            this.ctlStatusResults.StatusText = "Query Execution In Progress.  Please Wait...";
            this.ctlStatusResults.TabIndex = 0;
            // 
            // ctlStatusMessage
            // 
            this.ctlStatusMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.ctlStatusMessage.BackColor = Color.Transparent;
            this.ctlStatusMessage.Location = new Point(3, 6);
            this.ctlStatusMessage.Name = "ctlStatusMessage";
            this.ctlStatusMessage.Size = new Size(410, 28);
            this.ctlStatusMessage.StatusText = "Query Execution In Progress.  Please Wait...";
            this.ctlStatusMessage.TabIndex = 1;
            // 
            // SingleQueryResultView
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.tabView);
            this.Name = "SingleQueryResultView";
            this.Size = new Size(430, 247);
            this.tabView.ResumeLayout(false);
            this.tabResults.ResumeLayout(false);
            this.dataSetResults.ResumeLayout(false);
            this.tabMessages.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
