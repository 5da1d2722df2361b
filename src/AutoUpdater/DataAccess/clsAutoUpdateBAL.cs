/*
 * Maps an auto-update record onto the SP_AUTO_UPDATE stored procedure. clsAutoUpdateModel holds
 * the values, and clsAutoUpdateBAL turns them into ten SqlParameters. It then passes them to
 * clsGenericDalAutoUpdate to fill a DataTable or DataSet or to run a non-query. Every call sends
 * all ten parameters, so callers set SP_STATUS (Program uses GET_CONFIG) plus whatever fields that
 * operation needs.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace AutoUpdater.DataAccess
{
    public class clsAutoUpdateModel
    {
        //Parameters
        public string SP_STATUS { get; set; }

        public int id { get; set; }

        public string Filepath { get; set; }

        public string FileType { get; set; }

        public string Filename { get; set; }

        public long ExeId { get; set; }

        public long DbId { get; set; }

        public string Version { get; set; }

        public DateTime? SyncDate { get; set; }

        public bool IsActive { get; set; }

    }

    public class clsAutoUpdateBAL : clsAutoUpdateModel
    {
        /// <summary>
        /// The array size must equal the number of assignments below, so adding an eleventh
        /// parameter without enlarging it throws IndexOutOfRangeException. Unset strings and a null
        /// SyncDate go as DBNull, but unset numbers go as 0 and IsActive goes as false.
        /// </summary>
        private SqlParameter[] GetParameter(clsAutoUpdateBAL Prop)
        {
            SqlParameter[] sqlParam = new SqlParameter[10];
            int i = 0;

            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("SP_STATUS", DbType.String, Prop.SP_STATUS);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("id", DbType.Int32, Prop.id);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("Filepath", DbType.String, Prop.Filepath);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("FileType", DbType.String, Prop.FileType);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("Filename", DbType.String, Prop.Filename);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("ExeId", DbType.Int64, Prop.ExeId);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("DbId", DbType.Int64, Prop.DbId);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("Version", DbType.String, Prop.Version);
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("SyncDate", DbType.DateTime, Prop.SyncDate);           
            sqlParam[i++] = clsGenericDalAutoUpdate.GetParameter("IsActive", DbType.Boolean, Prop.IsActive);

            return sqlParam;
        }

        /// <summary>
        /// These methods read from the Prop argument, not from this object; Program passes the same
        /// object as both.
        /// </summary>
        public DataTable GetDataTable(clsAutoUpdateBAL Prop)
        {
            return clsGenericDalAutoUpdate.GetDataTable("SP_AUTO_UPDATE", GetParameter(Prop));
        }

        public DataSet GetDataSet(clsAutoUpdateBAL Prop)
        {
            return clsGenericDalAutoUpdate.GetDataSet("SP_AUTO_UPDATE", GetParameter(Prop));
        }

        public int DataOpration(clsAutoUpdateBAL Prop)
        {
            return clsGenericDalAutoUpdate.DataOperation("SP_AUTO_UPDATE", GetParameter(Prop));
        }

    }
}
