/*
 * Reads and writes visitor card loans, employee RFID cards, visitor accounts and stored
 * fingerprint and face templates. Each class holds only the client id and runs its own statements
 * through Db. CardRequisition and Acounts load one row into properties that keep their values
 * until the next load. FingerPrints and Faces turn a terminal's template table into objects that
 * each carry one template, which the caller then stores with AddFingerPrintToDB,
 * AddVisitorFingerPrintToDB or AddFaceToDB. TypeOid links the fingerprint type to the Devices
 * classification.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>Cards lent to visitors (visitorCardRequisition).</summary>
    public class CardRequisition
    {
        /// <summary>
        /// Selects the client's database for every statement of this class.
        /// </summary>
        private readonly string _clientId;

        public CardRequisition(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Null before a load and when no open loan exists for the number.
        /// </summary>
        public string CardNumber { get; private set; }
        /// <summary>
        /// -1 before a load and when no open loan exists, so callers can test it without checking
        /// CardNumber.
        /// </summary>
        public int VisitorNumber { get; private set; } = -1;

        /// <summary>Loads the card out on loan with that number and the number of its visitor (-1 when none).</summary>
        public void GetVisitorCardRequisition(string cardNumber, bool flag)
        {
            // Takes only loans not yet returned, latest requisition first, so a card lent several
            // times maps to its current visitor.
            DataTable requisition = Db.GetDataTable(_clientId, "SELECT r.cardNumber, v.number FROM visitorCardRequisition r JOIN visitors v ON v.idVisitors = r.idVisitors " +
                "WHERE r.cardNumber = @p0 AND NOT r.returned ORDER BY r.requisitionDate DESC LIMIT 1", cardNumber);
            CardNumber = requisition.Rows.Count > 0 ? requisition.Rows[0]["cardNumber"].ToString() : null;
            // Assumes the visitors number column reads back as an int.
            VisitorNumber = requisition.Rows.Count > 0 ? (int)requisition.Rows[0]["number"] : -1;
        }

        /// <summary>
        /// Returns the new requisition id, or "-1" when the insert fails.
        /// </summary>
        public string AddVisitorRFIDcardRequisition(string cardNumber, DateTime date, string idVisitor, string idDeviceType, string cardData, int value, DateTime expireDate)
        {
            try
            {
                return (string)Db.ExecuteScalar(_clientId, "INSERT INTO visitorCardRequisition (cardNumber, requisitionDate, idVisitors, idDeviceType, cardData, value, expireDate) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) RETURNING idVisitorCardRequisition", cardNumber, date, idVisitor, idDeviceType, cardData, value, expireDate);
            }
            catch (Exception ex)
            {
                // Failures are logged with the card number and not rethrown.
                AccessUtils.AccessUtils.Log.Error("AddVisitorRFIDcardRequisition " + cardNumber, ex);
                return "-1";
            }
        }

        /// <summary>
        /// Lists every open loan, one row per requisition.
        /// </summary>
        public DataTable GetAllVisitorsUnreturnedCard() =>
            Db.GetDataTable(_clientId, "SELECT cardNumber, idVisitorCardRequisition, idVisitors FROM visitorCardRequisition WHERE NOT returned");

        /// <summary>
        /// Moves an existing loan to another visitor without touching its card or dates.
        /// </summary>
        public void UpdateVisitorRfidCardRequisiton(string idCardRequisition, string idVisitor) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitorCardRequisition SET idVisitors = @p1 WHERE idVisitorCardRequisition = @p0", idCardRequisition, idVisitor);

        /// <summary>
        /// Adds to the stored amounts instead of replacing them; for example, credit 5 and debit 0
        /// raise credit by 5. Returns true when the requisition row exists.
        /// </summary>
        public bool ChargeVisitorCard(double credit, double debit, string idCardRequisition) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitorCardRequisition SET credit = credit + @p1, debit = debit + @p2 WHERE idVisitorCardRequisition = @p0",
                idCardRequisition, credit, debit) > 0;
    }

    /// <summary>The RFID cards of the employees, and the return of lent cards.</summary>
    public class Cards
    {
        private readonly string _clientId;

        public Cards(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Looks up the employee by number inside the insert. An unknown number inserts nothing and
        /// raises no error, and a number shared by several employees inserts one card per match.
        /// </summary>
        public void AddRFID_Card(int employeeNumber, string cardNumber, bool active, string idDeviceType, string cardData, int value, int customID, string numberIntegration)
        {
            Db.ExecuteNonQuery(_clientId, "INSERT INTO rfidCards (idEmployees, cardNumber, active, idDeviceType, cardData, value, customID, numberIntegration) " +
                "SELECT idEmployees, @p1, @p2, @p3, @p4, @p5, @p6, @p7 FROM employees WHERE number = @p0",
                employeeNumber, cardNumber, active, idDeviceType, cardData, value, customID, numberIntegration);
        }

        /// <summary>Marks the visitor's card as returned and adds it to the list of returned cards.</summary>
        public void ReturnCard(ArrayList returned, string cardNumber, string idVisitor, string idVisitorCardRequisition)
        {
            // The card is listed only when a row with that id, visitor and card matched. The
            // returned flag is not tested, so returning an already returned card lists it again.
            if (Db.ExecuteNonQuery(_clientId, "UPDATE visitorCardRequisition SET returned = true WHERE idVisitorCardRequisition = @p0 AND idVisitors = @p1 AND cardNumber = @p2",
                    idVisitorCardRequisition, idVisitor, cardNumber) > 0)
                returned.Add(cardNumber);
        }
    }

    /// <summary>The visitors' accounts: one open account per visitor.</summary>
    public class Acounts
    {
        private readonly string _clientId;

        public Acounts(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// Zero when the visitor has no open account.
        /// </summary>
        public double Credit { get; private set; }
        public double Debit { get; private set; }

        public void GetVisitorCurrentAcount(string idVisitor)
        {
            // Takes the first open row when several exist.
            DataTable acount = Db.GetDataTable(_clientId, "SELECT credit, debit FROM visitorAcounts WHERE idVisitors = @p0 AND NOT closed", idVisitor);
            Credit = acount.Rows.Count > 0 ? (double)acount.Rows[0]["credit"] : 0;
            Debit = acount.Rows.Count > 0 ? (double)acount.Rows[0]["debit"] : 0;
        }

        /// <summary>
        /// Closes every open account of the visitor; true when at least one was closed.
        /// </summary>
        public bool CloseCurrentAcount(string idVisitor) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitorAcounts SET closed = true WHERE idVisitors = @p0 AND NOT closed", idVisitor) > 0;

        /// <summary>
        /// The integer amounts are stored as doubles.
        /// </summary>
        public void AddAcount(string idVisitor, int credit, int debit, string description, DateTime date) =>
            Db.ExecuteNonQuery(_clientId, "INSERT INTO visitorAcounts (idVisitors, credit, debit, description, date) VALUES (@p0, @p1, @p2, @p3, @p4)",
                idVisitor, (double)credit, (double)debit, description, date);
    }

    /// <summary>A fingerprint template of an employee or visitor, and the fingerPrints table.</summary>
    public class FingerPrints
    {
        /// <summary>
        /// The template families that GetFingerPrintType derives from device type names.
        /// </summary>
        public enum FPrintType { ANVIZ, BIOSTAR, ZK }

        private readonly string _clientId;
        /// <summary>
        /// Set only by BuildFingerPrintsList, and written by Add.
        /// </summary>
        private string _idOwner, _idFingerPrintType, _template;
        private int _fingerIndex;

        public FingerPrints(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// True only when at least one row has a positive tmpLength; a null table gives false.
        /// </summary>
        public static bool HasValidFingerPrints(DataTable fingers) =>
            fingers != null && fingers.Rows.Cast<DataRow>().Any(f => Convert.ToInt32(f["tmpLength"]) > 0);

        /// <summary>
        /// Each template family has its own type oid, so templates from one kind of terminal can be
        /// deleted without touching the others.
        /// </summary>
        internal static string TypeOid(Devices.DeviceType deviceType)
        {
            switch (Devices.GetFingerPrintType(deviceType))
            {
                case FPrintType.ANVIZ: return Oids.oidFingerPrintTypeAnviz;
                case FPrintType.BIOSTAR: return Oids.oidFingerPrintTypeSuprema;
                default: return Oids.oidFingerPrintTypeZK;
            }
        }

        /// <summary>The valid templates of a terminal's "fingers" table, for that owner.</summary>
        public ArrayList BuildFingerPrintsList(string idOwner, DataTable fingers, Devices.DeviceType deviceType)
        {
            ArrayList list = new ArrayList();
            // Rows with zero length are skipped, so empty finger slots of a terminal are never
            // stored.
            foreach (DataRow finger in fingers.Rows)
                if (Convert.ToInt32(finger["tmpLength"]) > 0)
                    list.Add(new FingerPrints(_clientId)
                    {
                        _idOwner = idOwner, _fingerIndex = Convert.ToInt32(finger["index"]), _template = finger["template"].ToString(), _idFingerPrintType = TypeOid(deviceType)
                    });
            return list;
        }

        /// <summary>
        /// Deletes only the templates of that type; the employee's other types stay.
        /// </summary>
        public void DelAllEmployeeFingerPrint(string idEmployee, string idFingerPrintType) =>
            Db.ExecuteNonQuery(_clientId, "DELETE FROM fingerPrints WHERE idEmployees = @p0 AND idFingerPrintType = @p1", idEmployee, idFingerPrintType);

        public void DelVisitorFingerPrint(string idVisitor, string idFingerPrintType) =>
            Db.ExecuteNonQuery(_clientId, "DELETE FROM fingerPrints WHERE idVisitors = @p0 AND idFingerPrintType = @p1", idVisitor, idFingerPrintType);

        /// <summary>
        /// Writes the fields copied from the terminal row under the employee column; the instance
        /// must come from BuildFingerPrintsList.
        /// </summary>
        public void AddFingerPrintToDB() => Add("idEmployees");

        /// <summary>
        /// Same insert, but the owner id goes into the visitor column.
        /// </summary>
        public void AddVisitorFingerPrintToDB() => Add("idVisitors");

        /// <summary>
        /// The column name is one of the two fixed strings above, concatenated into the statement.
        /// </summary>
        private void Add(string ownerColumn) =>
            Db.ExecuteNonQuery(_clientId, "INSERT INTO fingerPrints (" + ownerColumn + ", fingerIndex, template, idFingerPrintType) VALUES (@p0, @p1, @p2, @p3)",
                _idOwner, _fingerIndex, _template, _idFingerPrintType);

        /// <summary>The templates kept for an employee or visitor, as a terminal's "fingers" table.</summary>
        public DataTable GetTemplates(string idOwner) =>
            Db.GetDataTable(_clientId, "SELECT fingerIndex AS index, template, length(template) AS tmpLength FROM fingerPrints WHERE idEmployees = @p0 OR idVisitors = @p0", idOwner);
    }

    /// <summary>A face template of an employee or visitor, and the faces table.</summary>
    public class Faces
    {
        private readonly string _clientId;
        /// <summary>
        /// Set only by BuildFaceList, and written by AddFaceToDB.
        /// </summary>
        private string _idOwner, _template;
        private int _faceIndex;

        public Faces(string clientId)
        {
            _clientId = clientId;
        }

        public ArrayList BuildFaceList(string idOwner, DataTable faces, Devices.DeviceType deviceType)
        {
            ArrayList list = new ArrayList();
            // Rows with zero length are skipped, as for fingerprints.
            foreach (DataRow face in faces.Rows)
                if (Convert.ToInt32(face["tmpLength"]) > 0)
                    list.Add(new Faces(_clientId) { _idOwner = idOwner, _faceIndex = Convert.ToInt32(face["index"]), _template = face["template"].ToString() });
            return list;
        }

        /// <summary>
        /// Deletes by idOwner, so it removes a visitor's faces as well as an employee's.
        /// </summary>
        public void DelAllEmployeeFace(string idOwner) => Db.ExecuteNonQuery(_clientId, "DELETE FROM faces WHERE idOwner = @p0", idOwner);

        /// <summary>
        /// Writes the template copied from the terminal row; the instance must come from
        /// BuildFaceList.
        /// </summary>
        public void AddFaceToDB() =>
            Db.ExecuteNonQuery(_clientId, "INSERT INTO faces (idOwner, faceIndex, template) VALUES (@p0, @p1, @p2)", _idOwner, _faceIndex, _template);

        /// <summary>The templates kept for an employee or visitor, as a terminal's "faces" table.</summary>
        public DataTable GetTemplates(string idOwner) =>
            Db.GetDataTable(_clientId, "SELECT faceIndex AS index, template, length(template) AS tmpLength FROM faces WHERE idOwner = @p0", idOwner);
    }
}
