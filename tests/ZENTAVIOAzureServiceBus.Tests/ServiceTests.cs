/*
 * Exercises the service end to end. TestService calls the protected OnStart and Stop the way the
 * service manager would, and clients reach the service both through a direct net.tcp address and
 * through the relay address. The static constructor sends event log writes to a temporary folder
 * and points the relay host at localhost:19350 before any service starts. The operation tests
 * share one started service through ServiceFixture, and they seed and check tables over ODBC
 * against PostgreSQL. Parallel runs are disabled because the tests share fixed ports and the
 * process-wide ServicePointManager settings.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using Xunit;
using ZENTAVIO.Azure.ServiceBus.WindowsService;
using ZENTAVIO.Azure.ServiceBusServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTAVIO.Azure.ServiceBus.Tests
{
    /**
     * Starts and stops the service the way the service manager does, from this project's App.config
     */
    internal class TestService : ZENTAVIOAzureServiceBusService
    {
        /// <summary>
        /// A unique folder per run, so the logging test searches only this run's entries under its
        /// Application subfolder.
        /// </summary>
        public static readonly string EventLogDir = Path.Combine(Path.GetTempPath(), "zsb-eventlog-" + Guid.NewGuid());

        /// <summary>
        /// Runs before the first TestService exists, so both variables are in place before OnStart
        /// builds the host or anything writes to the event log.
        /// </summary>
        static TestService()
        {
            // For Mono's EventLog, the local: prefix stores entries as files under the given
            // directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Environment.SetEnvironmentVariable("SERVICEBUS_RELAY_HOST", "localhost:19350");
        }

        public void Start()
        {
            // Exposes the protected OnStart and passes no start arguments.
            OnStart(new string[0]);
        }

        public static IServiceBusContract Direct()
        {
            // Uses a new factory on each call, so each caller gets a fresh proxy.
            return new ChannelFactory<IServiceBusContract>(new NetTcpBinding(), "net.tcp://localhost:19000/ZENTAVIOServiceBus").CreateChannel();
        }

        public static IServiceBusContract Relay()
        {
            // The sb address is the logical address, which WCF matches against the message To
            // header. The via URI carries the bytes over net.tcp to the relay host set in the
            // static constructor.
            return new ChannelFactory<IServiceBusContract>(new NetTcpBinding()).CreateChannel(
                new EndpointAddress("sb://localhost:19350/tests/ZENTAVIOServiceBus"),
                new Uri("net.tcp://localhost:19350/tests/ZENTAVIOServiceBus"));
        }
    }

    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// ZENTAVIO_TEST_ODBC overrides the default, which targets a local PostgreSQL on port
        /// 55432.
        /// </summary>
        public static readonly string Odbc = Environment.GetEnvironmentVariable("ZENTAVIO_TEST_ODBC")
            ?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=55432;Database=postgres;Uid=postgres;Pwd=x";

        private readonly TestService service = new TestService();

        /// <summary>
        /// xUnit creates this fixture once for OperationTests, so the service starts once and
        /// Dispose stops it after the last test.
        /// </summary>
        public ServiceFixture()
        {
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>
        /// Opens a fresh connection and returns the first column of the first row, or null if there
        /// are no rows. It seeds and checks data outside the service.
        /// </summary>
        public static object Sql(string statement)
        {
            using (var connection = new OdbcConnection(Odbc))
            using (var command = new OdbcCommand(statement, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }

    public class StartStopTests
    {
        [Fact]
        public void StartOpensBothEndpointsWithTheSettingsAndStopClosesThem()
        {
            // Clears both process-wide settings first, so the asserts below prove that OnStart set
            // them.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.ServerCertificateValidationCallback = null;
            var service = new TestService();
            service.Start();
            try
            {
                // Both endpoints must return the same version, which shows the host opened each
                // one.
                Assert.Equal("10.0.49.74", TestService.Direct().getCurrentVersion());
                Assert.Equal("10.0.49.74", TestService.Relay().getCurrentVersion());
                // The configured limits must appear on every endpoint's binding. The cast holds
                // for both endpoints because NetTcpRelayBinding derives from NetTcpBinding.
                foreach (NetTcpBinding binding in service.serverBus.ServiceHost.Description.Endpoints.Select(e => e.Binding))
                {
                    Assert.Equal(65536, binding.MaxBufferSize);
                    Assert.Equal(65536, binding.MaxReceivedMessageSize);
                    Assert.Equal(524288, binding.MaxBufferPoolSize);
                    Assert.Equal(TimeSpan.FromSeconds(30), binding.SendTimeout);
                }
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
                // The installed callback must accept even a chain error, which means the test
                // configuration turns strict validation off.
                Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                // Stopping in finally frees the ports even when an assert fails, because later
                // tests reuse them.
                service.Stop();
            }
            // After Stop the host is Closed, and new proxies reach neither endpoint.
            Assert.Equal(CommunicationState.Closed, service.serverBus.ServiceHost.State);
            Assert.ThrowsAny<Exception>(() => TestService.Direct().getCurrentVersion());
            Assert.ThrowsAny<Exception>(() => TestService.Relay().getCurrentVersion());
        }

        [Fact]
        public void ServerBusFromNamespaceAndKeyStartsWithTheDefaults()
        {
            // Port 19001 avoids the direct endpoint's 19000. The host is only initialized here,
            // never opened.
            var serverBus = new ServerBus("tests", "key") { nettcpEndpoint = "net.tcp://localhost:19001/ZENTAVIOServiceBus" };
            serverBus.Initiliaze();
            foreach (NetTcpBinding binding in serverBus.ServiceHost.Description.Endpoints.Select(e => e.Binding))
            {
                // With no settings applied, the binding shows the defaults: an int.MaxValue
                // buffer, a 524288-byte pool and a 60-second send timeout.
                Assert.Equal(int.MaxValue, binding.MaxBufferSize);
                Assert.Equal(524288, binding.MaxBufferPoolSize);
                Assert.Equal(TimeSpan.FromSeconds(60), binding.SendTimeout);
            }
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void ConfigurationFallsBackOnZeroAndEmptySettings()
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key='MaxBufferSize' value='0'/>"
                + "<add key='MaxBufferPoolSize' value='0'/><add key='MaxReceivedMessageSize' value='0'/>"
                + "<add key='BindingTimeout' value='0'/><add key='TLSProtocols' value=' '/></appSettings></configuration>");
            // The configuration file is fixed per AppDomain, so a separate domain reads the
            // temporary file without disturbing this one.
            AppDomain domain = AppDomain.CreateDomain("fallbacks", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            try
            {
                // A callback cannot return a value across domains, so the values travel back
                // through SetData and GetData.
                domain.DoCallBack(ReadConfiguration);
                // Zero falls back to int.MaxValue for all three sizes (two of them typed as long)
                // and to 60 for the timeout. A blank protocol list falls back to SystemDefault.
                Assert.Equal(new object[] { int.MaxValue, (long)int.MaxValue, (long)int.MaxValue, 60, "SystemDefault" },
                    (object[])domain.GetData("values"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        private static void ReadConfiguration()
        {
            AppDomain.CurrentDomain.SetData("values", new object[]
            {
                Configuration.MaxBufferSize, Configuration.MaxBufferPoolSize, Configuration.MaxReceivedMessageSize,
                Configuration.BindingTimeout, Configuration.TLSProtocols
            });
        }
    }

    public class OperationTests : IClassFixture<ServiceFixture>
    {
        private static readonly string Odbc = ServiceFixture.Odbc;

        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own proxy.
        /// </summary>
        private readonly IServiceBusContract client = TestService.Direct();

        [Fact]
        public void ExecuteQueryReturnsTheRows()
        {
            // Recreating the table makes reruns start from the same two rows.
            ServiceFixture.Sql("drop table if exists zsb_query; create table zsb_query (id int, name varchar(20)); "
                + "insert into zsb_query values (1, 'one'), (2, 'two')");
            DataTable table = client.ExecuteQuery(Odbc, "select name from zsb_query order by id", 30).Tables[0];
            Assert.Equal(new[] { "one", "two" }, table.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Fact]
        public void ExecuteNonQueryReturnsTheChangedRowCount()
        {
            ServiceFixture.Sql("drop table if exists zsb_nonquery; create table zsb_nonquery (id int, name varchar(20)); "
                + "insert into zsb_nonquery values (1, 'one'), (2, 'two'), (3, 'three')");
            // Rows 1 and 2 match id < 3, so the call returns 2, and a direct count confirms it.
            Assert.Equal(2, client.ExecuteNonQuery(Odbc, "update zsb_nonquery set name = 'changed' where id < 3", 30));
            Assert.Equal(2L, ServiceFixture.Sql("select count(*) from zsb_nonquery where name = 'changed'"));
        }

        [Fact]
        public void ExecuteBulkUpdateRunsTheBatchAndReturnsItsResultSet()
        {
            ServiceFixture.Sql("drop table if exists zsb_bulk; create table zsb_bulk (id int, name varchar(20))");
            // Two inserts and a trailing select run in one batch. The DataSet holds the select's
            // result, a total of 2.
            DataSet result = client.ExecuteBulkUpdate(Odbc, "insert into zsb_bulk values (1, 'one'); "
                + "insert into zsb_bulk values (2, 'two'); select count(*) as total from zsb_bulk", 30);
            Assert.Equal(2L, Convert.ToInt64(result.Tables[0].Rows[0]["total"]));
        }

        [Fact]
        public void UpdateOrInsertInsertsWithoutARowAndUpdatesWithOne()
        {
            // Defines scope_identity() as lastval(), so a call to it returns the id the serial
            // column just produced.
            ServiceFixture.Sql("drop table if exists zsb_upsert; create table zsb_upsert (id serial, code varchar(10), name varchar(20)); "
                + "create or replace function scope_identity() returns bigint as 'select lastval()' language sql");
            string select = "select id from zsb_upsert where code = 'a'";
            string update = "update zsb_upsert set name = 'updated' where code = 'a'";
            string insert = "insert into zsb_upsert (code, name) values ('a', 'inserted')";
            // The first call finds no row, so it inserts and returns the new id "1". The second
            // finds the row, updates it and returns "".
            Assert.Equal("1", client.executeUpdateOrInsert(Odbc, select, update, insert, 30));
            Assert.Equal("", client.executeUpdateOrInsert(Odbc, select, update, insert, 30));
            Assert.Equal("updated", ServiceFixture.Sql("select name from zsb_upsert where code = 'a'"));

            // _ID_newValue is replaced by the found row's value in the id column, 1, giving name
            // 'id 1' for id = 1.
            string updateById = "update zsb_upsert set name = 'id _ID_newValue' where id = _ID_newValue";
            Assert.Equal("", client.executeGenericUpdateOrInsert(Odbc, select, updateById, insert, "id", 30, false));
            Assert.Equal("id 1", ServiceFixture.Sql("select name from zsb_upsert where code = 'a'"));

            // Code 'b' has no row, so this variant inserts and returns the next serial id, "2".
            Assert.Equal("2", client.executeUpdateOrInsertCData(Odbc, "select id from zsb_upsert where code = 'b'", updateById,
                "insert into zsb_upsert (code, name) values ('b', 'inserted')", "id", 30));
        }

        [Fact]
        public void GetSchemaFailureComesBackAsAServerErrorFault()
        {
            // The lookup with a null third argument fails on the server and arrives as a
            // FaultException<ExceptionDetail> whose message starts "Server error".
            var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => client.getSchema(Odbc, "Tables", null));
            Assert.StartsWith("Server error", fault.Message);
        }

        [Fact]
        public void BadStatementComesBackAsAServerErrorFaultAndIsLogged()
        {
            var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => client.ExecuteQuery(Odbc, "select * from zsb_missing", 30));
            Assert.StartsWith("Server error", fault.Message);
            // The failing statement's text must also appear in some file of the redirected
            // Application log.
            Assert.Contains(Directory.GetFiles(Path.Combine(TestService.EventLogDir, "Application"), "*", SearchOption.AllDirectories),
                file => File.ReadAllText(file).Contains("select * from zsb_missing"));
        }
    }
}
