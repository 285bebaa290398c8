/*
 * Collects typed parameters for stored procedure calls on one connection and runs procedures or
 * scalar queries with them. Most AddParam overloads treat some values as absent and return null
 * without adding anything: a null or empty string, a negative int, or an empty Guid used as input.
 * Parameters accumulate across calls until Clear is called. Dispose closes the connection it was
 * given, and every other member then throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy {
    public sealed class SqlCommandBuilder : IDisposable {
        private volatile bool disposed;
        /// <summary>
        /// Closed by Dispose even though the builder did not open it, so the caller cannot keep
        /// using it afterwards.
        /// </summary>
        private SqlConnection connection;
        private List<SqlParameter> parameters = new List<SqlParameter>();

        public SqlCommandBuilder(SqlConnection connection) {
            this.connection = connection;
        }

        ~SqlCommandBuilder() {
            Dispose(false);
        }

        public SqlParameter AddParam(string param, string paramName) {
            if(disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            if (String.IsNullOrEmpty(param))
                return null;

            return AddParam(param, paramName, DbType.String, ParameterDirection.Input);
        }

        public SqlParameter AddParam(int param, string paramName) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Zero is kept; only values below zero are treated as absent.
            if (param < 0)
                return null;

            return AddParam(param, paramName, DbType.Int32, ParameterDirection.Input);
        }

        public SqlParameter AddParam(Guid param, string paramName) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            return AddParam(param, paramName, ParameterDirection.Input);
        }

        public SqlParameter AddParam(Guid param, string paramName, ParameterDirection direction) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // An empty Guid is dropped only for input; an output parameter is added even when
            // empty.
            if(param == Guid.Empty && direction == ParameterDirection.Input)
                return null;

            return AddParam(param, paramName, DbType.Guid, direction);
        }

        public SqlParameter AddParam(Boolean param, string paramName) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            return AddParam(param, paramName, DbType.Boolean, ParameterDirection.Input);
        }

        private SqlParameter AddParam<T>(T param, string paramName, DbType type, ParameterDirection direction) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // A name without "@" gets one, so "job_id" becomes "@job_id". Parameters are appended,
            // so adding the same name twice sends both.
            if (!paramName.StartsWith("@"))
                paramName = "@" + paramName;

            SqlParameter addedParam = new SqlParameter(paramName, type);
            addedParam.Value = param;
            addedParam.Direction = direction;

            parameters.Add(addedParam);

            return addedParam;
        }

        /// <summary>
        /// Both a missing table and an empty table come back as null. The parameters stay in the
        /// list after the call.
        /// </summary>
        public DataTable ExecuteStoredProc(string procName) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            DataTable results = SqlServerHelper.ExecuteStoredProcedureQuery(connection, procName, parameters.ToArray());

            if (results == null || results.Rows.Count == 0)
                return null;

            return results;
        }

        public void ExecuteStoredProcNonQuery(string procName) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, procName, parameters.ToArray())) { }
        }

        /// <summary>
        /// Runs the tsql text without the collected parameters, and casts the result straight to T,
        /// so a result of another type throws InvalidCastException.
        /// </summary>
        public T ExecuteScalarQuery<T>(string tsql) {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            return (T)SqlServerHelper.ExecuteScalar(connection, tsql);
	    }

	    public void Clear() {
            if (disposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            parameters.Clear();
	    }

        /// <summary>
        /// Explicit implementation, so it is reachable only through IDisposable, for example in a
        /// using block.
        /// </summary>
        void IDisposable.Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Errors from closing the connection are swallowed. The finalizer path (disposing false)
        /// skips the close and only drops the references.
        /// </summary>
        private void Dispose(Boolean disposing) {
            if (!disposed) {
                if (disposing) {
                    try {
                        if (connection != null)
                            connection.Close();
                    }
                    catch (Exception) { }
                }

                connection = null;
                parameters = null;
                disposed = true;
            }
        }
    }
}
