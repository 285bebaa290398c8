/*
 * Base for policy job objects that persist themselves over a SQL Server connection. Save, Update,
 * Load and Delete each check ConnectionInfo, open a connection through SqlServerHelper, pass it to
 * the matching abstract ...Data method a subclass supplies, and dispose it when that method
 * returns. Subclasses also supply an existence query, typed equality and the connection settings,
 * and can use the two static helpers to read DataRow columns and cap string lengths.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy {
	[Serializable]
	public abstract class PolicyJobBase {
		/// <summary>
		/// Parameter names shared by subclasses for their job procedure calls.
		/// </summary>
		protected const String paramJobName = "job_name";
		protected const String paramJobId = "job_id";
		protected const String paramNewName = "new_name";
		/// <summary>
		/// Command texts for subclasses to set and use; nothing in this class reads them.
		/// </summary>
		protected String spHelpCommand;
		protected String spDeleteCommand;
		protected String spAddCommand;
		protected String spUpdateCommand;

		public PolicyJobBase() {

		}

		/// <summary>
		/// A null ConnectionInfo throws. Any exception from opening the connection or from the step
		/// is logged at Debug and rethrown. Update, Load and Delete follow the same rule.
		/// </summary>
		public void Save() {

			if (ConnectionInfo == null)
				throw new ApplicationException("PolicyJobInfo.Save(): connectionInfo cannot be null.");

			try {
				using (SqlConnection cnn = SqlServerHelper.OpenConnection(ConnectionInfo)) {
					SaveData(cnn);
				}
			}
			catch (Exception ex) {
				Logger.Debug("PolicyJobInfo.Save: " + ex.Message);
				throw;
			}
		}

		public void Update() {

			if (ConnectionInfo == null)
				throw new ApplicationException("PolicyJobInfo.Update(): connectionInfo cannot be null.");

			try {
				using (SqlConnection cnn = SqlServerHelper.OpenConnection(ConnectionInfo)) {
					UpdateData(cnn);
				}
			}
			catch (Exception ex) {
				Logger.Debug("PolicyJobInfo.Update: " + ex.Message);
				throw;
			}
		}

		public void Load() {

			if (ConnectionInfo == null)
				throw new ApplicationException("PolicyJobInfo.Load(): connectionInfo cannot be null.");

			try {
				using (SqlConnection cnn = SqlServerHelper.OpenConnection(ConnectionInfo)) {
					LoadData(cnn);
				}
			}
			catch (Exception ex) {
				Logger.Debug("PolicyJobInfo.Load: " + ex.Message);
				throw;
			}
		}

		public void Delete() {

			if (ConnectionInfo == null)
				throw new ApplicationException("PolicyJobInfo.Delete(): connectionInfo cannot be null.");

			try {
				using (SqlConnection cnn = SqlServerHelper.OpenConnection(ConnectionInfo)) {
					DeleteData(cnn);
				}
			}
			catch (Exception ex) {
				Logger.Debug("PolicyJobInfo.Delete: " + ex.Message);
				throw;
			}
		}

		protected abstract void SaveData(SqlConnection connection);
		protected abstract void UpdateData(SqlConnection connection);
		protected abstract void LoadData(SqlConnection connection);
		protected abstract void DeleteData(SqlConnection connection);
		protected abstract PolicyJobExistenceType CheckExistenceData(SqlConnection connection);

		public abstract bool Equals<T>(T info) where T : PolicyJobBase;

		/// <summary>
		/// A null row or a DBNull value gives default(T), such as 0 for int or null for string. Any
		/// other value is cast directly, so a stored type that differs from T throws
		/// InvalidCastException, and a column name the table lacks throws instead of returning
		/// default.
		/// </summary>
		protected static T ReadColumn<T>(string colName, DataRow row) {
			if (row != null && row[colName] != null && !(row[colName] is DBNull))
				return (T) row[colName];

			return default(T);
		}

		/// <summary>
		/// Null or empty values are left alone. A longer value either throws, with the value and
		/// limit in the message, or is cut in place through ref: with length 5, "backups" becomes
		/// "backu".
		/// </summary>
		protected static void EnforceLength(ref string property, int length, bool throwOnError) {

			if (String.IsNullOrEmpty(property))
				return;

			if (property.Length > length) {
				if (throwOnError)
					throw new ApplicationException(String.Format("Property is too long.  '{0}' cannot exceed {1} characters in length.", property, length));

				property = property.Substring(0, length);
			}
		}

		/// <summary>
		/// Abstract so that a subclass can hold its own settings or, as PolicyJobPart does, forward
		/// them to another object.
		/// </summary>
		public abstract SqlServerConnectionInfo ConnectionInfo {
			get;
			set;
		}
	}
}
