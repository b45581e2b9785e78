/*
 * Gives the test classes that derive from it one PostgreSQL database and a set of insert helpers.
 * The first fixture built in the process drops the database, recreates it and loads schema.sql;
 * every construction after that truncates all public tables, so each test starts from empty
 * tables. The helpers return the ids their inserts produce, and reachable devices get a loopback
 * listener that Dispose stops. ProgramTest adds the AccessTrack and AccessControlManager built
 * from those rows, and closes them before the listeners go.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AccessLogic;
using AccessUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessTrack.Tests
{
    /// <summary>A fresh database built from schema.sql for the test run; emptied before each test.</summary>
    public abstract class TestDatabase : IDisposable
    {
        public const string ClientId = "AccessTrack";
        /// <summary>
        /// Static, so the database is rebuilt only once per test process, even though xUnit
        /// constructs the class again for each test.
        /// </summary>
        private static bool _created;
        private readonly List<TcpListener> _terminals = new List<TcpListener>();

        protected TestDatabase()
        {
            if (!_created)
            {
                log4net.Config.BasicConfigurator.Configure();
                // WITH (FORCE) drops the database even while connections to it are still open.
                Db.ExecuteNonQuery("Maintenance", "DROP DATABASE IF EXISTS accesstrack_test WITH (FORCE)");
                Db.ExecuteNonQuery("Maintenance", "CREATE DATABASE accesstrack_test");
                Db.ExecuteNonQuery(ClientId, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
                _created = true;
            }
            // Lists every table of the public schema so that a single TRUNCATE empties them all,
            // and references among those tables do not block it.
            string tables = string.Join(", ", Db.GetDataTable(ClientId, "SELECT tablename FROM pg_tables WHERE schemaname = 'public'").Rows.Cast<DataRow>().Select(r => r[0]));
            Db.ExecuteNonQuery(ClientId, "TRUNCATE " + tables);
        }

        protected static void Sql(string sql, params object[] args) => Db.ExecuteNonQuery(ClientId, sql, args);

        protected static object Scalar(string sql, params object[] args) => Db.ExecuteScalar(ClientId, sql, args);

        protected static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Port 0 lets the system choose a free loopback port, which is read and then released so
        /// that a server can bind it next.
        /// </summary>
        protected static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected static string AddVisitor(int number, string card = null)
        {
            string id = (string)Scalar("INSERT INTO visitors (number, name) VALUES (@p0, @p1) RETURNING idVisitors", number, "Visitante " + number);
            if (card != null) Sql("INSERT INTO visitorCardRequisition (idVisitors, cardNumber) VALUES (@p0, @p1)", id, card);
            return id;
        }

        /// <summary>A device row; reachable devices get a port on which something listens on this machine.</summary>
        protected string AddDevice(string model, bool reachable = true, string type = null, string extraColumns = "", params object[] extraValues)
        {
            string id = NewId();
            // Unreachable devices keep port 1, where nothing listens.
            int port = 1;
            if (reachable)
            {
                TcpListener terminal = new TcpListener(IPAddress.Loopback, 0);
                terminal.Start();
                // Kept so that Dispose can stop the listener once the test ends.
                _terminals.Add(terminal);
                port = ((IPEndPoint)terminal.LocalEndpoint).Port;
            }
            // Extra values follow the five fixed ones; for example, extraColumns ", ip" with one
            // value gives placeholders @p0 to @p5. The port in the name keeps the names of
            // reachable devices apart.
            object[] values = new object[] { id, model + " " + port, type ?? Oids.oidDevicesType, model, port }.Concat(extraValues).ToArray();
            Sql("INSERT INTO devices (idDevices, name, type, model, port" + extraColumns + ") VALUES (" +
                string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values);
            return id;
        }

        protected static string AddEmployee(int number, string password = "", bool enabled = true)
        {
            return (string)Scalar("INSERT INTO employees (number, name, password, enabled) VALUES (@p0, @p1, @p2, @p3) RETURNING idEmployees",
                number, "Funcionário " + number, password, enabled);
        }

        /// <summary>A time zone with one block, every day of the week and on holidays.</summary>
        protected static string AddTimeZone(TimeSpan start, TimeSpan stop)
        {
            string id = NewId();
            // Writes eight rows, day 0 through 7, each with the same start and stop.
            for (int day = 0; day <= 7; day++)
                Sql("INSERT INTO timeZonesSchedules (idTimeZones, dayOfWeek, startHour, stopHour) VALUES (@p0, @p1, @p2, @p3)", id, day, start, stop);
            return id;
        }

        public virtual void Dispose()
        {
            _terminals.ForEach(t => t.Stop());
        }
    }
}

namespace AccessTrack.Tests
{
    /// <summary>Tests of the jobs of the program: the data first, then the program as its start builds it.</summary>
    public abstract class ProgramTest : TestDatabase
    {
        protected AccessLogic.AccessTrack Track { get; private set; }
        protected AccessTrackControlManager.AccessControlManager Manager { get; private set; }
        /// <summary>
        /// Set when the test called CloseAndClean itself, so that Dispose does not call it a second
        /// time.
        /// </summary>
        private bool _closed;

        protected void Start()
        {
            Track = new AccessLogic.AccessTrack(ClientId);
            Manager = new AccessTrackControlManager.AccessControlManager(Track);
        }

        /// <summary>
        /// Casts the object that Track holds for the id, which works only for devices kept as
        /// DeviceConnection.
        /// </summary>
        protected DeviceConnections.DeviceConnection Terminal(string idDevice) => (DeviceConnections.DeviceConnection)Track.Devs.AllDevices[idDevice];

        protected static string AllDay() => AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 59));

        /// <summary>An employee who may pass at any time, with that card.</summary>
        protected static string Employee(int number, string card = null, string password = "")
        {
            string id = AddEmployee(number, password);
            Sql("INSERT INTO employeesTimeZones (idEmployees, idTimeZones) VALUES (@p0, @p1)", id, AllDay());
            if (card != null) Sql("INSERT INTO rfidCards (idEmployees, cardNumber) VALUES (@p0, @p1)", id, card);
            return id;
        }

        /// <summary>The entry door (door type 1) and the exit door (door type 2) of the device.</summary>
        protected static void Doors(string device, int entryRelay, int exitRelay) =>
            Sql("INSERT INTO doors (idDevices, doorType, relayNumber, doorMovimentType) VALUES (@p0, 1, @p1, @p2), (@p0, 2, @p3, @p4)",
                device, entryRelay, Oids.oidDoorMovimentTypeEntry, exitRelay, Oids.oidDoorMovimentTypeExit);

        /// <summary>The program's own CloseAndClean, which the test's end then leaves out.</summary>
        protected void CloseAndClean()
        {
            Manager.CloseAndClean();
            _closed = true;
        }

        /// <summary>
        /// The where clause defaults to true, which counts every row.
        /// </summary>
        protected static int Count(string table, string where = "true", params object[] args) =>
            Convert.ToInt32(Scalar("SELECT count(*) FROM " + table + " WHERE " + where, args));

        protected static void AddCommand(string idDevice, string type, string command) =>
            Sql("INSERT INTO commandsDevices (idDevices, idCommandsDevicesType, command) VALUES (@p0, @p1, @p2)", idDevice, type, command);

        public override void Dispose()
        {
            if (!_closed) Manager?.CloseAndClean(); // ends the device manager's timers and connections
            // Manager is null when the test never called Start, and the null-conditional calls
            // allow for that.
            Manager?.Dispose();
            // The terminal listeners stop last, after the manager has ended its connections.
            base.Dispose();
        }
    }
}
