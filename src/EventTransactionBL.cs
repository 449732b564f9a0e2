/*
 * Reads the SMS transactions that have no status yet, together with their gateway's URL,
 * credentials and parameter template, and writes each send's outcome back to Event_Transaction and
 * Alert_Tray. Each pending row carries the Transaction_Id and TrayId that the two update methods
 * take as keys. Every call opens and disposes its own connection, so the methods share no state
 * beyond the configured connection string.
 */
using Npgsql;
using System.Configuration;
using System.Data;

namespace BusinessLogicLayer
{
    /// <summary>
    /// Reads the pending SMS rows and stores the outcome of each send, on the PostgreSQL database
    /// named by the "SMSScheduler" connection string (see Schema.sql).
    /// </summary>
    public class EventTransactionBL
    {
        private static string ConnectionString
        {
            // The lookup runs on every access. If no "SMSScheduler" entry exists, the indexer
            // returns null and reading ConnectionString throws.
            get { return ConfigurationManager.ConnectionStrings["SMSScheduler"].ConnectionString; }
        }

        /// <summary>
        /// One row per transaction without a status, in transaction order, with its gateway settings.
        /// </summary>
        public DataSet GetPendingSMS()
        {
            DataSet ds = new DataSet();
            using (NpgsqlConnection con = new NpgsqlConnection(ConnectionString))
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(
                "SELECT t.Transaction_Id, t.TrayId, t.Schedule_Date, t.Creation_Date, t.Alert_To, t.Message, t.GUID, t.SMSTemplate_Id, " +
                "g.URL, g.User_Name, g.Password, g.Remark, g.Parameters " +
                "FROM Event_Transaction t JOIN SMS_Gateway_Settings g ON g.Gateway_Id = t.Gateway_Id " +
                "WHERE t.Status IS NULL ORDER BY t.Transaction_Id", con))
            {
                // Fill opens the still-closed connection for the query and closes it again,
                // putting the rows into one table of the DataSet.
                da.Fill(ds);
            }
            return ds;
        }

        public void UpdateTransaction(int transactionId, int status, string remark)
        {
            Execute("UPDATE Event_Transaction SET Status = @status, Status_Remark = @remark WHERE Transaction_Id = @id",
                    new NpgsqlParameter("id", transactionId), new NpgsqlParameter("status", status), new NpgsqlParameter("remark", remark));
        }

        public void UpdateAlertTray(int trayId, int status, int smsStatus, string remark)
        {
            Execute("UPDATE Alert_Tray SET Status = @status, SMS_Status = @smsStatus, Remark = @remark WHERE TrayId = @id",
                    new NpgsqlParameter("id", trayId), new NpgsqlParameter("status", status),
                    new NpgsqlParameter("smsStatus", smsStatus), new NpgsqlParameter("remark", remark));
        }

        private static void Execute(string sql, params NpgsqlParameter[] parameters)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
            {
                cmd.Parameters.AddRange(parameters);
                con.Open();
                // The affected-row count is discarded, so a key that matches no row changes
                // nothing and raises no error.
                cmd.ExecuteNonQuery();
            }
        }
    }
}
