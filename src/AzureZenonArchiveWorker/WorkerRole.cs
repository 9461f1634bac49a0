/*
 * Runs a cloud worker that pulls archive records from a Service Bus queue and inserts each one as
 * a row into a SQL table. Run reads three connection strings, creates the queue if it is absent,
 * then loops forever, receiving one message at a time. ProcessMessage deserializes each message
 * body, and ProcessSqlMessage writes it to a table whose name is built from the record's project
 * and archive names. A message is completed only after the insert returns, so a failed insert
 * leaves the message on the queue.
 */
namespace AzureZenonArchiveWorker
{
    using AzureServiceBusShared;
    using Microsoft.ServiceBus;
    using Microsoft.ServiceBus.Messaging;
    using Microsoft.Azure;
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.Net;
    using System.Data.SqlClient;
    using System.Linq;


    public class WorkerRole : Microsoft.WindowsAzure.ServiceRuntime.RoleEntryPoint
    {
        /// <summary>
        /// Run fills these fields before receiving anything, so ProcessSqlMessage can rely on
        /// _strSqlConnection being set.
        /// </summary>
        private string _strServiceBusConnection = string.Empty;
        private string _strSqlConnection = string.Empty;
        private string _strStorageConnection = string.Empty;


        public override bool OnStart()
        {
            // Raises the .NET per-host limit on concurrent outgoing HTTP connections above its
            // default of 2.
            ServicePointManager.DefaultConnectionLimit = 12;
            return base.OnStart();
        }

        public override void Run()
        {
            String strQueueName = "archivequeue";           // Queue name for receiving archive records

            Trace.TraceInformation("AzureZenonArchiveWorker - Reading configuration setting values...");

            // Read configurations
            _strServiceBusConnection = CloudConfigurationManager.GetSetting("Zenon.ArchiveServiceBus.ConnectionString"); 
            _strSqlConnection = CloudConfigurationManager.GetSetting("Zenon.ArchiveSQLServer.ConnectionString");
            _strStorageConnection = CloudConfigurationManager.GetSetting("Zenon.ArchiveStorage.ConnectionString");

            // All three settings must be non-empty. Returning from Run ends the worker, and the
            // role host then recycles the instance.
            if (string.IsNullOrEmpty(_strServiceBusConnection) || string.IsNullOrEmpty(_strSqlConnection) || string.IsNullOrEmpty(_strStorageConnection))
            {
                Trace.TraceError("Invalid configuration - missing service bus, azure storage or sql connection string!");
                return;
            }

            // Create service bus namespace manager to create queues, topics and receivers
            var namespaceManager = NamespaceManager.CreateFromConnectionString(_strServiceBusConnection);

            // Create queue for receiving Zenon Archive records
            if (!namespaceManager.QueueExists(strQueueName))
            {
                try
                {
                    // The broker drops any message whose MessageId repeats within 24 hours, and
                    // unreceived messages expire after 24 hours. AutoDeleteOnIdle at MaxValue
                    // keeps an idle queue from being deleted.
                    var queueDescription = new QueueDescription(strQueueName)
                    {
                        AutoDeleteOnIdle = TimeSpan.MaxValue,
                        RequiresDuplicateDetection = true,
                        DuplicateDetectionHistoryTimeWindow = TimeSpan.FromHours(24),
                        DefaultMessageTimeToLive = TimeSpan.FromHours(24)
                    };
                    namespaceManager.CreateQueue(queueDescription);
                }
                catch (Exception ex)
                {
                    // Without the queue the worker cannot receive, so Run returns here as well.
                    Trace.TraceError("Failed creating queue for archive receive messages: {0}\r\n{1}", ex.Message, ex.ToString());
                    return;
                }
            }

            // Create queue client for receiving messages
            var zenonArchiveReceiveClient = QueueClient.CreateFromConnectionString(_strServiceBusConnection, strQueueName);
            Trace.TraceInformation("Starting wait loop...");
            while (true)
            {
                try
                {
                    // Receive the message
                    Trace.TraceInformation("Try receiving message...");
                    // A closed client cannot receive, so it is replaced by a fresh client for the
                    // same queue.
                    if (zenonArchiveReceiveClient.IsClosed)
                    {
                        Trace.TraceInformation("Re-opening queue since it was closed!");
                        zenonArchiveReceiveClient = QueueClient.CreateFromConnectionString(_strServiceBusConnection, strQueueName);
                    }

                    // Waits at most one second and returns null if nothing arrives, so an idle
                    // worker polls about once per second.
                    var brokeredMessage = zenonArchiveReceiveClient.Receive(TimeSpan.FromSeconds(1));
                    if (brokeredMessage != null)
                    {
                        Trace.TraceInformation("Message received successfully! Start processing Message...");
                        ProcessMessage(brokeredMessage);
                        // The client uses the default PeekLock mode. If ProcessMessage throws,
                        // this Complete is skipped, and the message can be received again once its
                        // lock expires.
                        brokeredMessage.Complete();
                        Trace.TraceInformation("Successfully processed message!");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues, so one failing message does not
                    // stop the worker.
                    Trace.TraceError("Exception receiving or processing message: {0}\r\n{1}!", ex.Message, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Processes a single message received from the Service Bus queue
        /// </summary>
        /// <param name="msg">Service Bus Message received from the Service Bus queue</param>        
        private void ProcessMessage(BrokeredMessage msg)
        {
            // Deserializes the body with the DataContractSerializer by default. A body of another
            // type makes this call fail before any SQL work happens.
            ArchiveMessage archiveRecord = msg.GetBody<ArchiveMessage>();

            Trace.TraceInformation("Writing data to SQL Database...");
            ProcessSqlMessage(archiveRecord);
            Trace.TraceInformation("Data written to SQL Database!");
        }

        /// <summary>
        /// Processes a single Azure Archive Record to SQL Database
        /// </summary>
        /// <param name="archiveRecord">Azure Archive Record to process</param>        
        private void ProcessSqlMessage(ArchiveMessage archiveRecord)
        {
            // The table name is project, underscore, then archive name. For example, project "P1"
            // and archive "AB" give [P1_AB]. Only the two names go into the SQL text; the row
            // values travel as typed parameters.
            SqlCommand sqlCommand = new SqlCommand("INSERT INTO [" + EscapeIdentifier(archiveRecord.strArvProject) + "_" + EscapeIdentifier(archiveRecord.strArvName) + "] ([VARIABLE],[CALCULATION],[TIMESTAMP_S],[TIMESTAMP_MS],[VALUE],[STATUS],[GUID],[STRVALUE]) " +
                                                   "VALUES(@variable,@calculation,@timestamp_s,@timestamp_ms,@value,@status,@guid,@strvalue)");
       
            // Setup parameters
            sqlCommand.Parameters.Add("@variable", SqlDbType.Int);
            sqlCommand.Parameters.Add("@calculation", SqlDbType.Int);
            sqlCommand.Parameters.Add("@timestamp_s", SqlDbType.Int);
            sqlCommand.Parameters.Add("@timestamp_ms", SqlDbType.Int);
            sqlCommand.Parameters.Add("@value", SqlDbType.Float);
            sqlCommand.Parameters.Add("@status", SqlDbType.Int);
            // 36 characters fits a GUID in its hyphenated text form.
            sqlCommand.Parameters.Add("@guid", SqlDbType.VarChar, 36);
            sqlCommand.Parameters.Add("@strvalue", SqlDbType.VarChar, 255);
  
            // A connection is opened for each message and disposed by the using block when the
            // insert finishes or throws.
            using (SqlConnection sqlConnection = new SqlConnection(_strSqlConnection))
            {
                sqlConnection.Open();
                sqlCommand.Connection = sqlConnection;

                // Set parameter values
                sqlCommand.Parameters["@variable"].Value = archiveRecord.nVarID;
                sqlCommand.Parameters["@calculation"].Value = archiveRecord.nCalc;
                sqlCommand.Parameters["@timestamp_s"].Value = archiveRecord.nTime_s;
                sqlCommand.Parameters["@timestamp_ms"].Value = archiveRecord.nTime_milli;
                sqlCommand.Parameters["@value"].Value = archiveRecord.fValue;
                sqlCommand.Parameters["@status"].Value = archiveRecord.nStatus;
                // The @guid column receives strVarProject.
                sqlCommand.Parameters["@guid"].Value = archiveRecord.strVarProject;
                // When bValueIsString is false, STRVALUE is stored as SQL NULL and strValue is
                // ignored.
                if (archiveRecord.bValueIsString)
                {
                    // Write string value
                    sqlCommand.Parameters["@strvalue"].Value = archiveRecord.strValue;
                }
                else
                {
                    // Write DBNull string value
                    sqlCommand.Parameters["@strvalue"].Value = DBNull.Value;
                }

                // Insert data to DB
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Escapes a value for use inside a bracketed SQL identifier
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            // Doubling each "]" keeps the name inside its brackets, so "A]B" becomes "A]]B". A
            // null name stays null, and string concatenation turns it into an empty string, so a
            // null project gives [_AB].
            return name == null ? null : name.Replace("]", "]]");
        }

        public override void OnStop()
        {
            // Delegates to the base class without extra shutdown work.
            base.OnStop();
        }
    }
}
