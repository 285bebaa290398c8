/*
 * Serializable repository grooming schedule and retention settings. It holds a daily window, given
 * as a start time of day plus a duration in minutes, a per-pass removal count, and days to retain
 * for five kinds of record. Defaults are a 240-minute window starting at midnight, 30 days for
 * every retention period, and a count of -1, which IsEnabled treats as off. Equals and GetHashCode
 * use only the hour and minute of the start time, so settings created on different days compare
 * equal. Copy duplicates every field through the private constructor.
 */
using System;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Management
{
	[Serializable]
	public sealed class GroomingSettings : IEquatable<GroomingSettings>
	{
		private DateTime startTime;
		private Int32 duration;
		private Int32 number;
		private Int32 daysToRetainFull;
		private Int32 daysToRetainDiff;
		private Int32 daysToRetainTLog;
		private Int32 daysToRetainFile;
		private Int32 daysToRetainRestore;

		public GroomingSettings()
		{
			this.startTime = DateTime.Today;
			this.duration = 240;
			// Any value above zero turns grooming on; zero or negative leaves it off.
			this.number = -1;
			this.daysToRetainFull = 30;
			this.daysToRetainDiff = 30;
			this.daysToRetainTLog = 30;
			this.daysToRetainFile = 30;
			this.daysToRetainRestore = 30;
		}

		private GroomingSettings(GroomingSettings original)
		{
			this.startTime = original.startTime;
			this.duration = original.duration;
			this.number = original.number;
			this.daysToRetainFull = original.daysToRetainFull;
			this.daysToRetainDiff = original.daysToRetainDiff;
			this.daysToRetainTLog = original.daysToRetainTLog;
			this.daysToRetainFile = original.daysToRetainFile;
			this.daysToRetainRestore = original.daysToRetainRestore;
		}

		public DateTime StartTime
		{
			get { return this.startTime; }
			set { this.startTime = value; }
		}

		public Int32 Duration
		{
			get { return this.duration; }
			set { this.duration = value; }
		}

		
		public Int32 Number
		{
			get { return this.number; }
			set { this.number = value; }
		}


		public Int32 DaysToRetainFull
		{
			get { return this.daysToRetainFull; }
			set { this.daysToRetainFull = value; }
		}

		public Int32 DaysToRetainDiff
		{
			get { return this.daysToRetainDiff; }
			set { this.daysToRetainDiff = value; }
		}

		public Int32 DaysToRetainTLog
		{
			get { return this.daysToRetainTLog; }
			set { this.daysToRetainTLog = value; }
		}

		public Int32 DaysToRetainFile
		{
			get { return this.daysToRetainFile; }
			set { this.daysToRetainFile = value; }
		}

		public Int32 DaysToRetainRestore
		{
			get { return this.daysToRetainRestore; }
			set { this.daysToRetainRestore = value; }
		}

		public override bool Equals(Object obj)
		{
			return this.Equals(obj as GroomingSettings);
		}

		public GroomingSettings Copy()
		{
			return new GroomingSettings(this);
		}

		public DateTime GetEndTime()
		{
			// Unlike InsideWindow, this keeps the start date: a 22:00 start plus 240 minutes ends
			// at 02:00 on the following day.
			return this.startTime.AddMinutes(this.duration);
		}

		/// <summary>
		/// Both ends are inclusive and only the time of day of StartTime is used, so a window of 22:00 plus 240
		/// minutes ends at 02:00 the next day.
		/// </summary>
		public Boolean InsideWindow(DateTime datetime)
		{
			// Anchors the window on the given day and steps back a day if that start is still
			// ahead. At 01:00 with a 22:00 start, the start moves to the previous 22:00 and the
			// end to 02:00, so the result is inside. At 20:00 the same steps give an end of 02:00
			// that morning, so the result is outside.
			DateTime start = datetime.Date.Add(this.startTime.TimeOfDay);
			if (start > datetime)
				start = start.AddDays(-1);
			return datetime <= start.AddMinutes(this.duration);
		}

		/// <summary>
		/// Tells if grooming is enabled or not.
		///  </summary>
		/// <returns> Returns true if grooming is enabled; returns false otherwise. </returns>
		public bool IsEnabled()
		{
			return this.number > 0;
		}

		#region IEquatable<GroomingSettings> Members

		/// <summary>
		/// Null gives false; seconds and date of the start time are ignored, so 22:00:30 and
		/// 22:00:00 are equal.
		/// </summary>
		public bool Equals(GroomingSettings other)
		{
			if (other != null)
			{
				return
					this.number.Equals(other.number) &&
					this.daysToRetainFull.Equals(other.daysToRetainFull) &&
					this.daysToRetainDiff.Equals(other.daysToRetainDiff) &&
					this.daysToRetainTLog.Equals(other.daysToRetainTLog) &&
					this.daysToRetainFile.Equals(other.daysToRetainFile) &&
					this.daysToRetainRestore.Equals(other.daysToRetainRestore) &&
					this.duration.Equals(other.duration) &&
					this.startTime.Hour.Equals(other.startTime.Hour) &&
					this.startTime.Minute.Equals(other.startTime.Minute);
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Built from exactly the fields Equals compares, so equal settings hash alike.
		/// </summary>
		public override Int32 GetHashCode()
		{
			return ArgumentHelper.GetHashCode(
				this.number,
				this.daysToRetainFull,
				this.daysToRetainDiff,
				this.daysToRetainTLog,
				this.daysToRetainFile,
				this.daysToRetainRestore,
				this.duration,
				this.startTime.Hour,
				this.startTime.Minute
				);
		}

		public override string ToString()
		{
			string equalSigns, dashSigns, summary;
			using (StringWriter writer = new StringWriter())
			{
				equalSigns = new string('*', 80);
                dashSigns = new string('-', 80);
				writer.WriteLine(equalSigns);
				writer.WriteLine("\tRepository Grooming Config");
				writer.WriteLine(dashSigns);
				// {0:t} is the current culture's short time, and the end time is computed inline
				// the same way GetEndTime does.
				writer.WriteLine("\tStart Time .......................... {0:t}", this.StartTime);
				writer.WriteLine("\tEnd Time ............................ {0:t}", this.StartTime.AddMinutes(this.Duration));
				writer.WriteLine("\tDays to Retain Full.................. {0:#,0}", this.DaysToRetainFull);
				writer.WriteLine("\tDays to Retain Differential.......... {0:#,0}", this.DaysToRetainDiff);
				writer.WriteLine("\tDays to Retain TLog.................. {0:#,0}", this.DaysToRetainTLog);
				writer.WriteLine("\tDays to Retain File.................. {0:#,0}", this.DaysToRetainFile);
				writer.WriteLine("\tDays to Retain Restore Operation..... {0:#,0}", this.DaysToRetainRestore);
				writer.WriteLine("\tNumber to Remove (per pass) ......... {0:#,0}", this.Number);
				writer.WriteLine(equalSigns);
				summary = writer.ToString();
			}
			return summary;
		}

	}
}
