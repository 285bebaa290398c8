/*
 * A WinForms control that draws one hour of backup time spans as stacked rounded bars and lets the
 * user pick a point in time inside them. CreateBackground lays out the visible spans and renders
 * hour labels, ten-minute ticks, a gradient frame and the date into a cached bitmap. OnPaint draws
 * that bitmap, then the bars, the balloon for the current selection and the mouse-over line.
 * Setting VisibleDateTime, resizing or changing hour disposes the cache and invalidates, so the
 * next paint rebuilds both layout and bitmap. Mouse moves snap to the nearest selectable time, and
 * clicks commit it through SelectBackupTime, which raises PointInTimeSelected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Console.Helpers.Classes;
using Console.Helpers.UI;

namespace Console.Controls.PIT {
	[ToolboxItem(false)]
	internal class PointInTimeSelection : UserControl {
		private static readonly SolidBrush _textHourBrush = new SolidBrush(
			Color.FromArgb(
				146,
				142,
				139
			)
		);
		/// <summary>
		/// Same colour as the hour text but with alpha 128, so the date line at the bottom is drawn
		/// semi-transparent.
		/// </summary>
		private static readonly SolidBrush _textDayBrush = new SolidBrush(
			Color.FromArgb(
				128,
				146,
				142,
				139
			)
		);
		private static readonly SolidBrush _highlightBrush = new SolidBrush(
			Color.FromArgb(
				128,
				172,
				201,
				242
			)
		);
		private static readonly Pen _border = new Pen(
			Color.FromArgb(
				164,
				174,
				177
			), 2f
		);
		private static readonly Pen _borderLight = new Pen(
			Color.FromArgb(
				164,
				174,
				177
			)
		);
		private static readonly Pen _penTick = new Pen(
			Color.FromArgb(
				226,
				228,
				225
			)
		);
		/// <summary>
		/// Full collection from the caller; _visibleData holds only the spans overlapping the shown
		/// hour, and null there means the layout must be rebuilt by CreateBackground.
		/// </summary>
		private BackupTimeSpanCollection _data;
		/// <summary>
		/// DateTime.MinValue means nothing is selected; the same sentinel is used for
		/// _mouseOverDateTime when the pointer is over no selectable point.
		/// </summary>
		private DateTime _selectedDateTime = DateTime.MinValue;
		private DateTime _visibleDateTime = DateTime.Now;
		private List<BackupTimeSpanDisplay> _visibleData;
		private BackupTimeSpanDisplay _selectedBackupSpan;
		private Core.BackupInfo.BackupFileSet _tooltipFileSet;
		private bool _mouseOverSelectable;
		/// <summary>
		/// The shown hour truncated to minute zero, set in CreateBackground; mouse positions are
		/// converted to times relative to it.
		/// </summary>
		private DateTime _visibleStartTime = DateTime.Now;
		private DateTime _mouseOverDateTime = DateTime.MinValue;
		/// <summary>
		/// A non-null path also marks _tickRect, _backupSpanRect and _pixelsPerMinute as computed,
		/// so they are recalculated only after DisposeOfGraphics clears it.
		/// </summary>
		private GraphicsPath _path;
		private Rectangle _tickRect;
		private Rectangle _backupSpanRect;
		private Rectangle _rectSelectedPopup;
		private Bitmap _bitmapBackground;
		private Bitmap _bitmapSelectedPopup;
		/// <summary>
		/// Bounds for the height of each stacked span row; with many spans the rows stay at 10 px
		/// and can run past the bottom of the span area.
		/// </summary>
		private static readonly int MIN_DATA_HEIGHT = 10;
		private static readonly int MAX_DATA_HEIGHT = 20;
		private float _pixelsPerMinute;
		private static readonly int SCROLL_PIXELS = 10;

		private PointInTimeSelectedEventHandler _pointInTimeSelected;

		private IContainer components;
		private ToolTip toolTip;

		public delegate void PointInTimeSelectedEventHandler(object sender, BackupTimeSpan selected, DateTime selectedDateTime);

		/// <summary>
		/// Turning off StandardDoubleClick stops the control from treating a second quick click as
		/// a double-click, so it arrives as another ordinary click.
		/// </summary>
		public PointInTimeSelection() {
			InitializeComponent();

			DoubleBuffered = true;
			SetStyle(ControlStyles.StandardDoubleClick, false);
		}

		/// <summary>
		/// Synchronized accessors lock on the instance while combining or removing handlers.
		/// </summary>
		public event PointInTimeSelectedEventHandler PointInTimeSelected {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_pointInTimeSelected = (PointInTimeSelectedEventHandler) Delegate.Combine(
					_pointInTimeSelected, value
				);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_pointInTimeSelected = (PointInTimeSelectedEventHandler) Delegate.Remove(
					_pointInTimeSelected, value
				);
			}
		}

		/// <summary>
		/// Write-only. It drops the visible layout, which is rebuilt only when CreateBackground
		/// runs, and that happens only after the cached background has been disposed by
		/// VisibleDateTime, a resize or an hour change.
		/// </summary>
		public BackupTimeSpanCollection Data {
			set {
				_data = value;
				_visibleData = null;
			}
		}

		public DateTime SelectedDateTime {
			get { return _selectedDateTime; }
			// If no visible span accepts the value, SelectBackupTime raises the event with a null
			// span, but this field still keeps the new value.
			set {
				_selectedDateTime = value;
				SelectBackupTime(value);
			}
		}

		public DateTime VisibleDateTime {
			get { return _visibleDateTime; }
			set {
				// MinValue and MaxValue are ignored because they serve as "no time" sentinels
				// elsewhere.
				if (value == DateTime.MinValue || value == DateTime.MaxValue) {
					return;
				}
				_visibleDateTime = value;

				ResetDisplay();
			}
		}

		private void ResetDisplay() {
			_visibleData = null;
			CleanupDisplay();
		}

		internal void NextHour() {
			ChangeHour(_visibleDateTime.AddHours(1.0), false);
		}

		internal void PreviousHour() {
			ChangeHour(_visibleDateTime.AddHours(-1.0), true);
		}

		/// <summary>
		/// Builds a bitmap twice the control width with the current view in one half and the new
		/// hour in the other, then slides a window across it. Going forward (left false), the
		/// current view is at X=0 and the new one at X=Width, and the window moves right. Going
		/// back, the halves swap and the window moves left. For a width of 455 the loop draws 45
		/// frames, the last at offset 440. The final position comes from the repaint queued by
		/// ResetDisplay.
		/// </summary>
		private void ChangeHour(DateTime date, bool left) {
			Bitmap currentScreen = new Bitmap(
				ClientRectangle.Width * 2,
				ClientRectangle.Height
			);
			try {
				using (Graphics g = CreateGraphics()) {
					Rectangle srcRect = new Rectangle(
						left ? ClientRectangle.Width : 0,
						0,
						ClientRectangle.Width,
						ClientRectangle.Height
					);
					// DrawToBitmap renders the control into the given target rectangle of the
					// bitmap, so the current screen is captured before the hour changes.
					DrawToBitmap(
						currentScreen,
						srcRect
					);
					_visibleDateTime = date;
					// Disposes the cached background so the second DrawToBitmap paints the new
					// hour.
					ResetDisplay();
					srcRect.X = left ? 0 : srcRect.Width;
					DrawToBitmap(
						currentScreen,
						srcRect
					);

					srcRect.Y = 0;
					srcRect.X = left ? srcRect.Width : 0;
					for (int ii = SCROLL_PIXELS; ii < srcRect.Width; ii += SCROLL_PIXELS) {
						g.DrawImage(
							currentScreen,
							0,
							0,
							srcRect,
							GraphicsUnit.Pixel
						);
						Thread.Sleep(0);
						srcRect.X += SCROLL_PIXELS * (left ? -1 : 1);
					}
				}
			} finally {
				if (currentScreen != null) {
					currentScreen.Dispose();
				}
			}
		}

		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);
			CleanupDisplay();
		}

		/// <summary>
		/// Called whenever the size or the shown hour changes; both the layout and the cached
		/// bitmaps depend on them.
		/// </summary>
		private void CleanupDisplay() {
			DisposeOfGraphics();
			_visibleData = null;
			Invalidate();
		}

		private void DisposeOfGraphics() {
			if (_path != null) {
				_path.Dispose();
				_path = null;
			}
			if (_bitmapBackground != null) {
				_bitmapBackground.Dispose();
				_bitmapBackground = null;
			}
			if (_bitmapSelectedPopup != null) {
				_bitmapSelectedPopup.Dispose();
				_bitmapSelectedPopup = null;
			}
		}

		protected override void OnPaint(PaintEventArgs e) {
			// The background is built lazily and only while visible, so a hidden control does no
			// layout work.
			if (Visible) {
				if (_bitmapBackground == null) {
					_bitmapBackground = CreateBackground();
				}
			}
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

			if (_bitmapBackground != null) {
				e.Graphics.DrawImage(
					_bitmapBackground,
					0,
					0,
					ClientRectangle,
					GraphicsUnit.Pixel
				);
			}

			if (_visibleData != null) {
				foreach (BackupTimeSpanDisplay btsd in _visibleData) {
					using (GraphicsPath roundRect = btsd.Rect.RoundRect(6)) {
						// The selected span gets a highlight fill under its item drawing and a red
						// outline; the others get only the light border.
						if (_selectedBackupSpan == btsd) {
							e.Graphics.FillPath(_highlightBrush, roundRect);
							btsd.DrawItem(e.Graphics);
							e.Graphics.DrawPath(Pens.Red, roundRect);
						} else {
							btsd.DrawItem(e.Graphics);
							e.Graphics.DrawPath(_borderLight, roundRect);
						}
					}
				}
			}
			if (_bitmapSelectedPopup != null && _selectedBackupSpan != null) {
				// The popup bitmap was filled with transparent pixels, and the colour key keeps
				// them from covering the bars.
				using (ImageAttributes noColor = new ImageAttributes()) {
					noColor.SetColorKey(
						Color.Transparent,
						Color.Transparent
					);
					e.Graphics.DrawImage(
						_bitmapSelectedPopup,
						_rectSelectedPopup,
						0,
						0,
						_rectSelectedPopup.Width,
						_rectSelectedPopup.Height,
						GraphicsUnit.Pixel,
						noColor
					);
				}
			}
			if (_mouseOverDateTime != DateTime.MinValue) {
				// Example with width 455: _backupSpanRect.X is 2 and _pixelsPerMinute is 7.5, so
				// 12:30 past the hour gives 12.5*7.5 = 93.75, which becomes 93, and the line is
				// drawn at x=95.
				int x = _backupSpanRect.X + (int)((_mouseOverDateTime.Minute + (_mouseOverDateTime.Second / 60f)) * _pixelsPerMinute);
				e.Graphics.DrawLine(
					_mouseOverSelectable ? Pens.Blue : Pens.Red,
					x,
					_tickRect.Top,
					x,
					_backupSpanRect.Bottom
				);
				Size szText = TextRenderer.MeasureText(
					_mouseOverDateTime.ToString("h:mm:ss"),
					Font
				);
				// The label sits 4 px right of the line, or flips to end 4 px left of it when it
				// would cross the right edge.
				x += 4;
				if ((x + szText.Width) >= _backupSpanRect.Right) {
					x -= (szText.Width + 8);
				}
				e.Graphics.DrawString(
					_mouseOverDateTime.ToString("h:mm:ss"),
					Font,
					_mouseOverSelectable ? Brushes.Blue : Brushes.Red,
					x,
					_backupSpanRect.Bottom - (szText.Height*2)
				);
			}
		}

		/// <summary>
		/// Lays out the visible spans as well as drawing, so the hover and selection code depends
		/// on it having run at least once.
		/// </summary>
		private Bitmap CreateBackground() {
			Bitmap background = new Bitmap(
				ClientRectangle.Width,
				ClientRectangle.Height
			);
			_visibleStartTime = new DateTime(
				_visibleDateTime.Year,
				_visibleDateTime.Month,
				_visibleDateTime.Day,
				_visibleDateTime.Hour,
				0,
				0
			);
			if (_path == null) {
				_path = ClientRectangle.RoundRect(12);
				// Six ten-minute columns share the width, and the remainder is split as a left
				// margin. For width 455 the remainder is 5, so X=2, each column is 75 px and the
				// span area is 450 px.
				int tmp = ClientRectangle.Width%6;
				_tickRect.X = tmp/2;
				_tickRect.Y = 0;
				_tickRect.Width = ClientRectangle.Width/6;
				_tickRect.Height = ClientRectangle.Height;
				_backupSpanRect = _tickRect;
				_backupSpanRect.Width *= 6;
				// The span area starts one and a half text lines down. With a 13 px line and a
				// height of 105, Y becomes 19 and the height 86, and Inflate then gives Y=21 and a
				// height of 82.
				_backupSpanRect.Y += TextRenderer.MeasureText(
					"Wy",
					Font
				).Height;
				_backupSpanRect.Y += (_backupSpanRect.Y/2);
				_backupSpanRect.Height -= _backupSpanRect.Y;
				_backupSpanRect.Inflate(0, -2);
				_pixelsPerMinute = _backupSpanRect.Width/60f;
			}

			if (_visibleData == null && _data != null) {
				DateTime visibleStartTime = _visibleStartTime;
				DateTime visibleEndTime = visibleStartTime.AddMinutes(59).AddSeconds(59);
				Rectangle rectBts = new Rectangle(0, 0, 0, 0);
				_visibleData = new List<BackupTimeSpanDisplay>();

				foreach (BackupTimeSpan bts in _data) {
					// Overlap test against the inclusive hour from start to start plus 59:59;
					// spans entirely before or after it are skipped.
					if (!(bts.EndDate < visibleStartTime || bts.BeginDate > visibleEndTime)) {
						DateTime dtRectAdj;
						if (bts.BeginDate >= visibleStartTime) {
							dtRectAdj = bts.BeginDate;
							TimeSpan tsPos = bts.BeginDate - visibleStartTime;
							// Adding .5 before the int cast rounds to the nearest pixel. X is
							// relative to zero, not to _backupSpanRect.X.
							rectBts.X = (int) (tsPos.TotalMinutes*_pixelsPerMinute + .5d);
						} else {
							dtRectAdj = visibleStartTime;
							rectBts.X = 0;
						}
						if (bts.EndDate > visibleEndTime) {
							// A span running past the hour gets the whole span-area width from its
							// X, so it reaches or passes the right edge.
							rectBts.Width = _backupSpanRect.Width;
						} else {
							TimeSpan tsWidth = bts.EndDate - dtRectAdj;
							rectBts.Width = (int) (tsWidth.TotalMinutes*_pixelsPerMinute + .5d);
							// Very short spans get at least half a minute of width, which is 3 px
							// at 7.5 px per minute.
							if (rectBts.Width < (_pixelsPerMinute/2f)) {
								rectBts.Width = (int) (_pixelsPerMinute/2f);
							}
						}
						_visibleData.Add(
							new BackupTimeSpanDisplay(
								bts,
								rectBts
							)
						);
					}
				}

				if (_visibleData.Count > 0) {
					Rectangle rectDataSpan = _backupSpanRect;
					// Rows share the span-area height evenly within the clamp. At 82 px, three
					// spans give 27, clamped to 20, and ten spans give 8, raised to 10.
					rectDataSpan.Height /= _visibleData.Count;
					if (rectDataSpan.Height < MIN_DATA_HEIGHT) {
						rectDataSpan.Height = MIN_DATA_HEIGHT;
					} else if (rectDataSpan.Height > MAX_DATA_HEIGHT) {
						rectDataSpan.Height = MAX_DATA_HEIGHT;
					}
					foreach (BackupTimeSpanDisplay btsd in _visibleData) {
						rectDataSpan.X = btsd.Rect.X;
						rectDataSpan.Width = btsd.Rect.Width;
						btsd.Rect = rectDataSpan;
						rectDataSpan.Y += rectDataSpan.Height;
						btsd.CalcBackupRects(
							visibleStartTime,
							visibleEndTime,
							_pixelsPerMinute
						);
					}
				}
				// Reselects after every rebuild so the highlight and popup refer to the new
				// display objects; this raises PointInTimeSelected again.
				SelectBackupTime(_selectedDateTime);
			}

			using (Graphics mapGfx = Graphics.FromImage(background)) {
				mapGfx.FillRectangle(Brushes.White, ClientRectangle);
				mapGfx.SmoothingMode = SmoothingMode.AntiAlias;
				mapGfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
				if (_path != null) {
					int x = _tickRect.X;
					Rectangle rectTm = _tickRect;
					DateTime dtHour = _visibleDateTime;
					using (StringFormat sf = new StringFormat()) {
						sf.LineAlignment = StringAlignment.Near;
						sf.Alignment = StringAlignment.Center;
						rectTm.Y += 5;
						// Subtracting the minutes gives the top of the hour; the seconds left over
						// do not appear in the "h:mm tt" labels.
						dtHour = dtHour.AddMinutes(-1 * dtHour.Minute);
						for (int ii = 0; ii < 6; ++ii) {
							mapGfx.DrawString(
								dtHour.ToString("h:mm tt"),
								Font,
								_textHourBrush,
								rectTm,
								sf
							);
							dtHour = dtHour.AddMinutes(10);
							rectTm.X += rectTm.Width;
							// Labels go in all six columns, but tick lines only between columns,
							// so five lines are drawn.
							if (ii > 0) {
								x = _tickRect.X + ii * _tickRect.Width;
								mapGfx.DrawLine(
									_penTick,
									x,
									_tickRect.Top,
									x,
									_tickRect.Bottom
								);
							}
						}
					}
					// For a path gradient, position 0 is the path boundary and 1 its centre, so
					// the light blue at the edge fades to transparent within the outer tenth.
					using (PathGradientBrush pgb = new PathGradientBrush(_path)) {
						ColorBlend cbend = new ColorBlend();
						Color[] clrs = new[] {
							Color.FromArgb(
								208,
								237,
								251
							),
							Color.Transparent,
							Color.Transparent
						};

						float[] posts = new[] {
							0.0f,
							0.1f,
							1.0f
						};
						cbend.Colors = clrs;
						cbend.Positions = posts;
						pgb.InterpolationColors = cbend;
						mapGfx.FillPath(pgb, _path);
					}
					mapGfx.DrawPath(_border, _path);
				}

				using (StringFormat sf = new StringFormat()) {
					sf.Alignment = StringAlignment.Center;
					sf.LineAlignment = StringAlignment.Far;

					mapGfx.DrawString(
						_visibleDateTime.ToLongDateString(),
						Font,
						_textDayBrush,
						ClientRectangle,
						sf
					);
				}
			}
			return background;
		}

		/// <summary>
		/// Acts only when the hover resolved to a selectable time. The old selection is cleared
		/// first, so a failed select leaves nothing selected and the event carries MinValue.
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e) {
			if (DateTime.MinValue != _mouseOverDateTime) {
				if (_mouseOverSelectable) {
					_selectedBackupSpan = null;
					_selectedDateTime = DateTime.MinValue;
					SelectBackupTime(_mouseOverDateTime);
					Invalidate();
				}
			}
			base.OnMouseClick(e);
		}

		/// <summary>
		/// Among the visible spans that accept the time, the one beginning latest wins. On success
		/// it stores the span and time, builds the popup, raises the event and returns true.
		/// Otherwise it raises the event with a null span and returns false, which is also the
		/// result before the first layout.
		/// </summary>
		public bool SelectBackupTime(DateTime dateTime) {
			if (_visibleData != null) {
				BackupTimeSpanDisplay selected = null;
				foreach (BackupTimeSpanDisplay btsd in _visibleData) {
					if (btsd.Span.IsSelectableTime(dateTime)) {
						if (selected == null) {
							selected = btsd;
						} else if (selected.Span.BeginDate < btsd.Span.BeginDate) {
							selected = btsd;
						}
					}
				}
				if (selected != null) {
					_selectedBackupSpan = selected;
					_selectedDateTime = dateTime;
					CreateSelectedPopup();
					OnPointIntimeSelected(
						_selectedBackupSpan.Span,
						_selectedDateTime
					);
					Invalidate();
					return true;
				}
			}
			OnPointIntimeSelected(
				null,
				_selectedDateTime
				);
			return false;
		}

		private void OnPointIntimeSelected(BackupTimeSpan selected, DateTime selectedDateTime) {
			if (_pointInTimeSelected != null) {
				_pointInTimeSelected(
					this,
					selected,
					selectedDateTime
				);
			}
		}

		/// <summary>
		/// Sizes the balloon to the text width plus 8 and twice the text height plus 8. It is
		/// placed at the selected time if that falls in the shown hour, at the right edge if it is
		/// later, or else at the row's left.
		/// </summary>
		private void CreateSelectedPopup() {
			string selDT = _selectedDateTime.ToString("h:mm:ss tt");
			Size size = TextRenderer.MeasureText(
				selDT,
				Font
			);
			bool yDirUp = true;
			bool xDirUp = true;
			size.Height *= 2;
			size.Width += 8;
			size.Height += 8;

			if (_bitmapSelectedPopup != null) {
				_bitmapSelectedPopup.Dispose();
				_bitmapSelectedPopup = null;
			}
			_rectSelectedPopup = _selectedBackupSpan.Rect;
			if (_selectedDateTime.Year == _visibleDateTime.Year &&
				_selectedDateTime.Month == _visibleDateTime.Month &&
				_selectedDateTime.Day == _visibleDateTime.Day &&
				_selectedDateTime.Hour == _visibleDateTime.Hour) {
				_rectSelectedPopup.X = _backupSpanRect.X + (int)((_selectedDateTime.Minute + (_selectedDateTime.Second / 60f)) * _pixelsPerMinute);
			} else if (_selectedDateTime > _visibleDateTime) {
				_rectSelectedPopup.X = _backupSpanRect.Right;
			}
			// Starts at the row's vertical middle and moves above it when there is room, clearing
			// yDirUp. It flips left of the anchor, clearing xDirUp, when it would pass the right
			// edge, and both flags go to DrawBalloon.
			_rectSelectedPopup.Y += (_rectSelectedPopup.Height/2);
			if (_rectSelectedPopup.Y > size.Height) {
				yDirUp = false;
				_rectSelectedPopup.Y -= size.Height;
			}
			_rectSelectedPopup.Width = size.Width;
			_rectSelectedPopup.Height = size.Height;
			if (_rectSelectedPopup.Right > ClientRectangle.Right) {
				xDirUp = false;
				_rectSelectedPopup.X -= _rectSelectedPopup.Width;
			}
			_bitmapSelectedPopup = new Bitmap(
				size.Width,
				size.Height
			);
			using (Graphics gfx = Graphics.FromImage(_bitmapSelectedPopup)) {
				gfx.SmoothingMode = SmoothingMode.AntiAlias;
				gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
				gfx.FillRectangle(
					Brushes.Transparent,
					0,
					0,
					size.Width,
					size.Height
				);
				gfx.DrawBalloon(
					selDT,
					Font,
					new Rectangle(
						0,
						0,
						size.Width,
						size.Height
					),
					yDirUp,
					xDirUp
				);
			}
		}

		protected override void OnMouseLeave(EventArgs e) {
			_mouseOverDateTime = DateTime.MinValue;
			Invalidate();
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (e.X >= _backupSpanRect.X && e.X <= _backupSpanRect.Right) {
				if (_pixelsPerMinute > 0) {
					// Example: with X=2 and 7.5 px per minute, e.X=95 gives 12.4 minutes, or 744
					// seconds, so the candidate is 12:12:24 past the hour. At exactly the right
					// edge the result is 60, which is excluded.
					float minutes = (e.X - _backupSpanRect.X) / _pixelsPerMinute;
					if (minutes >= 0 && minutes < 60) {
						_mouseOverDateTime = GetClosestSelectablePointInTime(
							_visibleStartTime.AddSeconds((int) (minutes*60)),
							e.Location
							);
						// GetClosestSelectablePointInTime returns MinValue when nothing is
						// selectable, which turns the line red.
						_mouseOverSelectable = _mouseOverDateTime != DateTime.MinValue;
						Invalidate();
						SetToolTipText(e.Location);
						return;
					}
				}
			} else {
				_mouseOverDateTime = DateTime.MinValue;
				Invalidate();
			}
			toolTip.SetToolTip(
				this,
				""
			);
		}

		/// <summary>
		/// Shows details of the backup file set under the pointer. Rows narrower than 4 px are
		/// widened on both sides for hit testing, so a 1 px row is tested as 7 px.
		/// </summary>
		private void SetToolTipText(Point point) {
			if (_visibleData == null) {
				return;
			}
			foreach (BackupTimeSpanDisplay btsd in _visibleData) {
				Rectangle rect = btsd.Rect;
				if (rect.Width < 4) {
					rect.Inflate(4 - rect.Width, 0);
				}
				if (rect.Contains(point)) {
					Core.BackupInfo.BackupFileSet bfs = btsd.Span.GetBackupSetFromPoint(point);
					if (bfs != null) {
						// The text is rebuilt only when the file set changes, so the tooltip is
						// not reset on every small mouse move.
						if (bfs != _tooltipFileSet) {
							System.Text.StringBuilder ts = new System.Text.StringBuilder(1024);
							_tooltipFileSet = bfs;
							toolTip.ToolTipTitle = (bfs.BackupType).ToString();
							toolTip.ToolTipIcon = ToolTipIcon.None;
							ts.AppendLine("Server: " + bfs.Server);
							ts.AppendLine("Database: " + bfs.Database);
							ts.AppendLine("Start Date: " + bfs.StartDate);
							ts.AppendLine("Finish Date: " + bfs.FinishDate);
							ts.AppendLine("First LSN: " + bfs.FirstLSN);
							ts.AppendLine("Last LSN: " + bfs.LastLSN);
							ts.AppendLine("Data Set: " + bfs.DataSet);
							toolTip.SetToolTip(
								this,
								ts.ToString()
							);
						}
						return;
					}
				}
			}
			// The tooltip is cleared only once, when leaving a file set, not on every move over
			// empty space.
			if (_tooltipFileSet != null) {
				_tooltipFileSet = null;
				toolTip.ToolTipTitle = "";
				toolTip.ToolTipIcon = ToolTipIcon.None;
				toolTip.SetToolTip(
					this,
					""
				);
			}
		}

		/// <summary>
		/// First looks for spans containing the time, where a later-beginning span replaces the
		/// current pick only if IsWithinLog accepts the time. If none contains it, it takes the
		/// first span within 30 seconds of either end. The span then gives its closest selectable
		/// time, with a flag that is true when the pointer is outside that span's row. Results
		/// outside the shown hour become MinValue.
		/// </summary>
		private DateTime GetClosestSelectablePointInTime(DateTime dateTime, Point location) {
			DateTime dtTestStart;
			DateTime dtTestEnd;

			BackupTimeSpanDisplay selected = null;
			if (_visibleData == null) {
				return DateTime.MinValue;
			}
			foreach (BackupTimeSpanDisplay btsd in _visibleData) {
				dtTestStart = btsd.Span.BeginDate;
				dtTestEnd = btsd.Span.EndDate;
				if (dtTestStart <= dateTime && dtTestEnd >= dateTime) {
					if (selected == null) {
						selected = btsd;
					} else if (selected.Span.BeginDate < btsd.Span.BeginDate) {
						if (btsd.Span.IsWithinLog(dateTime)) {
							selected = btsd;
						}
					}
				}
			}
			if (selected == null) {
				foreach (BackupTimeSpanDisplay btsd in _visibleData) {
					dtTestStart = btsd.Span.BeginDate - TimeSpan.FromSeconds(30);
					dtTestEnd = btsd.Span.EndDate + TimeSpan.FromSeconds(30);

					if (dtTestStart <= dateTime && dtTestEnd >= dateTime) {
						selected = btsd;
						break;
					}
				}
				if (selected == null) {
					return DateTime.MinValue;
				}
			}

			dtTestStart = _visibleStartTime;
			dtTestEnd = dtTestStart.AddMinutes(59).AddSeconds(59);

			DateTime selectable = selected.Span.GetClosestSelectable(
				dateTime,
				!selected.Rect.Contains(location)
			);
			if (selectable < dtTestStart || selectable > dtTestEnd) {
				return DateTime.MinValue;
			}
			return selectable;
		}

		/// <summary>
		/// Picks a span with the same rules as the first pass above, then asks it whether the time
		/// is selectable. It has no null check on _visibleData, so layout must already have run.
		/// </summary>
		private bool IsSelectablePointInTime(DateTime dateTime) {
			DateTime dtTestStart;
			DateTime dtTestEnd;

			BackupTimeSpanDisplay selected = null;
			foreach (BackupTimeSpanDisplay btsd in _visibleData) {
				dtTestStart = btsd.Span.BeginDate;
				dtTestEnd = btsd.Span.EndDate;
				if (dtTestStart <= dateTime && dtTestEnd >= dateTime) {
					if (selected == null) {
						selected = btsd;
					} else if (selected.Span.BeginDate < btsd.Span.BeginDate) {
						if (btsd.Span.IsWithinLog(dateTime)) {
							selected = btsd;
						}
					}

				}
			}
			if (selected == null) {
				return false;
			}
			return selected.Span.IsSelectableTime(dateTime);
		}

		/// <summary>
		/// Releases the tooltip container and the cached path and bitmaps. The static brushes and
		/// pens are shared by all instances and are left alone.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
				DisposeOfGraphics();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The tooltip belongs to components, so Dispose releases it. The default 455 by 105 size
		/// matches the layout examples above.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// toolTip
			// 
			this.toolTip.UseAnimation = false;
			this.toolTip.UseFading = false;
			// 
			// PointInTimeSelection
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "PointInTimeSelection";
			this.Size = new System.Drawing.Size(455, 105);
			this.ResumeLayout(false);
		}
	}
}
