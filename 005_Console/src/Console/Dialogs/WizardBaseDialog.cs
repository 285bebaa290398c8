using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Console.Controls.Panels;
using Console.Controls.Wizard;

namespace Console.Dialogs
{
    /// <summary>
    /// Base of the console's wizards: the page tabs on the left (<see cref="wizardNavigation"/>),
    /// the pages themselves, docked to fill and shown one at a time, and the Back / Next / Finish
    /// / Cancel bar at the bottom (<see cref="pnlButtons"/>). A derived wizard adds its pages to
    /// both Controls and <see cref="Pages"/>, and answers the Wizard* events.
    /// </summary>
    public class WizardBaseDialog : BaseForm
    {
        public delegate void WizardPageEnteredEventHandler(object sender, WizardPage page);
        public delegate void WizardCancelEventHandler(object sender);
        public delegate void WizardFinishEventHandler(object sender);

        public event WizardPageEnteredEventHandler WizardPageEntered;
        public event WizardCancelEventHandler WizardCancel;
        public event WizardFinishEventHandler WizardFinish;

        protected DialogButtonPanel pnlButtons;
        protected WizardNavigation wizardNavigation;
        protected Button btnBack;
        protected Button btnNext;
        protected Button btnFinish;
        protected Button btnCancel;

        private readonly WizardPageCollection _pages;

        /// <summary>
        /// Index in Pages of the page shown; -1 while none is.
        /// </summary>
        private int _pageIndex = -1;

        public WizardBaseDialog()
        {
            _pages = new WizardPageCollection(this);
            InitializeComponent();
            wizardNavigation.Pages = _pages;
        }

        #region Properties

        public WizardPageCollection Pages
        {
            get { return _pages; }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
        }

        /// <summary>
        /// The page shown, or null.
        /// </summary>
        public WizardPage ActivePage
        {
            get { return (0 <= _pageIndex && _pageIndex < _pages.Count) ? _pages[_pageIndex] : null; }
        }

        #endregion

        #region Page activation and validation

        public void ActivatePage(WizardPage page)
        {
            ActivatePage(_pages.IndexOf(page), true);
        }

        /// <summary>
        /// Shows the page at index and hides every other page, raises WizardPageEntered and brings
        /// the buttons up to date; with setFocus the page's first control takes the focus.
        /// </summary>
        public void ActivatePage(int index, bool setFocus)
        {
            if (index < 0 || index >= _pages.Count)
                return;

            _pageIndex = index;
            WizardPage page = _pages[index];
            page.Visible = true;
            page.BringToFront();
            // Pages taken out of Pages stay in Controls, so every page control is checked.
            foreach (Control control in Controls)
            {
                if (control is WizardPage && control != page)
                    control.Visible = false;
            }

            if (WizardPageEntered != null)
                WizardPageEntered(this, page);

            if (setFocus)
                page.FocusFirstTabIndex();

            UpdateButtons();
            wizardNavigation.Invalidate();
        }

        /// <summary>
        /// Checks every page in order. With setFocus the first page that fails is shown, its
        /// handler puts the focus on the faulty control and its errors are listed to the user.
        /// </summary>
        public bool ValidatePages(bool setFocus)
        {
            foreach (WizardPage page in _pages)
            {
                List<string> errors = new List<string>();
                if (!page.IsValid(false, errors))
                {
                    if (setFocus)
                    {
                        ActivatePage(page);
                        page.IsValid(true, new List<string>());
                        ApplicationMessageBox.ShowError(this, "Please correct the following before continuing.", errors);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finish is enabled only while every page is valid.
        /// </summary>
        public void UpdateFinishedState()
        {
            btnFinish.Enabled = ValidatePages(false);
            UpdateAcceptButton();
        }

        /// <summary>
        /// Enter means Next, or Finish on the last page or when Next cannot be used.
        /// </summary>
        internal virtual void UpdateAcceptButton()
        {
            this.AcceptButton = (btnNext.Enabled && _pageIndex < _pages.Count - 1) ? btnNext : btnFinish;
        }

        private void UpdateButtons()
        {
            btnBack.Enabled = (_pageIndex > 0);
            btnNext.Enabled = (_pageIndex < _pages.Count - 1);
            UpdateFinishedState();
        }

        #endregion

        #region Page collection hooks

        internal void OnPageInserted(int index)
        {
            _pages[index].Visible = (index == _pageIndex);
            if (0 <= _pageIndex && index <= _pageIndex)
                _pageIndex++;
            wizardNavigation.RecalcRequired();
        }

        internal void OnPageRemoved(int index)
        {
            if (index < _pageIndex)
                _pageIndex--;
            else if (index == _pageIndex)
                _pageIndex = -1;
            wizardNavigation.RecalcRequired();
        }

        internal void OnPageTextChanged(WizardPage page)
        {
            wizardNavigation.RecalcRequired();
        }

        #endregion

        #region Event handlers

        private void btnBack_Click(object sender, EventArgs e)
        {
            ActivatePage(_pageIndex - 1, true);
        }

        /// <summary>
        /// The page shown must be valid before the next one is entered.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            WizardPage page = ActivePage;
            List<string> errors = new List<string>();
            if (page != null && !page.IsValid(true, errors))
            {
                ApplicationMessageBox.ShowError(this, "Please correct the following before continuing.", errors);
                return;
            }
            ActivatePage(_pageIndex + 1, true);
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            if (WizardFinish != null)
                WizardFinish(this);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (WizardCancel != null)
                WizardCancel(this);
        }

        /// <summary>
        /// A tab before the page shown is entered at once; a later one only once the page shown is
        /// valid.
        /// </summary>
        private void wizardNavigation_PageClicked(object sender, WizardPage page)
        {
            int index = _pages.IndexOf(page);
            if (index > _pageIndex && ActivePage != null && !ActivePage.IsValid(false, new List<string>()))
            {
                btnNext_Click(sender, EventArgs.Empty);
                return;
            }
            ActivatePage(index, true);
        }

        #endregion

        #region Designer

        private void InitializeComponent()
        {
            this.pnlButtons = new DialogButtonPanel();
            this.wizardNavigation = new WizardNavigation();
            this.btnBack = new Button();
            this.btnNext = new Button();
            this.btnFinish = new Button();
            this.btnCancel = new Button();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlButtons
            //
            this.pnlButtons.Controls.Add(this.btnBack);
            this.pnlButtons.Controls.Add(this.btnNext);
            this.pnlButtons.Controls.Add(this.btnFinish);
            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Dock = DockStyle.Bottom;
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new Size(600, 43);
            //
            // btnBack
            //
            this.btnBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnBack.Location = new Point(276, 10);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new Size(75, 23);
            this.btnBack.TabIndex = 0;
            this.btnBack.Text = "< &Back";
            this.btnBack.Click += new EventHandler(this.btnBack_Click);
            //
            // btnNext
            //
            this.btnNext.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnNext.Location = new Point(357, 10);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(75, 23);
            this.btnNext.TabIndex = 1;
            this.btnNext.Text = "&Next >";
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            //
            // btnFinish
            //
            this.btnFinish.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnFinish.Location = new Point(438, 10);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new Size(75, 23);
            this.btnFinish.TabIndex = 2;
            this.btnFinish.Text = "&Finish";
            this.btnFinish.Click += new EventHandler(this.btnFinish_Click);
            //
            // btnCancel
            //
            this.btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnCancel.Location = new Point(519, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            //
            // wizardNavigation
            //
            this.wizardNavigation.Dock = DockStyle.Left;
            this.wizardNavigation.GradientStart = Color.FromArgb(215, 230, 248);
            this.wizardNavigation.GradientEnd = Color.FromArgb(161, 190, 228);
            this.wizardNavigation.Name = "wizardNavigation";
            this.wizardNavigation.Padding = new Padding(0, 10, 0, 0);
            this.wizardNavigation.Size = new Size(135, 400);
            this.wizardNavigation.PageClicked += new WizardNavigation.PageClickEventHandler(this.wizardNavigation_PageClicked);
            //
            // WizardBaseDialog
            //
            this.Controls.Add(this.wizardNavigation);
            this.Controls.Add(this.pnlButtons);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
