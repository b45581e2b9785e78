/*
 * Builds the business layer for one client: AccessTrack creates one entity object per area, all
 * bound to the same clientId, and exposes settings read through Parameters. Parameters loads the
 * whole parameters table into a case-insensitive dictionary at construction and serves typed reads
 * from it until it is reloaded. AuxiliaryTables is the device command queue: GetCommands picks
 * pending work, UpdateCommandUpdatedAt marks a command so that it is skipped for a while, and
 * UpdateCommand closes it. POS copies employees into a separate PostgreSQL database reached
 * through its own connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using Npgsql;

namespace AccessLogic
{
    /// <summary>The business layer of one client: one instance of each entity class on the client's database.</summary>
    public class AccessTrack
    {
        /// <summary>
        /// Parameters queries the parameters table in its constructor, so an unknown clientId
        /// already fails in this constructor with Db's configuration error.
        /// </summary>
        public AccessTrack(string clientId)
        {
            ClientId = clientId;
            Param = new Parameters(clientId);
            Devs = new Devices(clientId);
            Employees = new Employees(clientId);
            Visitors = new Visitors(clientId);
            Zones = new AccessZones(clientId);
            Users = new Users();
            FingerPrints = new FingerPrints(clientId);
            Cards = new Cards(clientId);
            Faces = new Faces(clientId);
            CardRequisition = new CardRequisition(clientId);
            Acounts = new Acounts(clientId);
            VisitorMoviments = new VisitorMoviments(clientId);
            EmployeeMoviments = new EmployeeMoviments(clientId);
            ParkingLots = new ParkingLots(clientId);
            ParkingLotSensors = new ParkingLotSensors(clientId);
            ParkingLotsPanels = new ParkingLotsPanels(clientId);
            Gates = new Gates(clientId);
            DevicesSchedules = new DevicesSchedules(clientId);
            Spaces = new Spaces(clientId);
            AccessTimeZone = new AccessTimeZone(clientId);
            Holidays = new Holidays(clientId);
            Doors = new Doors(clientId);
            Moviments = new Moviments(clientId);
            Schedules = new Schedules(clientId);
            // Trimming and then adding one separator always leaves exactly one trailing separator,
            // whatever BaseDirectory ends with.
            RootFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public string ClientId { get; }
        public Parameters Param { get; }
        public Devices Devs { get; }
        public Employees Employees { get; }
        public Visitors Visitors { get; }
        public AccessZones Zones { get; }
        public Users Users { get; }
        public FingerPrints FingerPrints { get; }
        public Cards Cards { get; }
        public Faces Faces { get; }
        public CardRequisition CardRequisition { get; }
        public Acounts Acounts { get; }
        public VisitorMoviments VisitorMoviments { get; }
        public EmployeeMoviments EmployeeMoviments { get; }
        public ParkingLots ParkingLots { get; }
        public ParkingLotSensors ParkingLotSensors { get; }
        public ParkingLotsPanels ParkingLotsPanels { get; }
        public Gates Gates { get; }
        public DevicesSchedules DevicesSchedules { get; }
        public Spaces Spaces { get; }
        public AccessTimeZone AccessTimeZone { get; }
        public Holidays Holidays { get; }
        public Doors Doors { get; }
        public Moviments Moviments { get; }
        public Schedules Schedules { get; }

        /// <summary>The program's folder (red.bmp and green.bmp live there).</summary>
        public string RootFolder { get; }

        /// <summary>
        /// Read from the cached dictionary on each access, with 600 when the parameter is absent. A
        /// value that is not an integer makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int TimeRepeatTasks => Param.GetInt("timeRepeatTasks", 600);
        public bool KimaldiUdpCommunication => Param.GetBool("kimaldiUdpCommunication");
        public bool VerifyQualeno => Param.GetBool("verifyQualeno");
        /// <summary>
        /// Gives an empty string when the parameter is not set.
        /// </summary>
        public string PosConnSQLServer => Param.Get("posConnSQLServer", "");

        public void addSystemAudit(string idSystemAuditType, string description, string idUser, string extra)
        {
            Db.ExecuteNonQuery(ClientId, "INSERT INTO systemAudit (idSystemAuditType, description, idUsers, extra) VALUES (@p0, @p1, @p2, @p3)",
                idSystemAuditType, description, idUser, extra);
        }

        /// <summary>The text of a message key in the resource table; the key itself where there is none.</summary>
        public string Rm_GetString(string key)
        {
            // Db turns NULL into null and no row also gives null, so in both cases the key itself
            // is returned.
            return (string)Db.ExecuteScalar(ClientId, "SELECT text FROM resourceStrings WHERE name = @p0", key) ?? key;
        }

        /// <summary>Licence check: the users already in the database against the number the licence allows.</summary>
        public bool HasReachedUsersLimit(int userType)
        {
            // userType 0 reads the local user limit and any other value reads the cloud limit.
            // Either limit is compared with the same employee count.
            object licensed = Db.ExecuteScalar(ClientId, userType == 0 ? "SELECT numberUsers FROM pushServerLicence" : "SELECT numberUsersCloud FROM pushServerLicence");
            // PostgreSQL returns count(*) as bigint, hence the cast to long.
            long users = (long)Db.ExecuteScalar(ClientId, "SELECT count(*) FROM employees");
            // A missing licence row gives null, which is read as 0, so the limit counts as
            // reached. Example: a limit of 50 with 50 employees gives true, and with 49 gives
            // false.
            return users >= Convert.ToInt64(licensed ?? 0);
        }
    }

    /// <summary>The access parameters (parameters table), reloaded by LoadAccessConfigurationParameters.</summary>
    public class Parameters
    {
        private readonly string _clientId;
        /// <summary>
        /// Case-insensitive, so toleranceEntry and ToleranceEntry are the same key.
        /// </summary>
        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Parameters(string clientId)
        {
            _clientId = clientId;
            AllAuxTab = new AuxiliaryTables(clientId);
            LoadAccessConfigurationParameters();
        }

        /// <summary>
        /// Static, so one flag is shared by every Parameters instance and therefore by every client
        /// in the process.
        /// </summary>
        public static bool isProccessingCommands { get; set; }

        public AuxiliaryTables AllAuxTab { get; }
        public bool TasksAreExportedAsEmployees => GetBool("tasksAreExportedAsEmployees");
        public bool AllowAccessOnHolidays => GetBool("allowAccessOnHolidays");
        public bool AllowAccessOnVacations => GetBool("allowAccessOnVacations");
        public bool AllowAccessOnAbsences => GetBool("allowAccessOnAbsences");
        public bool IsAntiPassback => GetBool("isAntiPassback");
        public int ToleranceEntry => GetInt("toleranceEntry", 0);
        public int ToleranceOut => GetInt("toleranceOut", 0);
        public int timeBetweenMovs => GetInt("timeBetweenMovs", 0);

        public void LoadAccessConfigurationParameters()
        {
            // Filled in a new dictionary and assigned at the end, so reads keep seeing the old
            // values until the load completes. A repeated name keeps the last value read.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT name, value FROM parameters").Rows)
                values[row["name"].ToString()] = row["value"].ToString();
            _values = values;
        }

        internal string Get(string name, string defaultValue) => _values.TryGetValue(name, out string value) ? value : defaultValue;
        /// <summary>
        /// The default goes through its string form, so missing and present values share one
        /// conversion and one failure mode.
        /// </summary>
        internal int GetInt(string name, int defaultValue) => Convert.ToInt32(Get(name, defaultValue.ToString()));
        /// <summary>
        /// Only "1", or "true" in any letter case, counts as true. Anything else, including an
        /// absent parameter, gives false.
        /// </summary>
        internal bool GetBool(string name) => Get(name, "false") == "1" || Get(name, "false").Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The command queue of the devices (commandsDevices).</summary>
    public class AuxiliaryTables
    {
        private readonly string _clientId;

        public AuxiliaryTables(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// The commands not yet done and not touched in the last <paramref name="seconds"/> seconds, oldest first:
        /// kind 1 the grant-access commands, any other kind the other device commands. Empty filters and limit 0 are ignored.
        /// </summary>
        public DataTable GetCommands(int kind, DateTime startDate, DateTime endDate, string idDevices, string idCommandsDevicesType, bool flag,
            string command, string idUser, int seconds, int limit)
        {
            // Compares the command type with the grant-access type and compares that truth value
            // with kind == 1. Commands whose updatedAt falls within the last seconds are skipped.
            // An empty device or type filter matches everything, and a limit of 0 or less gives
            // LIMIT NULL, which means no limit. Example: kind 2, seconds 30 and limit 10 give up
            // to the ten oldest pending non-grant commands not touched in 30 seconds.
            return Db.GetDataTable(_clientId,
                "SELECT c.idCommandsDevices, c.idDevices, c.idCommandsDevicesType, c.command, d.type FROM commandsDevices c JOIN devices d ON d.idDevices = c.idDevices " +
                "WHERE NOT c.done AND (c.idCommandsDevicesType = @p0) = @p1 AND (c.updatedAt IS NULL OR c.updatedAt < now() - make_interval(secs => @p2)) " +
                "AND (@p3 = '' OR c.idDevices = @p3) AND (@p4 = '' OR c.idCommandsDevicesType = @p4) ORDER BY c.createdAt LIMIT CASE WHEN @p5 > 0 THEN @p5 END",
                AccessUtils.Oids.oidCommandsGrantAccess, kind == 1, (double)seconds, idDevices, idCommandsDevicesType, limit);
        }

        public void UpdateCommand(string idCommandsDevices, int success, string customMessage, string customMessageType)
        {
            // Setting done removes the command from GetCommands for good, and updatedAt records
            // when it was closed.
            Db.ExecuteNonQuery(_clientId, "UPDATE commandsDevices SET done = true, success = @p1, customMessage = @p2, customMessageType = @p3, updatedAt = now() WHERE idCommandsDevices = @p0",
                idCommandsDevices, success, customMessage, customMessageType);
        }

        public void UpdateCommandUpdatedAt(string idCommandsDevices)
        {
            // Touching updatedAt hides the command from GetCommands for the chosen number of
            // seconds without closing it.
            Db.ExecuteNonQuery(_clientId, "UPDATE commandsDevices SET updatedAt = now() WHERE idCommandsDevices = @p0", idCommandsDevices);
        }

        public void CreateCommand(string idDevices, string idCommandsDevicesType, string command, string idUser, string description)
        {
            Db.ExecuteNonQuery(_clientId, "INSERT INTO commandsDevices (idDevices, idCommandsDevicesType, command, idUsers, description) VALUES (@p0, @p1, @p2, @p3, @p4)",
                idDevices, idCommandsDevicesType, command, idUser, description);
        }
    }

    /// <summary>Copies the employees (number, name, card) into the point-of-sale database.</summary>
    public class POS
    {
        private readonly string _clientId;
        private readonly string _posConnection;

        public POS(string clientId, string posConnSQLServer)
        {
            _clientId = clientId;
            _posConnection = posConnSQLServer;
        }

        public void SyncUsers()
        {
            // The correlated subquery gives each employee one active card, or NULL when there is
            // none. With no ORDER BY, which card is taken among several active ones is not fixed.
            DataTable employees = Db.GetDataTable(_clientId,
                "SELECT e.number, e.name, (SELECT c.cardNumber FROM rfidCards c WHERE c.idEmployees = e.idEmployees AND c.active LIMIT 1) AS card FROM employees e");
            // Opens one connection to the point-of-sale database once and reuses it for every row.
            using (NpgsqlConnection connection = new NpgsqlConnection(_posConnection))
            {
                connection.Open();
                foreach (DataRow row in employees.Rows)
                {
                    // Upserts keyed on number: existing users get name and card overwritten, and
                    // new ones are inserted. Each row runs as its own statement, so an error
                    // midway leaves the earlier rows written.
                    using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO posUsers (number, name, card) VALUES (@p0, @p1, @p2) " +
                        "ON CONFLICT (number) DO UPDATE SET name = excluded.name, card = excluded.card", connection))
                    {
                        command.Parameters.AddWithValue("p0", row["number"]);
                        command.Parameters.AddWithValue("p1", row["name"]);
                        // A missing card is DBNull in the DataTable and is sent as NULL.
                        command.Parameters.AddWithValue("p2", row["card"]);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}

namespace AccessLogic.AccessEntities
{
    /// <summary>The application user the service acts as.</summary>
    public class Users
    {
        /// <summary>
        /// Always the fixed id from AccessUtils.Oids, the same for every instance.
        /// </summary>
        public string IdUser => AccessUtils.Oids.oidUsers;
    }
}
