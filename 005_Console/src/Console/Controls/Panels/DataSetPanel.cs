/*
 * Shows the results of a query target as a vertical stack: an error view for the target's own
 * error, then for each batch an error view and one read-only grid per result table. BuildDataGrids
 * first removes the previous grids and error views, then places each new control below the last
 * with a two-pixel gap. When the only output is a single table with no errors, that grid fills the
 * panel and scrolling is turned off.
 */
using System;
using System.Drawing;
using System.Data;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;

using Category=System.ComponentModel.CategoryAttribute;
using Description=System.ComponentModel.DescriptionAttribute;
using ToolboxBitmap=System.Drawing.ToolboxBitmapAttribute;

using Melretro.SQLsafe.Shared;
using Core.SQL.QueryHelpers;

using Console.Controls.Views;

namespace Console.Controls.Panels
{
public class DataSetPanel : Panel
{
	private System.ComponentModel.IContainer components=null;

	public DataSetPanel()
	{
		InitializeComponent();

		AutoScroll=true;
	}

    private void DataSetPanel_VisibleChanged(object sender, EventArgs e)
    {
    }


	internal void ClearDataGrids()
	{
		if (0<this.Controls.Count) {
			// Matching children are collected first and removed afterwards, so the Controls
			// collection is not changed while it is being enumerated; other child controls are
			// left in place.
			List<Control> tmp=new List<Control>(this.Controls.Count);
			foreach(Control ctrl in this.Controls) {
				if (ctrl is DataGridView || ctrl is ResultExceptionView)
					tmp.Add(ctrl);
			}
			foreach(Control ctrl in tmp) {
				this.Controls.Remove(ctrl);
				if (!ctrl.IsDisposed)
					ctrl.Dispose();
			}
		}
	}

	internal bool BuildDataGrids(QueryTarget target)
	{
		const int	PAD=2;
		const int	MAX_ROWS=10;

		int	viewCount=0;
		int	nextTop=0;
		int	visibleRows;

		ResultExceptionView	exceptionView=null;

		this.ClearDataGrids();

		// Earlier views are cleared even when target is null, leaving the panel empty.
		if (null==target)
			return(false);

		if (null!=target.Error) {
			viewCount++;
			exceptionView=new ResultExceptionView();
			exceptionView.Error=target.Error;
			exceptionView.Location=new Point(0, nextTop);
			exceptionView.Name="view"+viewCount.ToString();
			exceptionView.Size=new Size(this.ClientRectangle.Width, exceptionView.Size.Height);
			exceptionView.Anchor=((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			exceptionView.TabIndex=viewCount;

			this.Controls.Add(exceptionView);
			nextTop=exceptionView.Location.Y+exceptionView.Size.Height+PAD;
		}

		// With no batches, the result depends only on whether the target error view was added.
		if (null==target.QueryBatches)
			return(0<viewCount);

		DataGridView	view;

		// If we only have one result to display then we want to fill the window
		// so that the user doesn't have a bunch of white space.  This flag lets
		// the loop below know this.
		bool fillFlag=false;
		// Fill applies only to one batch holding exactly one table with no target error; a batch
		// error found in the loop clears the flag again.
		if ( 1 == target.QueryBatches.Count
		     && null != target.QueryBatches[0].ResultSet
		     && 1 == target.QueryBatches[0].ResultSet.Tables.Count
		     && null == target.Error ) {
			fillFlag=true;
		}

		this.SuspendLayout();

		foreach (QueryBatch queryBatch in target.QueryBatches) {
			if (null==queryBatch.ResultSet && null==queryBatch.Error)
				continue;
			if (null!=queryBatch.Error) {
				viewCount++;
				exceptionView=new ResultExceptionView();
				exceptionView.Error=queryBatch.Error;
				exceptionView.Location=new Point(0, nextTop);
				exceptionView.Name="view"+viewCount.ToString();
				exceptionView.Size=new Size(this.ClientRectangle.Width, exceptionView.Size.Height);
				exceptionView.Anchor=((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
				exceptionView.TabIndex=viewCount;

				this.Controls.Add(exceptionView);
				nextTop=exceptionView.Location.Y+exceptionView.Size.Height+PAD;
				fillFlag=false;
			}

			if (null==queryBatch.ResultSet)
				continue;

			foreach(DataTable table in queryBatch.ResultSet.Tables) {
				viewCount++;

				view=new DataGridView();
				((System.ComponentModel.ISupportInitialize)(view)).BeginInit();
				view.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
				view.Location=new Point(0, nextTop);
				view.Name="view"+viewCount.ToString();

				// Height is sized for the row count clamped to 2..10 plus one spare row, each
				// counted as one header height: 0 or 1 rows gives 3, 25 rows gives 11.
				visibleRows=table.Rows.Count;
				if (visibleRows <= 1) {
					visibleRows=2;
				}
				else if (visibleRows > MAX_ROWS)
					visibleRows=MAX_ROWS;
				visibleRows++; // Add an extra line so half row doesn't show

				view.Size=new Size(this.ClientRectangle.Width, visibleRows*view.ColumnHeadersHeight);
				view.Anchor=((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
				if (fillFlag && viewCount == 1 ) {
					view.Dock = DockStyle.Fill;
				}

				view.DataError+=new DataGridViewDataErrorEventHandler(this.view_DataError);
				view.RowPostPaint+=new DataGridViewRowPostPaintEventHandler(view_RowPostPaint);
				view.TabIndex=viewCount;

				this.BuildGridView(view, table);

				view.AllowUserToAddRows=false;
				view.AllowUserToDeleteRows=false;
				view.BackgroundColor=SystemColors.Window;
				view.ReadOnly=true;

				this.Controls.Add(view);

				((System.ComponentModel.ISupportInitialize)(view)).EndInit();

				nextTop=view.Location.Y+view.Size.Height+PAD;
			}
		}

		if (fillFlag) {
		   this.AutoScroll = false;
		}
		else {
		   this.AutoScroll = true;
		}

		this.ResumeLayout();

		return(0<viewCount);
	}

	private void view_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
	{
		DataGridView	dgv=(DataGridView)sender;

		// Draws the 1-based row number in the row header, so row index 0 shows "1"; the header is
		// widened to the text width plus 20 pixels when narrower, and the text starts 15 pixels
		// in, centered vertically.
		string	rowIndex=(e.RowIndex+1).ToString();
		SizeF	size=e.Graphics.MeasureString(rowIndex, this.Font);

		// Determine right width if grid still not built
		if (dgv.RowHeadersWidth < (int)(size.Width + 20))
			dgv.RowHeadersWidth = (int)(size.Width + 20);

		Brush	b=SystemBrushes.ControlText;
		e.Graphics.DrawString(rowIndex, this.Font, b, e.RowBounds.Location.X + 15, e.RowBounds.Location.Y + ((e.RowBounds.Height - size.Height) / 2));
	}

	private void BuildGridView(DataGridView view, DataTable table)
	{
		try
		{
			object	data;

			// Add columns
			foreach(DataColumn column in table.Columns) {
				DataGridViewTextBoxColumn textColumn=new DataGridViewTextBoxColumn();
				// Column name, header text and data property all use the table column name, and
				// cells are later addressed by that name.
				textColumn.DataPropertyName=textColumn.HeaderText=textColumn.Name=column.ColumnName;
				view.Columns.Add(textColumn);
			}

			if (0 >= table.Rows.Count)
				return;

			// Build Rows
			view.Rows.Add(table.Rows.Count);

			int	viewRow=0;

			foreach(DataRow row in table.Rows) {
				DataGridViewRow	viewRow1=view.Rows[viewRow];
				viewRow++;

				foreach(DataColumn column in table.Columns) {
					try
					{
						data=row[column];

						// DBNull is shown as the text NULL, byte arrays as 0x plus uppercase hex
						// without separators (bytes 0x0A, 0xFF give "0x0AFF"), and anything else
						// through ToString.
						if (data is System.DBNull)
						{
							viewRow1.Cells[column.ColumnName].Value="NULL";
						}
						else if (data is byte[])
						{
							viewRow1.Cells[column.ColumnName].Value="0x" + BitConverter.ToString((byte[])data).Replace("-", "");
						}
						else
						{
							viewRow1.Cells[column.ColumnName].Value=data.ToString();
						}
					}
					catch (Exception ex)
					{
						// A failure on one cell puts the exception message in that cell and
						// carries on with the rest.
						viewRow1.Cells[column.ColumnName].Value=ex.Message;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// An error outside the cell loop is only logged, and the grid keeps whatever columns
			// and rows were built so far.
			Logger.Debug("BuildGridView Exception: ", ex);
		}
	}

	/// <summary>
	/// Attaching any DataError handler stops the grid from showing its default error dialog, so
	/// data errors are silently ignored.
	/// </summary>
	private void view_DataError(object sender, DataGridViewDataErrorEventArgs e)
	{
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) {
			if (null!=components)
				components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.SuspendLayout();
		//
		// DataSetPanel
		//
		this.BackColor=System.Drawing.Color.White;
		this.Size=new System.Drawing.Size(238, 101);
		this.VisibleChanged += new System.EventHandler(this.DataSetPanel_VisibleChanged);

		this.ResumeLayout(false);

	}
	#endregion
}
}
