/*
 * Hosts a WCF service that runs SQL statements against ODBC data sources for remote callers.
 * Callers reach it through an Azure Service Bus relay endpoint and a direct net.tcp endpoint.
 * ServerBus, a Windows service base, holds the relay namespace, shared-access key and binding
 * limits. Once those are set, Initiliaze builds the ServiceHost with both endpoints, Open starts
 * listening, and Close or Dispose stop it. Calls are served by instances of the nested command
 * class, which open an OdbcConnection per call and return a DataSet, row count, identity string or
 * schema table. The static CommandTimeout, copied from bindingTimeOut in Initiliaze, is the only
 * state shared between host and handlers, and every database failure is logged to the Windows
 * event log and rethrown with only its message.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using Microsoft.ServiceBus;
using System.ServiceProcess;
using System.Diagnostics;

namespace ZENTAVIO.Azure.ServiceBusServer
{
    /// <summary>
    /// Operation contract shared by the relay and direct endpoints; only the members declared here
    /// are callable remotely, so the two-argument overloads in the command class are not reachable
    /// by clients.
    /// </summary>
    [ServiceContract(Name = "IServiceBusContract", Namespace = "http://samples.microsoft.com/ServiceModel/Relay/")]
    public interface IServiceBusContract
    {
        [OperationContract]
        DataSet ExecuteQuery(string connectionStr, string SqlStatement, int timeout);

        [OperationContract]
        int ExecuteNonQuery(string connectionStr, string SqlStatement, int timeout);

        [OperationContract]
        DataSet ExecuteBulkUpdate(string connectionStr, string SqlStatement, int timeout);

        /// <summary>
        /// Update-or-insert with no external field, where the inserted identity is always
        /// requested.
        /// </summary>
        [OperationContract]
        string executeUpdateOrInsert(string connectionStr, string SelectStatement, string updateStatement, string insertStatment, int timeout);

        /// <summary>
        /// externalField names a column read from the select's first row and substituted into the
        /// update text; returnIdentity decides whether the insert also fetches SCOPE_IDENTITY.
        /// </summary>
        [OperationContract]
        string executeGenericUpdateOrInsert(string connectionStr, string SelectStatement, string updateStatement, string insertStatment, string externalField, int timeout, bool returnIdentity);

        [OperationContract]
        string executeUpdateOrInsertCData(string connectionStr, string selectStatement, string updateStatement, string insertStatement, string externalField, int timeout);

        /// <summary>
        /// An empty collectionName returns the list of metadata collections, while a non-empty
        /// filter narrows the named collection.
        /// </summary>
        [OperationContract]
        DataTable getSchema(String connectionStr, string collectionName, String[] filter);

        [OperationContract]
        String getCurrentVersion();
    }

    public class ServerBus : System.ServiceProcess.ServiceBase, IDisposable
    {
        /// <summary>
        /// Static, so every command instance sees the value set by the most recent Initiliaze call,
        /// and it stays 0 until then. It is the command timeout of the two-argument overloads and
        /// the connection timeout in getSchema.
        /// </summary>
        public static int CommandTimeout { get; set; }
        public ServiceHost ServiceHost { get; set; }
        public string ServiceNamespace { get; set; }
        /// <summary>
        /// Write-only from outside the class; it is read only to build the shared-access-signature
        /// token providers in Initiliaze.
        /// </summary>
        public string SasKey { private get; set; }
        /// <summary>
        /// This is the maximum size of the BufferManager's buffer pool (in bytes).
        /// </summary>
        public long MaxBufferPoolSize { get; set; }

        /// <summary>
        /// This is the maximum size of any single buffer (in bytes).
        /// </summary>
        public int MaxBufferSize { get; set; }

        /// <summary>
        /// This is the maximum size of the messages you can receive.
        /// </summary>
        public long MaxReceivedMessageSize { get; set; }
        //This represents a subpath to the larger URI.
        public string UriServicePath { get; set; }
        /// <summary>
        /// Address of the direct endpoint; the host's only base address uses the sb scheme, so this
        /// needs to be an absolute net.tcp URI rather than a relative path.
        /// </summary>
        public string nettcpEndpoint { get; set; }
        // Refelects the value of the timeout in the binding of both the relay and the direct binding
        public int bindingTimeOut { get; set; }
        /// <summary>
        /// Returned unchanged by getCurrentVersion so callers can tell which server build they
        /// reached.
        /// </summary>
        private static string mCurrentVersion = "10.0.49.74";
        // Logging source the the windows event for serive
        private static String mLoggingSource = "ZENTAVIOAzureServiceBus";

        private EventLog myLogger = new EventLog();
        
        // Define the Scheme that will be used for the service
        static String uriScheme = "sb";
 
        /// <summary>
        /// Sets binding defaults that hold unless a caller changes the properties before
        /// Initiliaze; bindingTimeOut is in seconds, so 60 gives one-minute send and receive
        /// timeouts.
        /// </summary>
        public ServerBus()
        {

            MaxBufferPoolSize = 512 * 1024; // 512 KB
            MaxBufferSize = int.MaxValue; // 2 GB, this memory is reserved right away
            MaxReceivedMessageSize = int.MaxValue; // 2 GB
            bindingTimeOut = 60;

            // WriteEntry on this logger needs the source set first.
            myLogger.Source = ServerBus.mLoggingSource;
        }

        /**
         * Contructor to initialize the value 
         */
        public ServerBus(string serviceNameSpace, string sasKey) : this()
        {
            // Only stores the values; nothing is contacted until Initiliaze and Open are called.
            this.ServiceNamespace = serviceNameSpace;
            this.SasKey = sasKey;
         }

        /**
         * This initializes the webservices and declares the service in the Asure Service Bus
         */
        public void Initiliaze()
        {
            // Declare the Endpoint in azure
            var relayCredentials = new TransportClientEndpointBehavior();
            // A process-wide static setting: AutoDetect lets the relay client choose between TCP
            // and HTTP connectivity for every relay listener in the process.
            ServiceBusEnvironment.SystemConnectivity.Mode = ConnectivityMode.AutoDetect;
            relayCredentials.TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider("RootManageSharedAccessKey", SasKey);
            
            // Create the service host reading the configuration
            // Declare the Azure service endoing
            Uri serviceUri = ServiceBusEnvironment.CreateServiceUri(uriScheme,
                                                                    ServiceNamespace,
                                                                    UriServicePath);
            //Create the service host
            ServiceHost = new ServiceHost(typeof(ZentavioServiceBusCommand), serviceUri);

            // Bind the endoing for the local one
            // Prepare parameter to be use 
            var nettcpBinding = new NetTcpBinding();
            nettcpBinding.MaxBufferPoolSize = MaxBufferPoolSize;
            nettcpBinding.MaxBufferSize = MaxBufferSize;
            nettcpBinding.MaxReceivedMessageSize = MaxReceivedMessageSize;
            // bindingTimeOut is whole seconds: with 45 the TimeSpan is 00:00:45, used for send and
            // receive, while open and close use fixed 30 and 10 seconds.
            TimeSpan timeSpan = new TimeSpan(0, 0, bindingTimeOut);
            nettcpBinding.OpenTimeout = new TimeSpan(0, 0, 30);
            nettcpBinding.CloseTimeout = new TimeSpan(0, 0, 10);
            nettcpBinding.SendTimeout = timeSpan;
            nettcpBinding.ReceiveTimeout = timeSpan;
            // Direct endpoint, listening without the relay at nettcpEndpoint with the same size
            // limits as the relay binding.
            ServiceHost.AddServiceEndpoint(typeof(IServiceBusContract), nettcpBinding, nettcpEndpoint);

            // Setup the service endpoint 
            var netTcpRelayBinding = new NetTcpRelayBinding();
            netTcpRelayBinding.MaxBufferPoolSize = MaxBufferPoolSize;
            netTcpRelayBinding.MaxBufferSize = MaxBufferSize;
            netTcpRelayBinding.MaxReceivedMessageSize = MaxReceivedMessageSize;
            // The relay binding gets the same limits and timeouts as the direct one, so a call
            // behaves alike on either path.
            TimeSpan timeSpanRelay = new TimeSpan(0, 0, bindingTimeOut);
            netTcpRelayBinding.OpenTimeout = new TimeSpan(0, 0, 30);
            netTcpRelayBinding.CloseTimeout = new TimeSpan(0, 0, 10);
            netTcpRelayBinding.SendTimeout = timeSpanRelay;
            netTcpRelayBinding.ReceiveTimeout = timeSpanRelay;
            // Save a copy for ExecuteQuery user view
            CommandTimeout = bindingTimeOut;

            //Register server login credentials
            ServiceHost.AddServiceEndpoint(typeof(IServiceBusContract), netTcpRelayBinding, ServiceBusEnvironment.CreateServiceUri(uriScheme, ServiceNamespace, UriServicePath))
                   .Behaviors.Add(new TransportClientEndpointBehavior
                   {
                       TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider("RootManageSharedAccessKey", SasKey)
        });

            // Removing before adding is needed because the behavior collection is keyed by type
            // and rejects a second ServiceDebugBehavior; the new one puts exception details in
            // faults, so ThrowsException's message reaches the caller.
            ServiceHost.Description.Behaviors.Remove(typeof(ServiceDebugBehavior));
            ServiceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
        }
        /**
         * This opens the service host
         */
        public void Open()
        {
            // Throws NullReferenceException if Initiliaze has not run first, since ServiceHost is
            // only created there.
            ServiceHost.Open();
        }
        /**
         * This closes the service host
         */
        public void Close()
        {
            // Guards the case where Initiliaze never ran, so Dispose also works on an
            // uninitialised instance.
            if (ServiceHost != null)
            {                 
                ServiceHost.Close(); 
            }
        }

        public void Dispose()
        {
            Close();
            // Releases the ServiceBase component only after the host has stopped listening.
            base.Dispose();
        }

        /// <summary>
        /// Service implementation instantiated by WCF; because it implements IDisposable, WCF
        /// disposes each instance when it releases it.
        /// </summary>
        [ServiceBehavior(Name = "ZentavioServiceBusCommand", Namespace = "http://samples.microsoft.com/ServiceModel/Relay/")]
        private class ZentavioServiceBusCommand : IServiceBusContract, IDisposable
        {
            private EventLog myLogger;
      
            /// <summary>
            /// Holds the DataSet last returned by ExecuteQuery or ExecuteBulkUpdate so Dispose can
            /// clear it; each such call replaces it.
            /// </summary>
            private DataSet resultSet = null;
            
            public ZentavioServiceBusCommand()
            {
                myLogger = new EventLog();
                myLogger.Source = ServerBus.mLoggingSource;
            }

            /// <summary>
            /// Not part of the contract; it falls back to the static timeout copied in Initiliaze.
            /// </summary>
            public int ExecuteNonQuery(string connectionStr, string SqlStatement)
            {
                return ExecuteNonQuery(connectionStr, SqlStatement, ServerBus.CommandTimeout);
            }
            
            // This Method is used to update or insert a value in the Odbc Database 
            public int ExecuteNonQuery(string connectionStr, string SqlStatement, int timeout)
            {
                // Returned only when the statement succeeds, so it carries whatever count the
                // driver reports; on failure ThrowsException always throws and this return is not
                // reached.
                int noAffecteRow = -1;
                try
                {
                    using (IDbConnection sqlConnection = new OdbcConnection(connectionStr))
                    {
                        using (IDbCommand sqlCommand = sqlConnection.CreateCommand())
                        {
                            sqlCommand.CommandTimeout = timeout;
                            sqlCommand.CommandText = SqlStatement;
                            // Opened only after the command is configured; the using blocks close
                            // the connection even if ExecuteNonQuery throws.
                            sqlConnection.Open();
                            noAffecteRow = sqlCommand.ExecuteNonQuery();
                            sqlConnection.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    string infoData = string.Format("SQl Statement {0},\n\n", SqlStatement);
                    ThrowsException(e, infoData);
                }
                return noAffecteRow;
            }

            public DataSet ExecuteQuery(string connectionStr, string SqlStatement)
            {
                return ExecuteQuery(connectionStr, SqlStatement, ServerBus.CommandTimeout);
            }

            /// <summary>
            /// Fill opens and closes the connection itself, so no explicit Open is needed; each
            /// result set of the statement becomes a table in the DataSet.
            /// </summary>
            public DataSet ExecuteQuery(string connectionStr, string SqlStatement, int timeout)
            {
                resultSet = new DataSet();
                try
                {
                    using (OdbcConnection ODBCConnection = new OdbcConnection(connectionStr))
                    {
                        using (OdbcCommand ODBCCommand = new OdbcCommand(SqlStatement, ODBCConnection))
                        {
                            ODBCCommand.CommandTimeout = timeout;
                            using (OdbcDataAdapter ODBCDataAdapter = new OdbcDataAdapter(ODBCCommand))
                            {
                                ODBCDataAdapter.Fill(resultSet);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string infoData = string.Format("SQl Statement {0},\n\n", SqlStatement);
                    ThrowsException(e, infoData);
                }
                return resultSet;
            }

            // Execute a bulk insert Update for in One bloc of a collection of data
            public DataSet ExecuteBulkUpdate(string connectionStr, string SqlStatement)
            {
                return ExecuteBulkUpdate(connectionStr, SqlStatement, ServerBus.CommandTimeout);
            }

            /// <summary>
            /// Same path as ExecuteQuery, except ConnectionTimeout also receives the value, so the
            /// seconds limit applies both to connecting and to the command.
            /// </summary>
            public DataSet ExecuteBulkUpdate(string connectionStr, string SqlStatement, int timeout)
            {

                resultSet = new DataSet();
                try
                {
                    using (OdbcConnection ODBCConnection = new OdbcConnection(connectionStr))
                    {
                        ODBCConnection.ConnectionTimeout = timeout;
                        using (OdbcCommand ODBCCommand = new OdbcCommand(SqlStatement, ODBCConnection))
                        {
                            ODBCCommand.CommandTimeout = timeout;
                            using (OdbcDataAdapter ODBCDataAdapter = new OdbcDataAdapter(ODBCCommand))
                            {
                                ODBCDataAdapter.Fill(resultSet);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string infoData = string.Format("SQl Statement {0},\n\n", SqlStatement);
                    ThrowsException(e, infoData);
                }
                return resultSet;
            }

            /// <summary>
            /// An empty externalField means the update text is sent without substitution.
            /// </summary>
            public string executeUpdateOrInsert(string connectionStr, string selectStatement, string updateStatement, string insertStatement, int timeout)
            {
                // test with no externalField
                return internalExecuteUpdateOrInsert(connectionStr, selectStatement, updateStatement, insertStatement,"",timeout, true);
            }

            public string executeGenericUpdateOrInsert(string connectionStr, string selectStatement, string updateStatement, string insertStatement, string externalField, int timeout, bool returnIdentity)
            {
                return internalExecuteUpdateOrInsert(connectionStr, selectStatement, updateStatement, insertStatement, externalField, timeout, returnIdentity);
            }

            /// <summary>
            /// Same as the generic version with returnIdentity fixed to true.
            /// </summary>
            public string executeUpdateOrInsertCData(string connectionStr, string selectStatement, string updateStatement, string insertStatement, string externalField, int timeout)
            {
                return internalExecuteUpdateOrInsert(connectionStr, selectStatement, updateStatement, insertStatement, externalField, timeout, true);
            }

            // This Method is used to update or insert in the Odbc Database with the select property defined
            // selectStatement 
            //      - if the value of this statement return a value then the update statement will be executed
            //      - else the insert statement will be executed
            private string internalExecuteUpdateOrInsert(string connectionStr, string selectStatement, string updateStatement, string insertStatement, string externalField, int timeout, bool returnIdentity)
            {

                // Worked case: the select returns a row whose CustId is 42 and externalField is
                // CustId, so an update ending WHERE id=_ID_newValue runs as WHERE id=42; if it
                // touches one row the insert is skipped and an empty string is returned. If the
                // select finds no row, or the update touches none, the insert runs and, with
                // returnIdentity, its new identity is returned as text.
                string insertedRowId = "";
                string updateStatementParam = updateStatement;
                try
                {
                    using (IDbConnection sqlConnection = new OdbcConnection(connectionStr))
                    {
                        sqlConnection.Open();
                        // Both counters start at 0, so a skipped or empty update leaves
                        // rowCountUpdate at 0 and lets the insert run.
                        int rowCountSelect = 0;
                        int rowCountUpdate = 0;
                        // A null statement fails here with NullReferenceException and ends in
                        // ThrowsException like any other error.
                        if (!selectStatement.Equals(""))
                        {
                            using (IDbCommand sqlCommand = sqlConnection.CreateCommand())
                            {
                                sqlCommand.CommandTimeout = timeout;
                                sqlCommand.CommandText = selectStatement;
                                using (IDataReader reader = sqlCommand.ExecuteReader())
                                { //Check if the current memeber exists in the table
                                    // Only the first row is read; further rows are ignored and do
                                    // not change the decision.
                                    if (reader.Read())
                                    {
                                        rowCountSelect++;
                                        if (!updateStatement.Equals("") && !externalField.Equals(""))
                                        {
                                            // GetOrdinal throws if externalField is not a column
                                            // of the select, which aborts the call before any
                                            // update or insert.
                                            string value = reader.GetValue(reader.GetOrdinal(externalField)).ToString();
                                            updateStatementParam = updateStatement.Replace("_ID_newValue", value);
                                        }
                                    }
                                }
                            }
                        }
                        // An empty select means the update always runs; otherwise it runs only
                        // when the select found a row.
                        if (selectStatement.Equals("") || rowCountSelect > 0)
                        {// if the execution does not return anything 
                            if (!updateStatement.Equals(""))
                            {
                                using (IDbCommand sqlCommand = sqlConnection.CreateCommand())
                                {
                                    sqlCommand.CommandTimeout = timeout;
                                    sqlCommand.CommandText = updateStatementParam;
                                    rowCountUpdate = sqlCommand.ExecuteNonQuery();
                                }
                            }
                        }

                        // Because SQL server does not permit use to have no 0 result.
                        if (!insertStatement.Equals("") && rowCountUpdate == 0)
                        {
                            using (IDbCommand sqlCommand = sqlConnection.CreateCommand())
                            {
                                sqlCommand.CommandTimeout = timeout;
                                sqlCommand.CommandText = insertStatement;
                                // This is a specific function to return a last identity, asked in the insert's own batch
                                if (returnIdentity)
                                {
                                    // Appended to the insert so both run as one batch and
                                    // SCOPE_IDENTITY sees the insert's scope; ExecuteScalar
                                    // returns the first column of the first row, which comes from
                                    // this select because the insert yields no rows.
                                    sqlCommand.CommandText += "; select SCOPE_IDENTITY() ";
                                    Object sqlScalar = sqlCommand.ExecuteScalar();
                                    // A null scalar leaves the empty string, and a DBNull identity
                                    // also converts to an empty string.
                                    if (sqlScalar != null)
                                    {
                                        insertedRowId = sqlScalar.ToString();
                                    }
                                }
                                else
                                {
                                    sqlCommand.ExecuteNonQuery();
                                }
                            }
                        }
                        sqlConnection.Close();
                    }
                }
                catch (Exception e)
                {
                    insertedRowId = "";
                    // All three statements are logged because this handler cannot tell which one
                    // failed.
                    string infoData = string.Format("SQl Statement {0},\n {1},\n {2}", selectStatement, updateStatement, insertStatement);
                    ThrowsException(e, infoData);
                }
                return insertedRowId;
            }

            /// <summary>
            /// Logs the message, context and stack trace as an error entry, then always throws a
            /// new Exception holding only the original message, so callers get neither the inner
            /// exception nor the stack trace. Every catch block relies on this throw to skip its
            /// own return.
            /// </summary>
            public void ThrowsException(Exception Ex, String _additionalInfo)
            {
                myLogger.WriteEntry(string.Format("Error in ZENTAVIO ODBC service bus call  \n\n {0} \n\n {1} \n\n {2} ", Ex.Message, _additionalInfo, Ex.StackTrace), EventLogEntryType.Error);
                throw new Exception(string.Format("Server error :  {0} ", Ex.Message));
            }

            // odbc getschema
            public DataTable getSchema(String connectionStr, string collectionName, String[] filter)
            {
                DataTable result = new DataTable();
                try
                {
                    using (OdbcConnection ODBCConnection = new OdbcConnection(connectionStr))
                    {
                        // Uses the static CommandTimeout rather than a caller value, because the
                        // contract gives getSchema no timeout parameter.
                        ODBCConnection.ConnectionTimeout = ServerBus.CommandTimeout;
                        ODBCConnection.Open();
                        // Three cases: an empty name lists the available metadata collections, a
                        // null or empty filter returns the whole named collection, and otherwise
                        // the filter entries are restriction values in the collection's order.
                        if (collectionName.Equals(""))
                        {
                            result = ODBCConnection.GetSchema();
                        }
                        else if (filter == null || filter.Length == 0)
                        {
                            result = ODBCConnection.GetSchema(collectionName);
                        }
                        else
                        {
                            result = ODBCConnection.GetSchema(collectionName, filter);
                        }
                        ODBCConnection.Close();
                    }
                }
                catch (Exception e)
                {
                    String infoData = "";
                    // No statement is involved here, so the log entry carries no extra context.
                    ThrowsException(e, infoData);
                }
                return result;
            }
            // Name of the current version of the dll
            public String getCurrentVersion()
            {
                return ServerBus.mCurrentVersion;
            }

            void IDisposable.Dispose()
            {
                myLogger.Close();
                myLogger.Dispose();
                // resultSet is null if no query ran on this instance; clearing drops its rows
                // before the reference is released.
                if (this.resultSet != null)
                {
                    this.resultSet.Clear();
                    this.resultSet = null;
                }
                Dispose(true);
            }
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    GC.ReRegisterForFinalize(this);
                }
            }
        }
    }

}
