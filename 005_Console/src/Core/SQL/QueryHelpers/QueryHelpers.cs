using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;

using Melretro.SQLsafe.Shared;

namespace Core.SQL.QueryHelpers
{
    /// <summary>
    /// List of Batches to be execuated as part of a query
    /// </summary>
    public class QueryBatchCollection : List<QueryBatch>
    {
        /// <summary>
        /// Indicates whether or not all batches were successfully executed
        /// </summary>
        /// <returns></returns>
        internal bool IsSuccessful()
        {
            // An empty collection counts as successful; a single batch with a non-null Error makes
            // the whole collection fail.
            foreach (QueryBatch batch in this)
            {
                if (!batch.IsSuccessful())
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// A batch of a query to be excecuted as part of the series of batches to be excuted againt a single query target
    /// </summary>
    public class QueryBatch
    {
        /// <summary>
        /// Private constructor to make use of passed in script mandatory
        /// </summary>
        private QueryBatch()
        { }

        /// <summary>
        /// Construct a batch from a given T-SQL query script
        /// </summary>
        /// <param name="script"></param>
        internal QueryBatch(string script)
        {
            // The script is stored as given and is not checked for null or empty text.
            _script = script;
        }

        private string _script;
        /// <summary>
        /// String script to be executed against target 
        /// </summary>
        public string Script
        {
            get { return _script; }
            set { _script = value; }
        }


        private DataSet _resultSet;
        /// <summary>
        /// The resutls of executing this batch against a query target
        /// </summary>
        public DataSet ResultSet
        {
            get { return _resultSet; }
            set { _resultSet = value; }
        }

        
        private Exception _error;
        /// <summary>
        /// The error encountered while running this batch against a query target
        /// Also used generically to hold any error that occurs using batches from this target
        /// </summary>
        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }

        /// <summary>
        /// Whether or not this batch was succeessful
        /// </summary>
        /// <returns></returns>
        internal bool IsSuccessful()
        {
            // Success depends only on Error; a batch with no ResultSet still counts as successful.
            return (null == _error);
        }
    }

    /// <summary>
    /// Each target carries its own batch list; IsSuccessful needs every target to succeed and is
    /// true for an empty collection.
    /// </summary>
    public class QueryTargetCollection : List<QueryTarget> 
    {
        /// <summary>
        /// Indicates whether or not all query targets were successful
        /// </summary>
        /// <returns></returns>
        public bool IsSuccessful()
        {
            foreach (QueryTarget target in this)
            {
                if (!target.IsSuccessful())
                    return false;
            }

            return true;
        }


        /// <summary>
        /// create a new collection of query taregts based upon the current collection but without any executaion results included
        /// Used for preparing query targets for batch execution in a Query Task
        /// </summary>
        /// <returns></returns>
        public QueryTargetCollection Clone(List<StringBuilder> batches)
        {
            // Each clone gets its own QueryBatch objects built from the same builders. Results,
            // messages, errors and the Complete and Cancelled flags are not carried over.
            QueryTargetCollection queryTargets = new QueryTargetCollection();

            if (this.Count > 0)
            {
                // Capacity is preset to the known count; an empty source skips this and returns an
                // empty collection.
                queryTargets.Capacity = this.Count;
                foreach (QueryTarget queryTarget in this)
                    queryTargets.Add(queryTarget.CloneWithoutResults(batches));
            }
            return queryTargets;
        }   
 
        /// <summary>
        /// Returns string describing this collection
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // More than one target gives a count, exactly one gives its instance.database text,
            // and none gives a prompt.
            if (this.Count > 1)
                return string.Format("{0} target database(s)", this.Count);
            else if (1 == this.Count)
                return this[0].ToString();
            else
                return "No target database(s) selected!";
        }

    }

    /// <summary>
    /// QueryTarget is the central class used in the handling of multiple target query execution
    /// </summary>
    public class QueryTarget
    {
        /// <summary>
        /// Default constructor, not usable directly as a target requires an instance.
        /// </summary>
        private QueryTarget()
        { }

        /// <summary>
        /// Create a QueryTargest from a given sql instance and database with a list of batches to be executed against it.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="database"></param>
        /// <param name="batches"></param>
        public QueryTarget(string instance, string database, List<StringBuilder> batches)
        {
            // Instance and database are not validated; a null batch list leaves QueryBatches null.
            _instance = instance;
            _database = database;

            this.SetQueryBatches(batches);
        }

        private bool _complete = false;
        /// <summary>
        ///  Flag to determine if target execution has completed.
        /// </summary>

        public bool Complete
        {
            get { return _complete; }
            set { _complete = value; }
        }

        private bool _cancelled = false;
        /// <summary>
        /// Flag to determine if the execution of query against this target was cancelled
        /// </summary>
        public bool Cancelled
        {
            get { return _cancelled; }
            set { _cancelled = value; }
        }


        private string _instance;
        /// <summary>
        /// SQL instance server name
        /// </summary>
        public string Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        private string _database;
        /// <summary>
        /// The database on the server to be queried
        /// </summary>
        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        /// <summary>
        /// A set of batches to be executed against the target
        /// </summary>
        private QueryBatchCollection _queryBatches;

        /// <summary>
        /// QueryBatchCollection holding the results of executing the batches.
        /// </summary>

        public QueryBatchCollection QueryBatches
        {
            get { return _queryBatches; }
            set { _queryBatches = value; }
        }

        /// <summary>
        /// Messages accumulate for the life of this target and are never cleared; a clone starts
        /// with an empty builder.
        /// </summary>
        private StringBuilder _queryMessages = new StringBuilder();
        /// <summary>
        /// The Messages Output from query execution or connection errors etc...
        /// </summary>

        public string QueryMessages
        {
            get { return _queryMessages.ToString(); }
        }

        /// <summary>
        /// Set for failures that affect every batch; it fails the target even when every batch
        /// succeeded.
        /// </summary>
        private Exception _error;
        /// <summary>
        /// Exceptions that are generic to all batches coming out of a target (like connectivity issue)
        /// </summary>
        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }



        /// <summary>
        /// Convert the List batches to a serializable QbueryBatchCollecion
        /// </summary>
        /// <param name="batches"></param>
        public void SetQueryBatches(List<StringBuilder> batches)
        {
            // Each builder's text is copied through ToString, so later edits to the builders do
            // not reach these batches. A null list gives null QueryBatches, which IsSuccessful
            // treats as nothing to fail.
            if (null != batches)
            {
                _queryBatches = new QueryBatchCollection();
                _queryBatches.Capacity = batches.Count;
                foreach (StringBuilder batch in batches)
                    _queryBatches.Add(new QueryBatch(batch.ToString()));
            }
            else
                _queryBatches = null;
        }

        /// <summary>
        /// Catch the Information messages sent from sql server to sql client
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void CatchQueryMessages(object sender, SqlInfoMessageEventArgs e)
        {
            // Each SqlError in the event adds one line. Exceptions are logged and swallowed, so
            // the handler never throws back into the connection's event.
            try
            {
                foreach (SqlError err in e.Errors)
                {
                    AppendQueryMessage(err.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("CatchQueryMessages Exception: ", ex);
            }
        }

        public void AppendQueryMessage(string msg)
        {
            _queryMessages.AppendLine(msg);
        }

        
        /// <summary>
        /// The server.database combo
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // With a null or empty database only the instance shows, e.g. "SRV01" instead of
            // "SRV01.Sales".
            if (!string.IsNullOrEmpty(_database))
                return _instance + "." + _database;
            else
                return _instance;
        }

        /// <summary>
        /// Makes a clone of this target copying the name/database and assigns it a given set of query batches the results (if any) of this query target
        /// are not carried over to the new onbject
        /// Useful for Querytask when executing a new task gathering seed queryieswithour carrying over the results of executions
        /// </summary>
        /// <param name="batches"></param>
        /// <returns></returns>
        public QueryTarget CloneWithoutResults(List<StringBuilder> batches)
        {
            // Only instance and database carry over; everything else starts fresh through the
            // constructor.
            return new QueryTarget(_instance, _database, batches);
        }

        /// <summary>
        /// Indicates whether or not this query target was processed successfully
        /// </summary>
        /// <returns></returns>
        internal bool IsSuccessful()
        {
            // Cancellation fails the target even when no error was recorded and all batches
            // succeeded.
            if (_cancelled)
                return false;

            if (_error != null)
                return false;

            if (null != _queryBatches)
            {
                if (!_queryBatches.IsSuccessful())
                    return false;
            }
            return true;
        }
    }
}
