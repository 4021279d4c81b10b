/*
 * Every public method builds one SqlCommand through TaoCommand and hands it to Fill, NonQuery or
 * Update, which dispose it and clear its parameters. Each method comes in a connection form and a
 * transaction form. The transaction form takes its connection from the transaction, so the command
 * always runs inside it. Saves rely on SqlCommandBuilder, which needs the select to read a single
 * table that has a primary key or unique column.
 */
using System.Data;
using System.Data.SqlClient;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// Plain ADO.NET data access. A connection that is open stays open; table saves go through a
    /// SqlDataAdapter whose commands a SqlCommandBuilder derives from the select.
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// A null parameter array adds nothing. The caller's SqlParameter objects are attached to
        /// this command itself, which is why Fill and NonQuery clear them afterwards.
        /// </summary>
        static SqlCommand TaoCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection, transaction);
            command.CommandType = commandType;
            if (commandParameters != null)
                command.Parameters.AddRange(commandParameters);
            return command;
        }

        static DataSet Fill(SqlCommand command, string tableName)
        {
            DataSet ds = new DataSet();
            using (command)
            using (SqlDataAdapter da = new SqlDataAdapter(command))
            {
                // With no table name the adapter names the tables Table, Table1 and so on; with a
                // name, the first result set takes that name and later ones get 1, 2 appended.
                if (tableName == null) da.Fill(ds);
                else da.Fill(ds, tableName);
                // Clearing detaches the parameters so the same SqlParameter objects can be passed
                // to another command; a parameter cannot sit in two collections at once.
                command.Parameters.Clear();
            }
            return ds;
        }

        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Fill(TaoCommand(connection, null, commandType, commandText, commandParameters), null);
        }

        public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Fill(TaoCommand(transaction.Connection, transaction, commandType, commandText, commandParameters), null);
        }

        /// <summary>
        /// This form takes no parameters, so any values must already be in selectSql.
        /// </summary>
        public static DataSet ExecuteDataset(SqlConnection connection, string selectSql, string tableName)
        {
            return Fill(TaoCommand(connection, null, CommandType.Text, selectSql, null), tableName);
        }

        public static DataSet ExecuteDataset(SqlTransaction transaction, string selectSql, string tableName)
        {
            return Fill(TaoCommand(transaction.Connection, transaction, CommandType.Text, selectSql, null), tableName);
        }

        static int NonQuery(SqlCommand command)
        {
            using (command)
            {
                // The count is the number of rows affected as the server reports it, and it is -1
                // for statements that report none.
                int ret = command.ExecuteNonQuery();
                command.Parameters.Clear();
                return ret;
            }
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return NonQuery(TaoCommand(connection, null, commandType, commandText, commandParameters));
        }

        public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return NonQuery(TaoCommand(transaction.Connection, transaction, commandType, commandText, commandParameters));
        }

        /// <summary>
        /// Saves the first table's added, changed and deleted rows to the table the select reads.
        /// </summary>
        public static void UpdateDataSet(string selectSql, DataSet ds, SqlConnection connection)
        {
            // Only ds.Tables[0] is saved; any other tables in the set are ignored.
            Update(TaoCommand(connection, null, CommandType.Text, selectSql, null), ds.Tables[0], false);
        }

        public static void UpdateDataSet(string selectSql, string tableName, DataSet ds, SqlTransaction transaction)
        {
            // A tableName missing from the set yields a null table, which the adapter's Update
            // rejects with an exception.
            Update(TaoCommand(transaction.Connection, transaction, CommandType.Text, selectSql, null), ds.Tables[tableName], false);
        }

        /// <summary>
        /// As UpdateDataSet; each inserted row also receives the identity value the server gave it.
        /// </summary>
        public static void UpdateDataSetGetID(string selectSql, string tableName, DataSet ds, SqlTransaction transaction)
        {
            Update(TaoCommand(transaction.Connection, transaction, CommandType.Text, selectSql, null), ds.Tables[tableName], true);
        }

        /// <summary>
        /// The builder attaches to the adapter and derives the insert, update and delete commands
        /// from the select's schema when Update runs.
        /// </summary>
        static void Update(SqlCommand select, DataTable table, bool getID)
        {
            using (SqlDataAdapter da = new SqlDataAdapter(select))
            using (SqlCommandBuilder builder = new SqlCommandBuilder(da))
            {
                if (getID)
                {
                    DataTable schema = new DataTable();
                    // FillSchema with SchemaType.Source reads the column metadata, including
                    // AutoIncrement for identity columns, without reading any rows.
                    da.FillSchema(schema, SchemaType.Source);
                    foreach (DataColumn column in schema.Columns)
                    {
                        if (!column.AutoIncrement) continue;
                        // The identity comes back as the first record of the insert batch and is
                        // written into the row's column of the same name.
                        SqlCommand insert = builder.GetInsertCommand().Clone();
                        // The clone is given the select's connection and transaction explicitly,
                        // so the insert runs in the caller's transaction.
                        insert.Connection = select.Connection;
                        insert.Transaction = select.Transaction;
                        // Example: for an identity column ID the text ends with "; SELECT
                        // SCOPE_IDENTITY() AS [ID]". SCOPE_IDENTITY limits the value to this
                        // insert's scope, so inserts made by triggers do not change it.
                        insert.CommandText += "; SELECT SCOPE_IDENTITY() AS [" + column.ColumnName + "]";
                        insert.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                        da.InsertCommand = insert;
                        // Only the first identity column is used; a SQL Server table can have at
                        // most one.
                        break;
                    }
                }
                // Rows are sent according to their RowState. After success each row is accepted,
                // so calling again with the same table sends nothing.
                da.Update(table);
            }
        }
    }
}
