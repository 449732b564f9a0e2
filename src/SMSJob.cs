/*
 * Each Quartz firing reads the pending SMS rows, sends each one through
 * SMSUtilities.InvokeSMSAlert and writes the outcome to its transaction: 1 when the gateway reply
 * looks successful, 2 on failure, and -99 for unscheduled tray rows older than two days. Rows with
 * a tray id get their alert tray updated before sending, and rows with a schedule date go out only
 * once that date is reached. A failing row is logged and recorded without stopping the rest, while
 * a failing fetch is only logged.
 */
using Quartz;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Threading.Tasks;


namespace SMSScheduler
{
    /// <summary>
    /// Quartz will not start another run of this job while one is still working, so a pass longer
    /// than the 10-second interval delays the next firing rather than running beside it.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SMSJob : IJob
    {
        /// <summary>
        /// Runs synchronously and returns a completed task; exceptions from fetching and sending
        /// are caught inside, so they do not reach Quartz.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            SMSUtilities.WriteToFile("SMS Sending Start  ------->");
            BusinessLogicLayer.EventTransactionBL objBL = new BusinessLogicLayer.EventTransactionBL();
            DataSet dsPendingSMS = new DataSet();
            try
            {
                // Only the first table of the returned set is read. If the fetch fails or the set
                // has no table, the outer catch logs it and this run ends until the next trigger.
                dsPendingSMS = objBL.GetPendingSMS();
                foreach (DataRow drRow in dsPendingSMS.Tables[0].Rows)
                {
                    // Per-row try: an error from a conversion, a tray update or the send marks
                    // only this transaction with status 2, and the loop moves on.
                    try
                    {
                        // A null TrayId throws here, because DBNull cannot become an int, and
                        // lands in the row catch. A zero TrayId means no alert tray: the message
                        // is sent at once with no schedule or age check.
                        if (Convert.ToInt32(drRow["TrayId"]) != 0)
                        {
                            // Tray rows fork on Schedule_Date: with a date, sending waits for that
                            // time; without one, the row is judged by its age.
                            if (drRow["Schedule_Date"] != DBNull.Value)
                            {
                                //Updating Alert Tray Status
                                objBL.UpdateAlertTray(Convert.ToInt32(drRow["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                //Check Schedule_Date
                                DateTime schedule_Date = Convert.ToDateTime(drRow["Schedule_Date"]);
                                // A date still in the future sends nothing and writes no
                                // transaction status, although the tray update above has already
                                // run.
                                if (schedule_Date <= DateTime.Now)
                                {
                                    // Invoke SMS Alert
                                    String clientMessage = SMSUtilities.InvokeSMSAlert(drRow["URL"].ToString().Trim(), drRow["User_Name"].ToString().Trim(),
                                                                                       drRow["Password"].ToString().Trim(), drRow["Alert_To"].ToString().Trim(), drRow["Message"].ToString().Trim(), drRow["Remark"].ToString().Trim(), drRow["Parameters"].ToString().Trim(),
                                                                                       Convert.ToInt32(drRow["TrayId"]), drRow["GUID"].ToString(), drRow["SMSTemplate_Id"].ToString());
                                    // Success is a case-sensitive substring test on the reply, so
                                    // "Success" would not match. An empty reply, which
                                    // InvokeSMSAlert returns after any error, fails the test; a
                                    // null reply throws and is recorded through the row catch.
                                    if (clientMessage.Contains("MessageSent") || clientMessage.Contains("success"))
                                    {
                                        objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 1, "Sms Send Successfully");//1 means successfully sent
                                    }
                                    else
                                    {
                                        SMSUtilities.WriteToFile("Issue in sms Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "ClientMessage------->" + clientMessage);
                                        objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 2, clientMessage);//2 means Exception
                                    }
                                }
                            }
                            else
                            {
                                // A null Creation_Date throws InvalidCastException here and is
                                // recorded as status 2 by the row catch.
                                DateTime creationdate = Convert.ToDateTime(drRow["Creation_Date"]);
                                SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "Creation_Date------->" + creationdate);
                                // The cut-off is exactly two days before now, time of day
                                // included: a row created three days ago gets -99 and is not sent,
                                // while one created a day ago is sent.
                                if (creationdate <= DateTime.Now.AddDays(-2))
                                {
                                    SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "Creation_Date------->" + creationdate);
                                    objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), -99, "2 days before Old Data status changed");
                                    // Only this stale row is skipped; the loop goes on to the next.
                                    continue;
                                }

                                objBL.UpdateAlertTray(Convert.ToInt32(drRow["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                // Invoke SMS Alert
                                String clientMessage = SMSUtilities.InvokeSMSAlert(drRow["URL"].ToString().Trim(), drRow["User_Name"].ToString().Trim(),
                                                                                   drRow["Password"].ToString().Trim(), drRow["Alert_To"].ToString().Trim(), drRow["Message"].ToString().Trim(), drRow["Remark"].ToString().Trim(), drRow["Parameters"].ToString().Trim(),
                                                                                   Convert.ToInt32(drRow["TrayId"]), drRow["GUID"].ToString(), drRow["SMSTemplate_Id"].ToString());
                                if (clientMessage.Contains("MessageSent") || clientMessage.Contains("success"))
                                {
                                    objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 1, "Sms Send Successfully");//1 means successfully sent
                                }
                                else
                                {
                                    SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "ClientMessage------->" + clientMessage);
                                    objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 2, clientMessage);//2 means Exception
                                }
                            }
                        }
                        else
                        {
                            String clientMessage = SMSUtilities.InvokeSMSAlert(drRow["URL"].ToString().Trim(), drRow["User_Name"].ToString().Trim(),
                                                                              drRow["Password"].ToString().Trim(), drRow["Alert_To"].ToString().Trim(), drRow["Message"].ToString().Trim(), drRow["Remark"].ToString().Trim(), drRow["Parameters"].ToString().Trim(),
                                                                              Convert.ToInt32(drRow["TrayId"]), drRow["GUID"].ToString(), drRow["SMSTemplate_Id"].ToString());
                            if (clientMessage.Contains("MessageSent") || clientMessage.Contains("success"))
                            {
                                objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 1, "Sms Send Successfully");//1 means successfully sent
                            }
                            else
                            {
                                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "ClientMessage------->" + clientMessage);
                                // Unlike the tray branches, the gateway reply goes only to the
                                // log, and the transaction gets a fixed text.
                                objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 2, "SMS not sent. Please check SMS database for error.");//2 means Exception
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // If Transaction_Id itself cannot be converted, this line throws out of
                        // the row catch into the outer catch, and the remaining rows of this run
                        // are skipped.
                        SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(drRow["Transaction_Id"]) + "ClientMessage------->" + ex.Message);
                        objBL.UpdateTransaction(Convert.ToInt32(drRow["Transaction_Id"]), 2, ex.Message);//2 means Exception
                    }
                }
            }
            catch (Exception ex1)
            {
                // Reached when fetching fails or an exception escapes the row catch; nothing is
                // written to the database here.
                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + 0 + "ClientMessage------->" + ex1.Message);
                SMSUtilities.WriteToFile("Issue in SMS Job -------> " + ex1.Message);
            }
            return Task.CompletedTask;
        }
    }
}
