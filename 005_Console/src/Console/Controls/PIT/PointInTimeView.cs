/*
 * Lets the user pick a point in time for a virtual database and shows which backup file sets that
 * point uses. The point is chosen either as a date, from the hour strip or the monthly calendar,
 * or as an LSN typed into the toolbar box. SetVirtualDatabase builds one BackupTimeSpanCollection,
 * shares it with the hour strip and the calendar, and fills the file set list once. After that,
 * each date or LSN choice only changes which rows are checked, through SetCheckedItems. Text in
 * the box is parsed on Enter, on leaving the box, on Apply and in Validate. The combo box decides
 * how it is read: index 0 means date, any other index means LSN.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Console.Controls.Calendar;
using Console.Dialogs;

namespace Console.Controls.PIT
{
    public partial class PointInTimeView : UserControl
    {
        #region Control Data
        /// <summary>
        /// Null until SetVirtualDatabase runs. The start and end buttons, date parsing and the
        /// check handler read it without a null check, so SetVirtualDatabase must run before them.
        /// </summary>
        private BackupTimeSpanCollection _backupTimeSpanCollection;
        /// <summary>
        /// True while SetCheckedItems changes check marks. Setting Checked raises ItemCheck, so
        /// lvDataSets_ItemCheck uses this flag to ignore those changes rather than treat them as
        /// user clicks.
        /// </summary>
        private bool _buildingList;
        /// <summary>
        /// Kept in step with list focus by the Enter and Leave handlers. While the list has focus,
        /// SetCheckedItems leaves its scroll position alone.
        /// </summary>
        private bool _lvDataSetsFocus;
        private System.Windows.Forms.ToolStrip toolbar;
        private System.Windows.Forms.ToolStripButton tbCalendar;
        private System.Windows.Forms.ToolStripSeparator tbSep;
        private Console.Controls.Calendar.BackupCalendar backupCalendar;
        private System.Windows.Forms.SplitContainer hourDetailView;
        private PointInTimeSelection pitSelection;
        private System.Windows.Forms.ToolStripButton tbBack;
        private System.Windows.Forms.ToolStripButton tbForward;
        private Console.Controls.ListViews.SortListView lvDataSets;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colCreated;
        private System.Windows.Forms.ColumnHeader colFirstLSN;
        private System.Windows.Forms.ColumnHeader colLastLSN;
        private System.Windows.Forms.ColumnHeader colFilename;
        private System.Windows.Forms.ToolStripTextBox tooltxtDateLsn;
        private System.Windows.Forms.ToolStripButton tbStart;
        private System.Windows.Forms.ToolStripButton tbEnd;
        private System.Windows.Forms.ToolStripComboBox cbPitType;
        private System.Windows.Forms.ToolStripButton tsApply;
        /// <summary>
        /// Updated only by SetVirtualDatabase and the hour strip's PointInTimeSelected handler,
        /// never directly by a typed date.
        /// </summary>
        private DateTime _selectedPointInTimeDate = DateTime.MinValue;
        #endregion

        /// <summary>
        /// Selecting index 0 here raises SelectedIndexChanged, so ToggleDateLsn runs and fills the
        /// box from the hour strip's current selection. ShowSelectedView then lays out the hour
        /// view.
        /// </summary>
        public PointInTimeView()
        {
            InitializeComponent();
            tbCalendar.Checked = false;
            cbPitType.SelectedIndex = 0;
            ShowSelectedView();
        }

        #region Public Properties
        public DateTime SelectedPointInTimeDate
        {
            get { return _selectedPointInTimeDate; }
        }

        /// <summary>
        /// In date mode this returns Null. In LSN mode each read parses the box text again; after a
        /// match, ProcessEntryLSN has rewritten that text in SqlLSN's own string form.
        /// </summary>
        public Core.BackupInfo.SqlLSN SelectedPointInTimeLSN
        {
            get
            {
                if (cbPitType.SelectedIndex == 0)
                    return Core.BackupInfo.SqlLSN.Null;
                else
                    return new Core.BackupInfo.SqlLSN(tooltxtDateLsn.Text);
            }
        }

        /// <summary>
        /// Uses the same index rule as ProcessEntry and ToggleDateLsn: 0 gives StopAtDate and any
        /// other index gives StopAtMark.
        /// </summary>
        public Core.BackupInfo.PointInTimeType SelectedPointInTimeType
        {
            get
            {
                if (cbPitType.SelectedIndex == 0)
                    return Core.BackupInfo.PointInTimeType.StopAtDate;
                else
                    return Core.BackupInfo.PointInTimeType.StopAtMark;
            }
        }
        #endregion

        #region Control Logic

        /// <summary>
        /// Shows exactly one of the two views, stretched below the toolbar with a two-pixel gap at
        /// the bottom. For example, a 291-pixel-high control with a 25-pixel toolbar at 0 gives the
        /// view Top 25 and Height 291 - 25 - 2 = 264.
        /// </summary>
        private void ShowSelectedView()
        {
            if(tbCalendar.Checked)
            {
                backupCalendar.Top = toolbar.Top + toolbar.Height;
                backupCalendar.Left = 0;
                backupCalendar.Width = ClientRectangle.Width;
                backupCalendar.Height = ClientRectangle.Height - backupCalendar.Top - 2;
                backupCalendar.Visible = true;
                hourDetailView.Visible = false;
            }
            else
            {
                hourDetailView.Top = toolbar.Top + toolbar.Height;
                hourDetailView.Left = 0;
                hourDetailView.Width = ClientRectangle.Width;
                hourDetailView.Height = ClientRectangle.Height - hourDetailView.Top - 2;
                hourDetailView.Visible = true;
                backupCalendar.Visible = false;
            }
        }

        /// <summary>
        /// Both views get the same collection instance and are moved to its EndDate. A previous
        /// selection is kept only if IsSelectableTime still accepts it, and then both views scroll
        /// to it. When nothing was selected yet (MinValue), or the old time is not selectable, the
        /// selection becomes EndDate. The list is rebuilt last.
        /// </summary>
        public void SetVirtualDatabase(Core.BackupInfo.VirtualDatabase vdb)
        {
            _backupTimeSpanCollection = new BackupTimeSpanCollection(vdb);
            pitSelection.Data = _backupTimeSpanCollection;
            backupCalendar.Data = _backupTimeSpanCollection;
            pitSelection.VisibleDateTime = _backupTimeSpanCollection.EndDate;
            backupCalendar.CurrentDate = _backupTimeSpanCollection.EndDate;

            if (DateTime.MinValue == pitSelection.SelectedDateTime)
                pitSelection.SelectedDateTime = _backupTimeSpanCollection.EndDate;
            else if (_backupTimeSpanCollection.IsSelectableTime(pitSelection.SelectedDateTime))
            {
                pitSelection.VisibleDateTime = pitSelection.SelectedDateTime;
                backupCalendar.CurrentDate = pitSelection.SelectedDateTime;
            }
            else
                pitSelection.SelectedDateTime = _backupTimeSpanCollection.EndDate;

            _selectedPointInTimeDate = pitSelection.SelectedDateTime; 
            
            BuildDataSetList(vdb);
        }

        /// <summary>
        /// Adds one row per file set and sorts newest first by the Created column. A null database
        /// or a null file set list leaves the list empty.
        /// </summary>
        private void BuildDataSetList(Core.BackupInfo.VirtualDatabase vdb)
        {
            lvDataSets.Items.Clear();

            if (vdb != null && vdb.FileSets != null)
            {
                foreach (Core.BackupInfo.BackupFileSet set in vdb.FileSets)
                {
                    AddFileSetToList(set);
                }
            }
            lvDataSets.Sort(colCreated.Index,SortOrder.Descending);
        }

        private void tbCalendar_CheckedChanged(object sender, EventArgs e)
        {
            ShowSelectedView();
        }

        /// <summary>
        /// The back and forward buttons step by month in calendar view and by hour in hour view.
        /// </summary>
        private void tbBack_Click(object sender, EventArgs e)
        {
            if (tbCalendar.Checked)
                backupCalendar.PreviousMonth();
            else
                pitSelection.PreviousHour();
        }

        private void tbForward_Click(object sender, EventArgs e)
        {
            if (tbCalendar.Checked)
                backupCalendar.NextMonth();
            else
                pitSelection.NextHour();
        }

        /// <summary>
        /// Only moves the hour strip's visible window; the selected point in time stays as it was
        /// until the user picks on the strip.
        /// </summary>
        private void backupCalendar_HourSelected(object sender, DateTime selected)
        {
            tbCalendar.Checked = false;
            pitSelection.VisibleDateTime = selected;
            ShowSelectedView();
        }

        private void PointInTimeView_SizeChanged(object sender, EventArgs e)
        {
            ShowSelectedView();
        }

        /// <summary>
        /// Null file sets are skipped. Rows follow the designer's column order: type, created,
        /// first LSN, last LSN, file names. The row's Tag holds the file set itself, which
        /// SetCheckedItems and lvDataSets_ItemCheck cast back.
        /// </summary>
        private void AddFileSetToList(Core.BackupInfo.BackupFileSet info)
        {
            if (info != null)
            {
                ListViewItem item = lvDataSets.Items.Add(info.BackupType.ToString());
                item.SubItems.Add(info.StartDate.ToString()).Tag = info.StartDate;

                // A missing LSN still gets an empty subitem, so the later columns stay aligned.
                if (!Core.BackupInfo.SqlLSN.IsNullOrEmpty(info.FirstLSN))
                    item.SubItems.Add(info.FirstLSN.ToString()).Tag = info.FirstLSN;
                else
                    item.SubItems.Add("");

                if (!Core.BackupInfo.SqlLSN.IsNullOrEmpty(info.LastLSN))
                    item.SubItems.Add(info.LastLSN.ToString()).Tag = info.LastLSN;
                else
                    item.SubItems.Add("");

                item.SubItems.Add(GetAllFileNames(info));
                item.ToolTipText = GetFileNameToolTip(info);
                item.Tag = info;
            }
        }

        /// <summary>
        /// One file per line, with separators only between entries; a set with no data sets gives
        /// an empty string.
        /// </summary>
        private String GetFileNameToolTip(Core.BackupInfo.BackupFileSet set)
        {
            StringBuilder sb = new StringBuilder(1024);
            foreach (Core.BackupInfo.DataSetInfo data in set.DataSets)
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.Append(data.File);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the same files with "; " for the Filename column; for example, files a.bak and
        /// b.bak give "a.bak; b.bak".
        /// </summary>
        private String GetAllFileNames(Core.BackupInfo.BackupFileSet set)
        {
            StringBuilder sb = new StringBuilder(1024);
            foreach(Core.BackupInfo.DataSetInfo data in set.DataSets)
            {
                if (sb.Length > 0)
                    sb.Append("; ");
                sb.Append(data.File);
            }
            return sb.ToString();
        }

        /// <summary>
        /// With no span at that time, null is passed on, which unchecks every row.
        /// </summary>
        private void RefreshDataSetList(BackupTimeSpan span, DateTime dateTime)
        {
            Core.BackupInfo.BackupFileSetCollection list = null;
            if (null!=span)
                list = span.GetBackupSets(dateTime);
            SetCheckedItems(list);
        }

        /// <summary>
        /// Before SetVirtualDatabase the collection is null, so every row is unchecked.
        /// </summary>
        private void RefreshDataSetList(Core.BackupInfo.SqlLSN lsn)
        {
            Core.BackupInfo.BackupFileSetCollection list = null;
            if (null != _backupTimeSpanCollection)
                list = _backupTimeSpanCollection.GetBackupSets(lsn);
            SetCheckedItems(list);
        }

        /// <summary>
        /// Checks and shades gray each row whose file set is in fileSets, and unchecks the rest;
        /// null unchecks all. The first checked row in the current list order is scrolled to the
        /// top, unless the list has focus.
        /// </summary>
        private void SetCheckedItems(Core.BackupInfo.BackupFileSetCollection fileSets)
        {
            _buildingList = true;

            ListViewItem topItem = null;
            foreach (ListViewItem item in lvDataSets.Items)
            {
                item.Checked = fileSets != null ? fileSets.Contains((Core.BackupInfo.BackupFileSet)item.Tag) : false;
                item.BackColor = item.Checked ? Color.LightGray : SystemColors.Window;

                if (item.Checked && null == topItem)
                    topItem = item;
            }
            if (topItem!=null && !_lvDataSetsFocus)
            {
                lvDataSets.TopItem = topItem;
                lvDataSets.Refresh();
            }
            _buildingList = false;
        }

        /// <summary>
        /// A pick on the hour strip checks the rows for that moment, stores the date and echoes it
        /// in the box.
        /// </summary>
        private void pitSelection_PointInTimeSelected(object sender, BackupTimeSpan selected, DateTime selectedDateTime)
        {
            RefreshDataSetList(selected, selectedDateTime);
            _selectedPointInTimeDate = selectedDateTime;
            tooltxtDateLsn.Text = _selectedPointInTimeDate.ToString();
            // If LSN mode was active, this change raises SelectedIndexChanged, and ToggleDateLsn
            // re-parses the date just written.
            cbPitType.SelectedIndex = 0;
        }

        /// <summary>
        /// Spaces are stripped, then three forms are tried in order: decimal "#:#:#", hex 8:8:4, or
        /// a run of 16 to 25 digits. The patterns are not anchored, so only the matched part is
        /// used; the decimal one may not touch a hex digit, so a hex LSN is never cut to a decimal
        /// part. For example, "12 : 345 : 1" becomes "12:345:1". Empty text does nothing. Errors
        /// and focus happen only when an errors list is passed.
        /// </summary>
        private void ProcessEntryLSN(bool setfocus, List<string> errors)
        {
            string entry = tooltxtDateLsn.Text.Replace(" ",""); 
            
            if (!String.IsNullOrEmpty(entry))
            {
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(?<![a-fA-F0-9])\d+:\d+:\d+(?![a-fA-F0-9])");
                System.Text.RegularExpressions.Match lsn = regex.Match(entry);

                if (!lsn.Success)
                {
                    regex = new System.Text.RegularExpressions.Regex(@"[a-fA-F0-9]{8}:[a-fA-F0-9]{8}:[a-fA-F0-9]{4}");
                    lsn = regex.Match(entry);
                    if (!lsn.Success)
                    {
                        regex = new System.Text.RegularExpressions.Regex(@"\d{16,25}");
                        lsn = regex.Match(entry);
                    }

                }

                // On a match, the box is rewritten in SqlLSN's format and the rows are re-checked
                // against that LSN. If no row ends up checked, no backup file covers the LSN.
                if (lsn.Success && !String.IsNullOrEmpty(lsn.Value))
                {
                    Core.BackupInfo.SqlLSN selectedLsn = new Core.BackupInfo.SqlLSN(lsn.Value);
                    tooltxtDateLsn.Text = selectedLsn.ToString();
                    RefreshDataSetList(selectedLsn);

                    if (null == lvDataSets.CheckedItems ||
                        0 >= lvDataSets.CheckedItems.Count)
                    {
                        if (null != errors)
                        {
                            errors.Add("The entered LSN was not found within any of the available backup files.");
                            if (setfocus) tooltxtDateLsn.Focus();
                        }
                    }
                }
                else
                {
                    // With a null errors list, as on Enter or on leaving the box, nothing is
                    // reported and the unmatched text stays in the box.
                    if (null != errors)
                    {
                        errors.Add("The LSN entry is not valid.  This entry must be in the format '#:#:#'.");
                        if (setfocus) tooltxtDateLsn.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Leaving the box parses silently; errors are shown only on Apply or collected in
        /// Validate.
        /// </summary>
        private void tooltxtDateLsn_Leave(object sender, EventArgs e)
        {
            ProcessEntry(false, null);
        }

        /// <summary>
        /// Every parse goes through here: index 0 of the combo box means date, anything else means
        /// LSN.
        /// </summary>
        private void ProcessEntry(bool setfocus, List<string> errors)
        {
            if (0 == cbPitType.SelectedIndex)
                ProcessEntryDate(setfocus, errors);
            else
                ProcessEntryLSN(setfocus, errors);
        }

        private void tooltxtDateLsn_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keys.Return == e.KeyCode)
            {
                ProcessEntry(false, null);
            }
        }

        /// <summary>
        /// Empty text is refilled from the hour strip's selection instead of being reported. A date
        /// that IsSelectableTime accepts moves the strip, the calendar and the selection to it.
        /// When errors is given, a date it rejects is reported and its text is rewritten in
        /// DateTime's standard form. Parse failures and any other exception are added to errors as
        /// their message.
        /// </summary>
        private void ProcessEntryDate(bool setfocus, List<string> errors)
        {
            if (String.IsNullOrEmpty(tooltxtDateLsn.Text))
            {
                tooltxtDateLsn.Text = pitSelection.SelectedDateTime.ToString();
                return;
            }

            DateTime entryTime;
            try
            {
                entryTime = DateTime.Parse(tooltxtDateLsn.Text);

                if (_backupTimeSpanCollection.IsSelectableTime(entryTime))
                {
                    pitSelection.VisibleDateTime = entryTime;
                    backupCalendar.CurrentDate = entryTime;
                    pitSelection.SelectedDateTime = entryTime;
                }
                else if (null != errors)
                {
                    tooltxtDateLsn.Text = entryTime.ToString();
                    errors.Add("The entered date and time cannot be selected.");
                    if(setfocus) tooltxtDateLsn.Focus();
                }

            }
            catch (Exception ex)
            {
                if (null != errors)
                    errors.Add(ex.Message);
                if (setfocus) tooltxtDateLsn.Focus();
            }
        }

        /// <summary>
        /// Errors are collected only while the control is visible. errors must not be null, because
        /// its Count decides the result; entries already in the list also make this return false.
        /// </summary>
        internal bool Validate(bool setFocus, List<string> errors)
        {
            if (Visible)
            {
                ProcessEntry(setFocus, errors);
            }
            return (0 == errors.Count);
        }

        #region Go To Date
        /// <summary>
        /// Only scrolls the calendar and the hour strip; the selection does not change.
        /// </summary>
        private void GoToDate(DateTime time)
        {
            backupCalendar.CurrentDate = time;
            pitSelection.VisibleDateTime = time;
        }

        private void tbStart_Click(object sender, EventArgs e)
        {
            GoToDate(_backupTimeSpanCollection.BeginDate);
        }

        private void tbEnd_Click(object sender, EventArgs e)
        {
            GoToDate(_backupTimeSpanCollection.EndDate);
        }
        #endregion

        private void cbPitType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ToggleDateLsn();
        }

        /// <summary>
        /// Date mode re-enables the hour strip and re-applies its selection through the box. LSN
        /// mode clears the box, unchecks every row and collapses the strip, so rows are checked
        /// again only once an LSN is entered.
        /// </summary>
        private void ToggleDateLsn()
        {
            if (0 == cbPitType.SelectedIndex)
            {
                pitSelection.Enabled = true;
                hourDetailView.Panel1Collapsed = false;

                tooltxtDateLsn.Text = pitSelection.SelectedDateTime.ToString();
                ProcessEntryDate(false, null);
            }
            else
            {
                tooltxtDateLsn.Text = String.Empty;
                pitSelection.Enabled = false;
                SetCheckedItems(null);
                hourDetailView.Panel1Collapsed = true;
            }
        }

        /// <summary>
        /// Handles only user clicks. The clicked row is selected and focused. Checking a row
        /// selects its set's FinishDate. Unchecking a Full backup is refused with a message.
        /// Unchecking any other set instead steps back to the set before it: all sets up to its
        /// FinishDate are taken, those at that date are removed, and GetLastBackup picks one. If
        /// none is left, the mark stays.
        /// </summary>
        private void lvDataSets_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (!_buildingList)
            {
                ListViewItem item = lvDataSets.Items[e.Index];
                Core.BackupInfo.BackupFileSet set = (Core.BackupInfo.BackupFileSet)item.Tag;
                if (!item.Selected)
                    item.Selected = true;

                if (!item.Focused)
                    item.Focused = true;
                
                if(item.Checked && e.NewValue != CheckState.Checked)
                {
                    if(Core.BackupInfo.BackupType.Full == set.BackupType)
                    {
                        ApplicationMessageBox.ShowError(this, "A backup must be selected for a virtual database to be created.\n\nIf this Full backup should not be used, please select the desired Full backup to use for creating the virtual database.");
                        e.NewValue = e.CurrentValue;
                        return;
                    }
                    else
                    {
                        Core.BackupInfo.BackupFileSetCollection backupsTillNow = _backupTimeSpanCollection.GetBackupSets(set.FinishDate);
                        backupsTillNow.Remove(set.FinishDate);
                        set = backupsTillNow.GetLastBackup();
                        if(null==set)
                        {
                            e.NewValue = e.CurrentValue;
                            return;
                        }
                    }
                }

                // A time outside the selectable range is reported only for a set that is not a
                // Full backup; a Full set out of range is skipped without a message.
                if (_backupTimeSpanCollection.IsSelectableTime(set.FinishDate))
                {
                    pitSelection.VisibleDateTime = set.FinishDate;
                    pitSelection.SelectedDateTime = set.FinishDate;
                    cbPitType.SelectedIndex = 0;         
                }
                else if (Core.BackupInfo.BackupType.Full != set.BackupType)
                {
                    ApplicationMessageBox.ShowError(this, "The Full backup associated with the selected backup was not found.  Please select another backup or use the 'Backup Files' tab to add the Full backup file.");
                }

                // The click itself never changes the mark; any visible change has to come from a
                // later SetCheckedItems call.
                e.NewValue = item.Checked ? CheckState.Checked : CheckState.Unchecked;
                
            }

        }

        /// <summary>
        /// Loads the database first, then forces its stored date as the selection, even if
        /// SetVirtualDatabase chose another. ToggleDateLsn is also called directly because
        /// SelectedIndexChanged fires only when the index really changes. ToggleDateLsn clears the
        /// box, so the stored LSN is written after it.
        /// </summary>
        internal void InitVirtualDatabase(Core.BackupInfo.VirtualDatabase _virtualDatabase)
        {
            SetVirtualDatabase(_virtualDatabase);
            pitSelection.SelectedDateTime = _virtualDatabase.PointInTimeDate;
            if(Core.BackupInfo.PointInTimeType.StopAtMark == _virtualDatabase.PointInTimeType)
            {
                cbPitType.SelectedIndex = 1;
                ToggleDateLsn();
                if(!Core.BackupInfo.SqlLSN.IsNullOrEmpty(_virtualDatabase.PointInTimeLSN))
                    tooltxtDateLsn.Text = _virtualDatabase.PointInTimeLSN.ToString();
            }
        }

        /// <summary>
        /// Apply is the only caller here that moves focus to the box on failure and shows the
        /// collected errors; the dialog title follows the current mode.
        /// </summary>
        private void tsApply_Click(object sender, EventArgs e)
        {
            List<string> errors = new List<string>();
            ProcessEntry(true, errors);
            if(errors.Count > 0)
            {
                ApplicationMessageBox.ShowError(this, (0 == cbPitType.SelectedIndex ? "Invalid date entry!" : "Invalid LSN entry!"), errors);
            }
        }
        #endregion

        private void lvDataSets_Enter(object sender, EventArgs e)
        {
            _lvDataSetsFocus = true;
        }

        private void lvDataSets_Leave(object sender, EventArgs e)
        {
            _lvDataSetsFocus = false;
        }
    }
}
