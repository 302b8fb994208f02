using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Obnelio.AdoNet.Core
{
    /// <summary>
    /// Class DbCommandEventArgs.
    /// </summary>
    public class DbCommandEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the name of the database.
        /// </summary>
        /// <value>The name of the database.</value>
        public string Database { get; private set; }
        /// <summary>
        /// Gets the command text.
        /// </summary>
        /// <value>The command text.</value>
        public string CommandText { get; private set; }
        /// <summary>
        /// Gets the type of the command.
        /// </summary>
        /// <value>The type of the command.</value>
        public string CommandType { get; private set; }
        /// <summary>
        /// Gets the database parameters.
        /// </summary>
        /// <value>The database parameters.</value>
        public List<DbParameterInfo> DbParameters { get; private set; }
        /// <summary>
        /// Gets the command timeout.
        /// </summary>
        /// <value>The command timeout.</value>
        public int CommandTimeout { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this instance is completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        /// <value>The exception.</value>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DbCommandEventArgs" /> class.
        /// </summary>
        /// <param name="dbCommand">The database command.</param>
        /// <param name="isCompleted">if set to <c>true</c> [is completed].</param>
        public DbCommandEventArgs(DbCommand dbCommand, bool isCompleted)
        {
            // Values are read once here, so later changes to the command are not reflected. The
            // command must have a non-null Connection, or this line throws before any property is
            // set.
            this.Database = dbCommand.Connection.Database;
            this.CommandText = dbCommand.CommandText;
            // Stored as the enum member name, for example "StoredProcedure", rather than as the
            // enum value.
            this.CommandType = dbCommand.CommandType.ToString();
            this.DbParameters = DbParameterInfo.GetCollection(dbCommand.Parameters);
            this.CommandTimeout = dbCommand.CommandTimeout;
            // Only this constructor can set IsCompleted to true, and it always leaves Exception
            // null.
            this.IsCompleted = isCompleted;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DbCommandEventArgs" /> class.
        /// </summary>
        /// <param name="dbCommand">The database command.</param>
        /// <param name="exception">The exception.</param>
        public DbCommandEventArgs(DbCommand dbCommand, Exception exception)
            : this(dbCommand, false)
        {
            // The chained constructor passes false, so an args object carrying an Exception always
            // reports IsCompleted as false.
            this.Exception = exception;
        }
    }
}
