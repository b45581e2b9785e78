/*
 * Reads and edits visitors, their card requisitions, printed tickets and associations, and decides
 * whether a visitor's movement at a device is allowed. HasVisitorAccess calls LoadVisitorData to
 * fill IdVisitors and AllowAcess, runs a chain of checks where the first failure sets the reason,
 * then records a log row and a movement row through a new VisitorMoviments. The holiday test comes
 * from Employees, the card check from visitorCardRequisition and the anti-passback check from the
 * visitor's earlier granted movements.
 */
using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>The visitors, their tickets and associations, and the access rules for them.</summary>
    public class Visitors
    {
        private readonly string _clientId;

        public Visitors(string clientId)
        {
            _clientId = clientId;
            // Both helpers share the client id; HasVisitorAccess replaces VisitorMovs with one
            // carrying the movement's values.
            CardReq = new CardRequisition(clientId);
            VisitorMovs = new VisitorMoviments(clientId);
        }

        public string IdVisitors { get; private set; }
        public bool AllowAcess { get; private set; }
        public CardRequisition CardReq { get; set; }
        public VisitorMoviments VisitorMovs { get; set; }

        public bool LoadVisitorData(int number)
        {
            // With no row, IdVisitors becomes null and AllowAcess false; the method returns
            // whether the number exists.
            DataTable visitor = GetVisitorFromNumber(number, false);
            IdVisitors = visitor.Rows.Count > 0 ? visitor.Rows[0]["idVisitors"].ToString() : null;
            // Access needs both the enabled and the allowAccess flags set.
            AllowAcess = visitor.Rows.Count > 0 && (bool)visitor.Rows[0]["enabled"] && (bool)visitor.Rows[0]["allowAccess"];
            return visitor.Rows.Count > 0;
        }

        public bool IsVisitor(int number) => (long)Db.ExecuteScalar(_clientId, "SELECT count(*) FROM visitors WHERE number = @p0", number) > 0;

        public DataTable GetVisitor(string idVisitor, bool flag) => Db.GetDataTable(_clientId, "SELECT * FROM visitors WHERE idVisitors = @p0", idVisitor);

        public DataTable GetVisitorFromNumber(int number, bool flag) => Db.GetDataTable(_clientId, "SELECT * FROM visitors WHERE number = @p0", number);

        /// <summary>
        /// Only requisitions not yet returned link a card to a visitor.
        /// </summary>
        public DataTable GetVisitorByRfidCardNumber(string cardNumber, bool flag) =>
            Db.GetDataTable(_clientId, "SELECT v.* FROM visitors v JOIN visitorCardRequisition r ON r.idVisitors = v.idVisitors WHERE r.cardNumber = @p0 AND NOT r.returned", cardNumber);

        public DataTable GetVisitorsAssociationsUnder(string idVisitor) =>
            Db.GetDataTable(_clientId, "SELECT idVisitorsUnder FROM visitorsAssociations WHERE idVisitorsMaster = @p0", idVisitor);

        public DataTable GetVisitorsTickets(string cardNumber) => Db.GetDataTable(_clientId, "SELECT * FROM visitorsPrintTickets WHERE cardNumber = @p0", cardNumber);

        /// <summary>
        /// alreadyEnter and alreadyExit are separate flags, each set by its own method.
        /// </summary>
        public void UpdateVisitorsPrintTicketsAlreadyEnter(string idVisitorsPrintTickets) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitorsPrintTickets SET alreadyEnter = true WHERE idVisitorsPrintTickets = @p0", idVisitorsPrintTickets);

        public void UpdateVisitorsPrintTicketsAlreadyExit(string idVisitorsPrintTickets) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitorsPrintTickets SET alreadyExit = true WHERE idVisitorsPrintTickets = @p0", idVisitorsPrintTickets);

        /// <summary>Tickets are valid for the day they were printed.</summary>
        public void DeleteVisitorsPrintTickets() => Db.ExecuteNonQuery(_clientId, "DELETE FROM visitorsPrintTickets WHERE datePrint < current_date");

        /// <summary>
        /// The most recent requisition still out; "" when the visitor holds none.
        /// </summary>
        public string VisitorAlreadyHasCard(string idVisitor) =>
            (string)Db.ExecuteScalar(_clientId, "SELECT cardNumber FROM visitorCardRequisition WHERE idVisitors = @p0 AND NOT returned ORDER BY requisitionDate DESC LIMIT 1", idVisitor) ?? "";

        public void UpdateVisitor(string idVisitor, string password) =>
            Db.ExecuteNonQuery(_clientId, "UPDATE visitors SET password = @p1 WHERE idVisitors = @p0", idVisitor, password);

        /// <summary>Inserts or updates the visitor with that number; returns its id, or "-1".</summary>
        public string AddOrUpdateVisitor(int number, string name, string p3, string p4, string idDocuments, string p6, string p7, string p8, bool enabled, bool allowAccess,
            string idUser, bool p12, int p13, string p14, string idCardProfile, int p16, DateTime p17, string p18, string p19, string p20, string p21, string p22, string p23,
            string p24, string p25, string p26, string p27, DateTime p28, string p29, string p30, string p31, string p32, string p33, string p34, string p35, string p36,
            DateTime p37, DateTime p38, DateTime p39, string p40, bool p41, bool p42)
        {
            try
            {
                // Upsert keyed on number, returning the id for a new or existing visitor; an
                // update keeps idUsers as first inserted and rewrites only name and the two flags.
                return (string)Db.ExecuteScalar(_clientId, "INSERT INTO visitors (number, name, enabled, allowAccess, idUsers) VALUES (@p0, @p1, @p2, @p3, @p4) " +
                    "ON CONFLICT (number) DO UPDATE SET name = excluded.name, enabled = excluded.enabled, allowAccess = excluded.allowAccess RETURNING idVisitors",
                    number, name, enabled, allowAccess, idUser);
            }
            catch (Exception ex)
            {
                // Failures are logged with the number and reported as "-1".
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateVisitor " + number, ex);
                return "-1";
            }
        }

        /// <summary>
        /// A direction counts as entry if it equals either entry oid. A null direction, when no
        /// earlier granted movement is found, is not an entry, so a first entry passes
        /// anti-passback.
        /// </summary>
        private static bool IsEntry(string direction) => direction == Oids.oidDoorMovimentTypeEntry || direction == Oids.oidMovimentsDirectionEntry;

        /// <summary>
        /// Decides whether the visitor may pass: known and allowed, not on a forbidden holiday, with a card requisition valid for the date,
        /// no second entry without an exit (anti-passback) and inside the time zone when schedules are checked. Records the movement;
        /// returns 0 when granted, -1 when denied.
        /// </summary>
        public int HasVisitorAccess(int enrollNumber, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor, bool allowAccessOnHolidays,
            bool accessDoneByDoor, bool flag1, int toleranceEntry, int toleranceOut, bool mustCheckAccessSchedules, string cardNumber, bool isAntiPassback, int doorID,
            bool verifyQualeno, string deviceTypeOid, bool flag2)
        {
            // Computed once for the holiday rule and for IsInTimeZone.
            bool holiday = Employees.IsHoliday(_clientId, movimentDate);
            string reason = null;
            // The first failing check sets reason; null means granted. A null card becomes "",
            // letting any requisition count. Anti-passback applies only to entries: it finds the
            // latest granted movement before this one and after the newest reset ('-infinity' when
            // none). Granted entry 09:00, then entry 10:00 gives DualEntry; with a reset at 09:30
            // nothing is found and it passes.
            if (!LoadVisitorData(enrollNumber)) reason = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotIdentified);
            else if (!AllowAcess) reason = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNoAccess);
            else if (holiday && !allowAccessOnHolidays) reason = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied) + " (feriado)";
            else if (!HasValidCardRequisition(cardNumber ?? "", movimentDate)) reason = Moviments.GetMovInfoString(Moviments.MovInfoString.DocumentExpired);
            else if (isAntiPassback && IsEntry(accessDoor.DoorMovimentType) && IsEntry((string)Db.ExecuteScalar(_clientId,
                "SELECT doorMovimentType FROM visitorMoviments WHERE idVisitors = @p0 AND movimentType = @p1 AND date < @p2 " +
                "AND date > coalesce((SELECT max(date) FROM antiPassBackResets), '-infinity') ORDER BY date DESC LIMIT 1", IdVisitors, Oids.oidMovimentsTypeAccessGranted, movimentDate)))
                reason = Moviments.GetMovInfoString(Moviments.MovInfoString.DualEntry);
            else if (mustCheckAccessSchedules && !new AccessTimeZone(_clientId).IsInTimeZone(
                new Schedules(_clientId).GetTimeZonesVisitorsSchedulesDate(IdVisitors, idDevice, movimentDate), movimentDate, holiday, toleranceEntry, toleranceOut))
                reason = Moviments.GetMovInfoString(Moviments.MovInfoString.NotScheduleOfDevice);

            // Denials are recorded too, with the denied type and the reason as message, together
            // with the card number.
            VisitorMovs = new VisitorMoviments(_clientId, IdVisitors, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                reason == null ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false,
                reason ?? Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted), accessDoor, accessDoor.DoorMovimentType, cardNumber, doorID);
            // Log row first, then the movement row.
            VisitorMovs.AddMovimentsVisitorLogs(IdVisitors, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod, idDevice, accessDoor.IdDoor,
                accessDoor.DoorMovimentType, cardNumber);
            VisitorMovs.AddMoveDB(false, "");
            // 0 for granted and -1 for denied, so callers can test >= 0.
            return reason == null ? 0 : -1;
        }

        /// <summary>True when the visitor has no card requisition out, or one (of that card) valid at the date.</summary>
        private bool HasValidCardRequisition(string cardNumber, DateTime date)
        {
            // total counts the visitor's requisitions still out; valid counts those among them for
            // this card (any card when cardNumber is "") whose requisitionDate..expireDate range,
            // ends included, holds the date. The aggregate yields one row, so Rows[0] exists.
            DataRow counts = Db.GetDataTable(_clientId, "SELECT count(*) AS total, count(*) FILTER (WHERE (@p1 = '' OR cardNumber = @p1) AND @p2 BETWEEN requisitionDate AND expireDate) AS valid " +
                "FROM visitorCardRequisition WHERE idVisitors = @p0 AND NOT returned", IdVisitors, cardNumber, date).Rows[0];
            // No requisitions out means no card restriction: total 0 gives true, total 2 with
            // valid 0 gives false.
            return (long)counts["total"] == 0 || (long)counts["valid"] > 0;
        }
    }
}
