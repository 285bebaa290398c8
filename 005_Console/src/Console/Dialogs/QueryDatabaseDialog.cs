/*
 * Runs a SQL script against one or more online virtual databases and shows the results per target.
 * The constructor fills the target combo box. ExecuteQuery splits the editor text into batches and
 * passes a target collection to RunQuery, which starts workerQuery. Its DoWork queues the targets
 * and starts several threads that drain the shared queue through ProcessQueuedItem; each finished
 * target is sent to the UI thread by QueryComplete. Cancelling sets _cancelPending, which the
 * threads poll, and calls Cancel on the commands still listed in _listActiveQueries.
 */
namespace Console.Dialogs
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlClient;
	using System.Drawing;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using Console.Controls.ToolstripItems;
	using Console.Controls.Views;
	using Core.BackupInfo;
	using Core.SQL;
	using Core.SQL.QueryHelpers;
	using Console.Helpers;
	using Console.Properties;
	using Core;

	public partial class QueryDatabaseDialog : BaseForm
	{
	    private VirtualDatabaseCollection _vdbs;
		/// <summary>
		/// Targets waiting to run, shared by every query thread; read and written only under
		/// _lockQueue.
		/// </summary>
		private readonly Queue<QueryTarget> _queryQueue = new Queue<QueryTarget>();
		private readonly object _lockQueue = new object();
		/// <summary>
		/// Adapters whose Fill is in progress, so the cancel worker can cancel their commands;
		/// guarded by _lockActiveQueries.
		/// </summary>
		private List<SqlDataAdapter> _listActiveQueries = new List<SqlDataAdapter>();
		private readonly object _lockActiveQueries = new object();
		/// <summary>
		/// Set when a run starts; timerRunning_Tick subtracts it from the current time to show the
		/// elapsed duration.
		/// </summary>
		private DateTime _startedTime = DateTime.MinValue;
		private List<Thread> _threads;
		/// <summary>
		/// Read by the query threads without a lock; once true, they stop taking new targets and
		/// stop between batches.
		/// </summary>
		private bool _cancelPending = false;

		private QueryDatabaseDialog()
		{
		}

	    /// <summary>
	    /// Keeps only online databases in both collections, fills the combo box and picks the
	    /// initial selection: the single selected database, or the first listed one when nothing
	    /// was passed, or a composite entry when several were passed.
	    /// </summary>
	    public QueryDatabaseDialog(VirtualDatabaseCollection vdbs, VirtualDatabaseCollection vdbsSelected)
		{
            VirtualDatabase selected = null;
	        _vdbs = vdbs;

            // remove any dbs that are not available from the list
	        if (_vdbs != null)
	        {
	            _vdbs.RemoveAll(vdb => vdb.Status != Melretro.SQLsafe.Shared.Service.Filter.MountedDatabaseStatusCode.Online );
	        }

			InitializeComponent();
			itemAnimated.Visible = false;

			lblDuration.Visible = false;
			lblOptions.Visible = false;

			splitMain.Panel2Collapsed = true;
			tbCancel.Enabled = false;
			tbExecuteAgainstTarget.Enabled = false;
			cbSelectedDatabase.Enabled = true;

			// Restores the last executed query text, which ExecuteQuery saves to settings before
			// each run.
			textSQL.Text = Settings.Default.PreviousQueryString;
			UpdateEditorOptions();

		    // set up the combobox items
			cbSelectedDatabase.Items.Add("Please select a database");
            if (vdbsSelected != null)
		    {
                vdbsSelected.RemoveAll(vdb => vdb.Status != Melretro.SQLsafe.Shared.Service.Filter.MountedDatabaseStatusCode.Online);
                if (1 == vdbsSelected.Count)
                {
                    // Only a single selected database becomes the preselected item; several are
                    // handled as a composite target below.
                    selected = vdbsSelected[0];
                }
		    }

		    // add all the vdbs individually
            if (_vdbs != null && _vdbs.Count > 0)
		    {
		        foreach (VirtualDatabase vdb in _vdbs)
		        {
		            cbSelectedDatabase.Items.Add(vdb);

		            // With no selection list, or an empty one, the first online database becomes
		            // the default.
		            if (selected == null)
		            {
		                if (vdbsSelected == null)
		                {
		                    selected = vdb;
		                }
		                else if (vdbsSelected.Count <= 0)
		                {
		                    selected = vdb;
		                }
		            }
		            else if ( selected.Key.Equals(vdb.Key) )
		            {
		                // Swaps in the matching object from the combo box list, found by Key, so
		                // the item assigned to SelectedItem is one that the list holds.
		                selected = vdb;
		            }
		        }
		    }   // end IF we have vdbs selected
            
            // add the browse item
		    cbSelectedDatabase.Items.Add(new BrowseForTarget());

            // select the selected if we have one
		    if (selected != null)
		    {
		        cbSelectedDatabase.SelectedItem = selected;
            }
		    else
		    {
                // select the placeholder item
                cbSelectedDatabase.SelectedIndex = 0;
            }

			// see if we have multiple targets
		    if (vdbsSelected != null)
		    {
		        // Two or more selected databases become one QueryTargetCollection entry with no
		        // batches yet; ExecuteQuery supplies the batches when it runs.
		        if (1 < vdbsSelected.Count)
		        {
		            // build a composite target object
		            QueryTargetCollection newTargets = new QueryTargetCollection();
		            foreach (VirtualDatabase vdb in vdbsSelected)
		            {
		                newTargets.Add(new QueryTarget(vdb.SqlInstance, vdb.Name, null));
		            }
		            // Count - 1 places the entry just before the browse item, which stays last.
		            cbSelectedDatabase.Items.Insert(cbSelectedDatabase.Items.Count - 1, newTargets);
		            cbSelectedDatabase.SelectedItem = newTargets;
		        }
		    }
		}

		/// <summary>
		/// Resets the status bar, opens the results panel and starts workerQuery, unless it is
		/// already busy.
		/// </summary>
		private void RunQuery(QueryTargetCollection targets)
		{
			itemAnimated.Visible = true;
			lblDuration.Visible = true;
			lblDuration.Text = "  Duration: 00:00:00";

			// A limit of 0 means unlimited, so the row-count note is shown only for a nonzero
			// limit.
			if (Settings.Default.QueryMaxRowCount != 0)
			{
				lblOptions.Visible = true;
				lblOptions.Text = $"  Row count limited to {Settings.Default.QueryMaxRowCount:N0} rows.";
			}
			else
			{
				lblOptions.Visible = false;
			}
            
			itemAnimated.Animate = true;
			_startedTime = DateTime.Now;
			lblStatus.Text = "Executing Query...";
			resultsView.ClearResults();
            
			if (!workerQuery.IsBusy)
			{
				timerRunning.Start();
				tbExecuteAgainstTarget.Enabled = false;
				cbSelectedDatabase.Enabled = false;
				splitMain.Panel2Collapsed = false;
				tbCancel.Enabled = true;

				_cancelPending = false;
                
				// Builds the results layout for all targets up front; QueryComplete then fills in
				// each target as its thread finishes.
				resultsView.BuildResults(targets);
				workerQuery.RunWorkerAsync(targets);
			}
		}

		/// <summary>
		/// Runs on the worker thread. It blocks until every query thread has signalled its event,
		/// then returns the targets as e.Result, or the exception if one was thrown.
		/// </summary>
		private void workerQuery_DoWork(object sender, DoWorkEventArgs e)
		{
			Melretro.SQLsafe.Shared.Logger.Debug(Melretro.SQLsafe.Shared.DebugFlag.Everything, "workerQuery_DoWork");

			try
			{
				if (e.Argument is QueryTargetCollection)
				{
					// execute the queries in threads...
					QueryTargetCollection targets = (QueryTargetCollection)e.Argument;

                    int targetCount = targets.Count;
					// An empty collection returns with no Result, so the completed handler skips
					// both result branches.
					if (targetCount <= 0 )
					{
						return;
					}

					// place queries into queue
					lock ( _lockQueue )
					{
						// Targets a cancelled run left queued are dropped, so they do not run in this one.
						_queryQueue.Clear();
						foreach (QueryTarget target in targets)
						{
							_queryQueue.Enqueue(target);
						}
					}

					// Build threads to execute queries
					if (Settings.Default.QueryThreadCount <= 0 || Settings.Default.QueryThreadCount > 100)
					{
						// A thread count outside 1 to 100 is replaced by 10 and written back to
						// settings.
						Settings.Default.QueryThreadCount = 10;
					}
					// One thread per target, capped at the setting: 25 targets with a setting of
					// 10 start 10 threads, while 3 targets start 3.
					if (targetCount > Settings.Default.QueryThreadCount)
					{
						targetCount = Settings.Default.QueryThreadCount;
					}

					_threads = new List<Thread>(targetCount);
					_threads.Clear();
					ManualResetEvent[] doneEvents = new ManualResetEvent[targetCount];
					Melretro.SQLsafe.Shared.Logger.DebugFormat(Melretro.SQLsafe.Shared.DebugFlag.Everything, "Creating {0} threads to process {1} queries", targetCount, targets.Count);
					for (int i = 0; i < targetCount; ++i)
					{
						Thread thisThread = new Thread(QueryThread);
						_threads.Add(thisThread);
						thisThread.Name = "PooledThread" + i;
						thisThread.Priority = ThreadPriority.BelowNormal;
						doneEvents[i] = new ManualResetEvent(false);
						thisThread.Start(doneEvents[i]);
					}

					Melretro.SQLsafe.Shared.Logger.DebugFormat(Melretro.SQLsafe.Shared.DebugFlag.Everything, "Waiting for all threads to complete");
					// Each thread sets its own event as it exits, so this returns only after all
					// threads have left their loops.
					WaitHandle.WaitAll(doneEvents);
					e.Result = e.Argument;
				}
			}
			catch (Exception ex)
			{
				Melretro.SQLsafe.Shared.Logger.Debug("workerQuery_DoWork Exception: ", ex);
				e.Result = ex;
			}
		}

		/// <summary>
		/// Drains the shared queue until it is empty or a cancel is requested. The finally block
		/// sets the event even if an exception escapes, so the WaitAll in workerQuery_DoWork can
		/// return.
		/// </summary>
		private void QueryThread(object parm)
		{
			Melretro.SQLsafe.Shared.Logger.Debug(Melretro.SQLsafe.Shared.DebugFlag.Everything, "QueryThread()");

			ManualResetEvent signal = (ManualResetEvent)parm;
			try
			{
				// process queue until we get through it all
				while (ProcessQueuedItem())
				{
				}
			}
			finally
			{
				signal.Set();
			}
		}

		/// <summary>
		/// Applies session settings on the connection before any batch runs, so they hold for every
		/// batch on it. TEXTSIZE is set in kilobytes, so a setting of 64 sends SET TEXTSIZE 65536.
		/// </summary>
		private void SetOptions(SqlConnection conn)
		{
			string cmdSetOptions = "";
			if (Settings.Default.QueryMaxRowCount > 0)
			{
				cmdSetOptions += $"SET ROWCOUNT {Settings.Default.QueryMaxRowCount}; ";
			}
			if (Settings.Default.QueryMaxTextSize > 0)
			{
				cmdSetOptions += $"SET TEXTSIZE {Settings.Default.QueryMaxTextSize * 1024}; ";
			}

			cmdSetOptions += "SET NOCOUNT OFF; ";

			if (cmdSetOptions != "")
			{
				using (SqlCommand cmd = new SqlCommand(cmdSetOptions, conn))
				{
					cmd.CommandTimeout = Settings.Default.QueryCommandTimeOut;
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Takes one target from the queue and runs all its batches on one connection. It returns
		/// false when the queue is empty or a cancel is pending, which ends the calling thread's
		/// loop.
		/// </summary>
		private bool ProcessQueuedItem()
		{
			Melretro.SQLsafe.Shared.Logger.Debug(Melretro.SQLsafe.Shared.DebugFlag.Everything, "ProcessQueuedItem()");

			if (_cancelPending)
			{
				return false;
			}

			// Next query
			QueryTarget target = null;
			// Several threads dequeue at once, so the count check and the Dequeue must happen
			// under the same lock.
			lock (_lockQueue)
			{
				if (_queryQueue.Count > 0 )
				{
					target = _queryQueue.Dequeue();
				}
			}

			if (target == null)
			{
				return false;
			}

			// A target without batches still counts as complete and is reported to the results
			// view.
			if (target.QueryBatches != null)
			{
				try
				{
					using (SqlConnection conn = SQLHelper.GetConnection(target.Instance, target.Database))
					{
						// SetOptions runs before the InfoMessage handler is attached, so its
						// output is not captured as a query message.
						SetOptions(conn);

						// Set up messages
						conn.InfoMessage += target.CatchQueryMessages;

						// Batches run in order. A cancel is checked before each one, so a batch
						// that has started runs until it ends or its command is cancelled.
						foreach (QueryBatch batch in target.QueryBatches)
						{
							if (_cancelPending)
							{
								target.Cancelled = true;
								target.AppendQueryMessage("\n\nQuery was cancelled by user.");
								break;
							}

							try
							{
								using (SqlDataAdapter sda = new SqlDataAdapter(batch.Script, conn))
								{
									try
									{
										lock (_lockActiveQueries)
										{
											// Registered before Fill so that workerCancel_DoWork
											// can cancel this command while it runs.
											_listActiveQueries.Add(sda);
										}
                            
										sda.SelectCommand.CommandTimeout = Settings.Default.QueryCommandTimeOut;

										batch.ResultSet = new DataSet();
										sda.Fill(batch.ResultSet);

										lock (_lockActiveQueries)
										{
											_listActiveQueries.Remove(sda);
										}
									}
									finally
									{
										if (sda != null)
										{
											sda.Dispose();
										}
									}
								}
							}
							catch (SqlException ex)
							{
								// A SqlException ends only this batch; its number, level, state,
								// line and message are recorded and the next batch still runs.
								batch.Error = ex;
								target.AppendQueryMessage("");
								target.AppendQueryMessage($"Msg {ex.Number}, Level {ex.Class}, State {ex.State}, Line {ex.LineNumber}");
								target.AppendQueryMessage(ex.Message);
							}

							// Adds one "row(s) affected" line for each result table the batch
							// returned.
							if (batch.ResultSet != null)
							{
								foreach (DataTable table in batch.ResultSet.Tables)
								{
									target.AppendQueryMessage("");
									target.AppendQueryMessage($"({table.Rows.Count} row(s) affected)");
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any other exception, such as a failure to connect, ends the whole target and
					// is recorded on it.
					target.Error = ex;
					target.AppendQueryMessage("");
					target.AppendQueryMessage(GetCombinedExceptionText(ex));
				}
			}

			target.Complete = !target.Cancelled;
			QueryComplete(target);

			// Returns false once a cancel is pending, so the thread stops even if targets remain
			// in the queue.
			return !_cancelPending;
		}

		delegate void QueryCompleteDelegate(QueryTarget target);
		/// <summary>
		/// Called from query threads; if needed, it re-posts itself to the UI thread with
		/// BeginInvoke. It then checks that neither the form nor the view is disposed, since the
		/// form may close while threads are still finishing.
		/// </summary>
		private void QueryComplete(QueryTarget target)
		{
			try
			{
                if (InvokeRequired)
                {
					BeginInvoke(new QueryCompleteDelegate(QueryComplete), target);
                    return;
                }

                if (!IsDisposed && !resultsView.IsDisposed)
                {
				    QueryTargetCollection newTargets = new QueryTargetCollection();
				    newTargets.Add(target);
				    resultsView.BuildResults(newTargets);
                }
			}
			catch (Exception ex)
			{
				Melretro.SQLsafe.Shared.Logger.Debug("QueryComplete(QueryTarget target) Exception: ", ex);
			}
		}
        
		/// <summary>
		/// Joins the exception message with at most five inner exception messages, separated by
		/// spaces. A chain seven levels deep gives the outer message plus the first five inner
		/// ones; null gives "Unknown error".
		/// </summary>
		public string GetCombinedExceptionText(Exception ex)
		{
			StringBuilder sb = new StringBuilder(1024);
			if (ex == null)
			{
				sb.Append("Unknown error");
			}
			else
			{
				sb.Append(ex.Message);
				int i = 0;
				for (Exception innerException = ex.InnerException;
					 i < 5 && innerException != null;
					 innerException = innerException.InnerException)
				{
					i++;
					sb.Append(" " + innerException.Message);
				}

			} //end of the user message for exception check.

			return sb.ToString();
		}

		/// <summary>
		/// Runs on the UI thread after all query threads end. The status starts as success and is
		/// then replaced for an exception, a cancel or failed targets.
		/// </summary>
		private void workerQuery_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (IsDisposed)
			{
				return;
			}

			Melretro.SQLsafe.Shared.Logger.Debug(Melretro.SQLsafe.Shared.DebugFlag.Everything, "workerQuery_RunWorkerCompleted()");
			timerRunning.Stop();
			itemAnimated.Animate = false;
			itemAnimated.Image = Resources.check;

			lblStatus.Text = "Query executed successfully.";
			if (cbSelectedDatabase.Items.Count > 0)
			{
				tbExecuteAgainstTarget.Enabled = true;
				cbSelectedDatabase.Enabled = true;
			}
			tbCancel.Enabled = false;

			// An exception here came from workerQuery_DoWork itself, not from a single target, so
			// the results panel is cleared and collapsed.
			if (e.Result is Exception)
			{
				// Display error, and collapse panel
				ApplicationMessageBox.ShowError(this, (Exception)e.Result);
				resultsView.ClearResults();
				splitMain.Panel2Collapsed = true;
				itemAnimated.Image = Resources.error;
				lblStatus.Text = "Query completed with errors.";
			}
			else if (e.Result is QueryTargetCollection)
			{
				QueryTargetCollection querytargets = (QueryTargetCollection)e.Result;
				// Targets still queued when the cancel stopped the threads never ran, so they are
				// marked as cancelled here.
				if (_cancelPending)
				{
					foreach (QueryTarget target in querytargets)
					{
						if (target.Complete == false && target.Cancelled == false)
						{
							target.Cancelled = true;
							target.AppendQueryMessage("\n\nQuery was cancelled by user.");
						}
					}
					itemAnimated.Image = Resources.error;
					lblStatus.Text = "Query canceled.";
				}
				else
				{
					if (!querytargets.IsSuccessful())
					{
						itemAnimated.Image = Resources.warning_16;
						lblStatus.Text = "Query completed with errors.";
					}
				}

				resultsView.BuildResults(querytargets);
			}
		}

		/// <summary>
		/// F5 runs the query from anywhere in the dialog, the same as the Execute button.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (Keys.F5 == keyData)
			{
				ExecuteQuery();
				return true;

			}
			return base.ProcessDialogKey(keyData);
		}

		private void tbExecuteAgainstTarget_Click(object sender, EventArgs e)
		{
			ExecuteQuery();
		}

		/// <summary>
		/// The selected text in the editor takes precedence over the whole text. The query is split
		/// into batches at the configured separator, and a collection of targets is built from the
		/// selected combo box item.
		/// </summary>
		private void ExecuteQuery()
		{
			if (cbSelectedDatabase.SelectedItem == null)
			{
				ApplicationMessageBox.ShowError(this, "A database must be selected.");
				cbSelectedDatabase.Focus();
				return;
			}

			QueryTargetCollection targets = null;
			string query;


			if (string.IsNullOrEmpty(textSQL.Selection.SelectedText))
			{
				query = textSQL.Text;
			}
			else
			{
				query = textSQL.Selection.SelectedText;
			}

			if (string.IsNullOrEmpty(query.Trim()))
			{
				ApplicationMessageBox.ShowError(this, "Query text must be entered");
				textSQL.Focus();
				return;
			}

			List<StringBuilder> sqlCommands = SQLHelper.SqlParser(query, Settings.Default.QueryBatchSeparator);
			if (cbSelectedDatabase.SelectedItem is QueryTargetCollection)
			{
				// Composite targets take their batches from this clone, since the entry in the
				// combo box was stored without any.
				targets = ((QueryTargetCollection)cbSelectedDatabase.SelectedItem).Clone(sqlCommands);
			}
            else if (cbSelectedDatabase.SelectedItem is VirtualDatabase)
            {
                VirtualDatabase vdb = (VirtualDatabase)cbSelectedDatabase.SelectedItem;
                targets = new QueryTargetCollection();
                targets.Add(new QueryTarget(vdb.SqlInstance, vdb.Name, sqlCommands));
            }
			else
			{
				// The placeholder text and the browse item are not targets, so execution stops
				// here without a message.
				return;
			}

			// The query is saved only after a valid target is found, so a failed run still keeps
			// its text.
			Settings.Default.PreviousQueryString = query;
			Settings.Default.Save();

			// Valid target, run query
			RunQuery(targets);
		}


		/// <summary>
		/// Enables Execute for a real target. The browse item opens QueryTargetsDialog and adds the
		/// chosen collection to the list, just before the browse item.
		/// </summary>
		private void cbSelectedDatabase_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (cbSelectedDatabase.SelectedItem == null)
			{
				tbExecuteAgainstTarget.Enabled = false;
				return;
			}

		    if ( cbSelectedDatabase.SelectedItem is BrowseForTarget )
		    {
		        tbExecuteAgainstTarget.Enabled = false;
		        
                // The constructor sets the selection before the form is shown, and the target
                // dialog must not open at that point.
                if (!Visible)    // if we are being set up, don't launch the dialog
                {
                    return;
                }

			    // Set / Edit button selected
			    if (string.IsNullOrEmpty(cbSelectedDatabase.SelectedItem.ToString()))
				    return;

			    using (QueryTargetsDialog queryTargetsDialog = new QueryTargetsDialog())
			    {
				    queryTargetsDialog.AddDatabases(_vdbs);
				    // Moves back to the placeholder first, so the browse item is not left selected
				    // if the dialog is cancelled.
				    cbSelectedDatabase.SelectedIndex = 0;
				    if (DialogResult.OK == queryTargetsDialog.ShowDialog(this))
				    {
                        if (queryTargetsDialog.Targets != null)
					    {
						    // Add this collection (or update it if it was existing) to the collection
						    cbSelectedDatabase.Items.Insert(cbSelectedDatabase.Items.Count - 1, queryTargetsDialog.Targets);
						    cbSelectedDatabase.SelectedItem = queryTargetsDialog.Targets;

						    if (cbSelectedDatabase.SelectedItem == queryTargetsDialog.Targets)
						    {
							    // valid target, enable Execute button
							    tbExecuteAgainstTarget.Enabled = true;
						    }
					    }
				    }
			    }
            }
            else
		    {
                // valid target, enable Execute button
                tbExecuteAgainstTarget.Enabled = true;
            }
		}

		/// <summary>
		/// The flag is set first so the threads stop taking targets; CancelQueries then cancels the
		/// commands already running.
		/// </summary>
		private void tbCancel_Click(object sender, EventArgs e)
		{
			_cancelPending = true;
			tbCancel.Enabled = false;
			lblStatus.Text = "Cancel in progress...";

			CancelQueries();
		}

		private void tbOptions_Click(object sender, EventArgs e)
		{
			using (QueryDatabaseOptionsDialog queryDatabaseOptionsDialog = new QueryDatabaseOptionsDialog())
			{
				if (DialogResult.OK == queryDatabaseOptionsDialog.ShowDialog(this))
				{
					UpdateEditorOptions();

				}
			}
		}

		/// <summary>
		/// Applies the editor settings from the saved options. The gutter is reset to line
		/// modification marks only, and line numbers are added back when enabled.
		/// </summary>
		private void UpdateEditorOptions()
		{
			if (Settings.Default.QueryShowSyntaxErrors)
			{
				mssqlParser1.Options = QWhale.Syntax.SyntaxOptions.SyntaxErrors;
			}
			else
			{
				mssqlParser1.Options = QWhale.Syntax.SyntaxOptions.None;
			}

			textSQL.DisableSyntaxPaint = !Settings.Default.QueryShowSyntaxColor;
			textSQL.WordWrap = Settings.Default.QueryShowWordWrap;
			textSQL.Gutter.Options = QWhale.Editor.GutterOptions.PaintLineModificators;

			// Hack... Remove Line Numbers from the gutter when neccessary
			if (Settings.Default.QueryShowLineNumbers)
			{
				textSQL.Gutter.Options |= QWhale.Editor.GutterOptions.PaintLineNumbers;
			}
		}

		/// <summary>
		/// Only one cancel pass runs at a time; a second request while workerCancel is busy is
		/// ignored.
		/// </summary>
		private void CancelQueries()
		{
			if (!workerCancel.IsBusy)
			{
				workerCancel.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Holds the lock while cancelling, so query threads wait here before adding or removing an
		/// adapter.
		/// </summary>
		private void workerCancel_DoWork(object sender, DoWorkEventArgs e)
		{
			lock (_lockActiveQueries)
			{
				foreach (SqlDataAdapter sda in _listActiveQueries)
				{
					try
					{
						sda.SelectCommand.Cancel();
					}
					catch (Exception ex)
					{
						Melretro.SQLsafe.Shared.Logger.Debug("tbCancel_Click Cancel Query Exception: ", ex);
					}
				}
			}
		}

		private void workerCancel_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		}

		private void QueryDatabaseDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
		    // Only a close started by the user, or with no reason given, asks for confirmation
		    // while queries are running.
		    if ( CloseReason.UserClosing == e.CloseReason || CloseReason.None == e.CloseReason )
			{
				// Abort this process
				if (workerQuery.IsBusy)
				{
					if (DialogResult.Yes != ApplicationMessageBox.ShowQuestion(this, "Queries are in progress.  Do you want to cancel these queries and exit?", MessageBoxButtons.YesNo))
					{
						e.Cancel = true;
						// Clearing DialogResult keeps a modal dialog open after the close is
						// refused.
						DialogResult = DialogResult.None;
						return;
					}

					_cancelPending = true;
					CancelQueries();
				}
			}
		}

		/// <summary>
		/// Each tick advances the animation and shows the elapsed time as hh:mm:ss; for example,
		/// 3723 seconds shows as 01:02:03. Whole days are not included in the hours.
		/// </summary>
		private void timerRunning_Tick(object sender, EventArgs e)
		{
			TimeSpan elapsed = DateTime.Now - _startedTime;

			itemAnimated.MoveNext();

			lblDuration.Text = "  Duration: " + elapsed.Hours.ToString("00") + ":" + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
		}

        private void QueryDatabaseDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            WebHelp.Show(WebHelp.QueryDatabase);
        }

		private void cbSelectedDatabase_DropDown(object sender, EventArgs e)
		{
		}
	}
}
