/*
 * Runs stored procedures over one static SqlConnection. GetConnection creates it from
 * clsAutoConfig on first use and reopens it whenever its state is Closed. Each query method builds
 * a new command through GetCommand and attaches the given parameters and optional transaction. It
 * then fills a DataTable or DataSet, runs a non-query, reads an @ID value or returns a scalar. The
 * connection is not closed anywhere here, and the last command built is kept in the static cmd
 * field, so all callers share both.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace AutoUpdater.DataAccess
{
    public class clsGenericDalAutoUpdate
    {
        /// <summary>
        /// Shared by every caller; GetTransaction begins its transaction on this same connection,
        /// and GetCommand reuses it.
        /// </summary>
        public static SqlConnection Con = null;
        public static SqlCommand cmd = null;
        public static void GetConnection()
        {
            if (Con == null)
            {
                String connectionString = clsAutoConfig.GetConnectionString();
                Con = new SqlConnection(connectionString);
            }

            if (Con.State == ConnectionState.Closed)
            {
                Con.Open();
            }
        }

        private static SqlCommand GetCommand()
        {
            GetConnection();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = Con;

            return cmd;
        }

        public static SqlTransaction GetTransaction()
        {
            GetConnection();

            SqlTransaction tran = Con.BeginTransaction();

            return tran;
        }

        /// <summary>
        /// Null and DBNull.Value both become DBNull.Value, so a null string or a null nullable date
        /// reaches SQL as NULL; any other value, including 0 or an empty string, passes unchanged.
        /// </summary>
        public static SqlParameter GetParameter(string parameterName, DbType dbType, Object val)
        {
            var parameter = new SqlParameter
            {
                ParameterName = parameterName,
                DbType = dbType
            }; if (val == null || val == DBNull.Value) parameter.Value = DBNull.Value;
            else parameter.Value = val;

            return parameter;
        }

        public static SqlParameter GetParameter(string parameterName, SqlDbType sqldbType, Object val)
        {
            var parameter = new SqlParameter
            {
                ParameterName = parameterName,
                SqlDbType = sqldbType
            }; if (val == null || val == DBNull.Value) parameter.Value = DBNull.Value;
            else parameter.Value = val;

            return parameter;
        }

        public static DataTable GetDataTable(string commandText, SqlParameter[] param, SqlTransaction transDb = null)
        {
            try
            {
                cmd = GetCommand();
                cmd.CommandText = commandText;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(param);

                // When the shared connection has a pending transaction, SqlClient requires every
                // command on it to carry that transaction, so callers inside one must pass it
                // here.
                if (transDb != null) cmd.Transaction = transDb;

                SqlDataAdapter da = new SqlDataAdapter(cmd);

                DataTable dt = new DataTable();

                da.Fill(dt);

                return dt;
            }
            catch (Exception ex)
            {
                // When the exception wraps another one, the inner exception is rethrown, so
                // callers see the underlying error rather than the wrapper.
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Unlike the other query methods, this one takes no transaction, so it fails while a
        /// transaction from GetTransaction is pending on the shared connection.
        /// </summary>
        public static DataSet GetDataSet(string commandText, SqlParameter[] param)
        {
            try
            {
                cmd = GetCommand();
                cmd.Parameters.AddRange(param);
                cmd.CommandText = commandText;
                cmd.CommandType = CommandType.StoredProcedure;
                SqlDataAdapter da = new SqlDataAdapter(cmd);

                DataSet ds = new DataSet();

                da.Fill(ds);

                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static int DataOperation(String commandText, SqlParameter[] param, SqlTransaction dbTrans = null)
        {
            try
            {
                cmd = GetCommand();
                cmd.CommandText = commandText;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(param);
                if (dbTrans != null) cmd.Transaction = dbTrans;

                // Holds the row count that SQL Server reports, which is -1 when the procedure sets
                // NOCOUNT on.
                int i = cmd.ExecuteNonQuery();

                return i;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        } 

        public static int DataOperationOut(String commandText, SqlParameter[] param, SqlTransaction dbTrans = null)
        {
            try
            {
                cmd = GetCommand();
                cmd.CommandText = commandText;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(param);
                if (dbTrans != null) cmd.Transaction = dbTrans;

                cmd.ExecuteNonQuery();
                // The caller's array must include a parameter named exactly @ID, marked as output
                // or input-output so the procedure can fill it. The lookup throws if that
                // parameter is absent, and Convert.ToInt32 throws if its value is DBNull.
                int id = Convert.ToInt32(cmd.Parameters["@ID"].Value);
                return id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static Object GetSingleValue(String commandText, SqlParameter[] Param, SqlTransaction transDb = null)
        {
            try
            {
                Object o = null;
                cmd = GetCommand();
                cmd.CommandText = commandText;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(Param);

                if (transDb != null) cmd.Transaction = transDb;

                // Yields the first column of the first row, or null when the procedure returns no
                // rows.
                o = cmd.ExecuteScalar();

                return o;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
         

    }
}
