/*
 * Reads and updates parking-lot state through Db, one client database per object. ParkingLots
 * loads one lot's row, either directly or through the device attached to it, and keeps the
 * occupation in memory while callers raise or lower it. The new count reaches the database only
 * when UpdateActualOcupation is called. ParkingLotSensors maps the active digital inputs of a
 * device to the sensor configured on that input, which gives the lot and the direction of
 * movement. ParkingLotsPanels builds a collection of all display panels with their network
 * endpoints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>A parking lot and its occupation.</summary>
    public class ParkingLots
    {
        /// <summary>
        /// Names the connection string that Db uses for every query this object runs.
        /// </summary>
        private readonly string _clientId;

        public ParkingLots(string clientId)
        {
            _clientId = clientId;
        }

        public string IdParkingLots { get; private set; }
        public int ActualOcupation { get; private set; }
        public int MaxCapacity { get; private set; }

        private bool Load(DataTable lot)
        {
            // With no row, the id becomes null and both counts become 0, so a failed load also
            // clears whatever an earlier load left.
            IdParkingLots = lot.Rows.Count > 0 ? lot.Rows[0]["idParkingLots"].ToString() : null;
            ActualOcupation = lot.Rows.Count > 0 ? (int)lot.Rows[0]["actualOcupation"] : 0;
            MaxCapacity = lot.Rows.Count > 0 ? (int)lot.Rows[0]["maxCapacity"] : 0;
            // True only when the query found the lot. LoadParkingLotsData passes this on, while
            // callers of the by-device load see the outcome through IdParkingLots being null.
            return lot.Rows.Count > 0;
        }

        /// <summary>
        /// The join goes from the device's idParkingLots to the lot, so a device linked to no lot
        /// leaves the object cleared.
        /// </summary>
        public void LoadParkingLotsDataByDevice(string idDevice) =>
            Load(Db.GetDataTable(_clientId, "SELECT p.* FROM parkingLots p JOIN devices d ON d.idParkingLots = p.idParkingLots WHERE d.idDevices = @p0", idDevice));

        public bool LoadParkingLotsData(string idParkingLots) => Load(Db.GetDataTable(_clientId, "SELECT * FROM parkingLots WHERE idParkingLots = @p0", idParkingLots));

        /// <summary>
        /// Changes only the in-memory count. UpdateActualOcupation must follow for the database to
        /// see it.
        /// </summary>
        public void IncrementActualOcupation() => ActualOcupation++;

        /// <summary>
        /// Floored at zero: from 0 the count stays 0 rather than going to -1.
        /// </summary>
        public void DecrementActualOcupation() => ActualOcupation = Math.Max(0, ActualOcupation - 1);

        /// <summary>
        /// Writes the current count to the row of IdParkingLots. After a failed load the id is null
        /// and is sent as DBNull, so the WHERE matches no row.
        /// </summary>
        public void UpdateActualOcupation() =>
            Db.ExecuteNonQuery(_clientId, "UPDATE parkingLots SET actualOcupation = @p1 WHERE idParkingLots = @p0", IdParkingLots, ActualOcupation);
    }

    /// <summary>The presence sensors of the parking lots, wired to the digital inputs of a controller.</summary>
    public class ParkingLotSensors
    {
        private readonly string _clientId;

        public ParkingLotSensors(string clientId)
        {
            _clientId = clientId;
        }

        public string IdParkingLots { get; private set; }
        public Moviments.MovDirectionType MovDirection { get; private set; } = Moviments.MovDirectionType.None;

        /// <summary>Finds the configured sensor of the device whose digital input is active; false when none is.</summary>
        public bool GetSensorsSequence(Hashtable digitalInputs, string idDevice, ref ParkingLotSensors sensor)
        {
            // Sensors are tried in digitalInput order, so when several inputs are active the
            // lowest-numbered configured one is returned.
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT * FROM parkingLotSensors WHERE idDevices = @p0 ORDER BY digitalInput", idDevice).Rows)
            {
                // The Hashtable gives null for a missing key, so an input absent from the reading
                // counts as inactive. The lookup key is a boxed int, so the caller's table must be
                // keyed by int, not long.
                object value = digitalInputs[(int)row["digitalInput"]];
                if (value != null && Convert.ToInt32(value) == 1)
                {
                    // The result goes to a new object through the ref parameter, with the
                    // direction cast from the int column. This instance's own properties are left
                    // unchanged.
                    sensor = new ParkingLotSensors(_clientId) { IdParkingLots = row["idParkingLots"].ToString(), MovDirection = (Moviments.MovDirectionType)(int)row["direction"] };
                    return true;
                }
            }
            // On false, sensor keeps whatever the caller passed in.
            return false;
        }
    }

    /// <summary>A movement in progress through the sensors of a parking lot.</summary>
    public class IN_OUT_SensorsSequence
    {
        public IN_OUT_SensorsSequence(string clientId, Moviments.MovDirectionType movimentType, ParkingLotSensors sensors)
        {
            MovimentType = movimentType;
            // Holds the sensor that started the movement. PerformedSequence starts empty and is
            // filled by the caller.
            PLotSensors = sensors;
        }

        /// <summary>The sensors passed after the one that started the movement.</summary>
        public ArrayList PerformedSequence { get; } = new ArrayList();
        public ParkingLotSensors PLotSensors { get; }
        public Moviments.MovDirectionType MovimentType { get; }
    }

    /// <summary>A display panel of a parking lot.</summary>
    public class ParkingLotsPanels
    {
        private readonly string _clientId;

        public ParkingLotsPanels(string clientId)
        {
            _clientId = clientId;
        }

        public Panels DisplayPanel { get; private set; }

        public ParkingLotsPanelsCollection GetAllParkingLotsPanelsColl()
        {
            ParkingLotsPanelsCollection panels = new ParkingLotsPanelsCollection();
            // One query covers the panels of every lot. Each row becomes a new ParkingLotsPanels
            // with only DisplayPanel set, and the port is read as an int column.
            foreach (DataRow row in Db.GetDataTable(_clientId, "SELECT * FROM parkingLotsPanels").Rows)
                panels.Add(new ParkingLotsPanels(_clientId)
                {
                    DisplayPanel = new Panels { IdPanels = row["idPanels"].ToString(), IpAdress = row["ipAddress"].ToString(), Port = (int)row["port"] }
                });
            return panels;
        }
    }

    /// <summary>
    /// Read-only for outside callers: Add is internal, so only code in this assembly, such as
    /// GetAllParkingLotsPanelsColl, fills it.
    /// </summary>
    public class ParkingLotsPanelsCollection
    {
        private readonly List<ParkingLotsPanels> _panels = new List<ParkingLotsPanels>();

        public int Count => _panels.Count;

        public ParkingLotsPanels this[int index] => _panels[index];

        internal void Add(ParkingLotsPanels panel) => _panels.Add(panel);
    }

    /// <summary>
    /// Endpoint of a display panel. The setters are internal, so outside code only reads the values
    /// filled from parkingLotsPanels.
    /// </summary>
    public class Panels
    {
        public string IdPanels { get; internal set; }
        public string IpAdress { get; internal set; }
        public int Port { get; internal set; }
    }
}
