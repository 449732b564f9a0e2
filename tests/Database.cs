using Npgsql;
using System;
using System.Configuration;
using Xunit;

// The tests share one database and the log file, so none of them runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMSScheduler.Tests
{
    /// <summary>Sets up and reads the tables of Schema.sql; values are passed as @p0, @p1, ...</summary>
    static class Database
    {
        public static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["SMSScheduler"].ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                con.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Empties the tables and adds one gateway with id 1.</summary>
        public static void Reset(string url, string remark, string parameters)
        {
            Scalar("TRUNCATE Event_Transaction, Alert_Tray, SMS_Gateway_Settings RESTART IDENTITY");
            Scalar("INSERT INTO SMS_Gateway_Settings (URL, Remark, Parameters) VALUES (@p0, @p1, @p2)", url, remark, parameters);
        }

        /// <summary>Queues a pending SMS through gateway 1 and returns its Transaction_Id.</summary>
        public static int Queue(int trayId, string to, string message, DateTime? scheduleDate, DateTime creationDate)
        {
            return (int)Scalar("INSERT INTO Event_Transaction (TrayId, Gateway_Id, Alert_To, Message, Schedule_Date, Creation_Date) " +
                               "VALUES (@p0, 1, @p1, @p2, @p3, @p4) RETURNING Transaction_Id", trayId, to, message, scheduleDate, creationDate);
        }

        /// <summary>Status and Status_Remark of a transaction, as "status|remark" ("|" while pending).</summary>
        public static string Outcome(int transactionId)
        {
            return (string)Scalar("SELECT COALESCE(Status::text, '') || '|' || COALESCE(Status_Remark, '') FROM Event_Transaction WHERE Transaction_Id = @p0", transactionId);
        }
    }
}
