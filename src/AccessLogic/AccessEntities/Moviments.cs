/*
 * Keeps the fixed texts stored as movement messages, and writes and reads the employee and visitor
 * movement tables. An access check builds an EmployeeMoviments or VisitorMoviments from the
 * movement's values, calls its log method, then AddMoveDB, which inserts the values packed at
 * construction as positional parameters. The client-only constructors give instances for the read
 * and duplicate queries, which take their inputs as arguments.
 */
using System;
using System.Data;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>Movements: their messages, directions and the movement records.</summary>
    public class Moviments
    {
        /// <summary>
        /// Every value but AccessDenied has its own case in GetMovInfoString; AccessDenied takes
        /// the default text.
        /// </summary>
        public enum MovInfoString
        {
            AccessDenied, AccessGranted, DocumentExpired, DocumentForEntryExpired, DualEntry, DualExit, NoEntryBeforeExit, NormalAccess, NotIdentified,
            NotInDevicesSchedule, NotScheduleOfDevice, UserAccessGranted, UserIsNotInDeviceToExitEnter, UserNotPrintThisDevice, VisitorNoAccess, VisitorNotIdentified
        }

        public enum MovDirectionType { None, Entry, Exit }

        private readonly string _clientId;

        public Moviments(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// The default branch also answers any value outside the enum, such as (MovInfoString)99,
        /// with the access-denied text; the access checks append a bracketed suffix to that text
        /// for holiday and similar denials.
        /// </summary>
        public static string GetMovInfoString(MovInfoString info)
        {
            switch (info)
            {
                case MovInfoString.AccessGranted: return "Acesso permitido";
                case MovInfoString.DocumentExpired: return "Documento expirado";
                case MovInfoString.DocumentForEntryExpired: return "Documento expirado para entrada";
                case MovInfoString.DualEntry: return "Entrada duplicada";
                case MovInfoString.DualExit: return "Saída duplicada";
                case MovInfoString.NoEntryBeforeExit: return "Saída sem entrada";
                case MovInfoString.NormalAccess: return "Acesso normal";
                case MovInfoString.NotIdentified: return "Funcionário não identificado";
                case MovInfoString.NotInDevicesSchedule: return "Fora do horário do terminal";
                case MovInfoString.NotScheduleOfDevice: return "Fora do horário de acesso";
                case MovInfoString.UserAccessGranted: return "Acesso permitido ao utilizador";
                case MovInfoString.UserIsNotInDeviceToExitEnter: return "Utilizador não pode entrar ou sair neste terminal";
                case MovInfoString.UserNotPrintThisDevice: return "Bilhete não impresso neste terminal";
                case MovInfoString.VisitorNoAccess: return "Visitante sem acesso";
                case MovInfoString.VisitorNotIdentified: return "Visitante não identificado";
                default: return "Acesso negado";
            }
        }

        public DataTable GetMoviment(string idMoviments) =>
            Db.GetDataTable(_clientId, "SELECT * FROM employeeMoviments WHERE idMoviments = @p0", idMoviments);
    }

    /// <summary>An employee movement, and the employeeMoviments table.</summary>
    public class EmployeeMoviments
    {
        private readonly string _clientId;
        private readonly object[] _values;

        public EmployeeMoviments(string clientId)
        {
            _clientId = clientId;
        }

        /// <summary>
        /// day, month, year and flag are not stored; the date holds the day. Only IdDoor is read
        /// from door, so door must not be null.
        /// </summary>
        public EmployeeMoviments(string clientId, string idEmployee, int day, int month, int year, DateTime date, string movimentType, string idDevice, string text,
            bool flag, string movInfo, Doors door, string doorMovimentType, int doorID, bool isTimeDevice, bool isAccessDevice, bool accessControl, int eventType, string workCode)
            : this(clientId)
        {
            MovimentType = movimentType;
            _values = new object[] { idEmployee, date, movimentType, idDevice, text, movInfo, door.IdDoor, doorMovimentType, doorID, isTimeDevice, isAccessDevice, accessControl, eventType, workCode };
        }

        /// <summary>
        /// Same as the full constructor with accessControl true.
        /// </summary>
        public EmployeeMoviments(string clientId, string idEmployee, int day, int month, int year, DateTime date, string movimentType, string idDevice, string text,
            bool flag, string movInfo, Doors door, string doorMovimentType, int doorID, bool isTimeDevice, bool isAccessDevice, int eventType, string workCode)
            : this(clientId, idEmployee, day, month, year, date, movimentType, idDevice, text, flag, movInfo, door, doorMovimentType, doorID, isTimeDevice, isAccessDevice,
                true, eventType, workCode)
        {
        }

        /// <summary>
        /// Empty unless a value constructor set it.
        /// </summary>
        public string MovimentType { get; } = string.Empty;

        public void AddMoveDB()
        {
            // Passes _values as the parameters, so this needs an instance built by a value
            // constructor.
            Db.ExecuteNonQuery(_clientId, "INSERT INTO employeeMoviments (idEmployees, date, movimentType, idDevices, text, movInfo, idDoors, doorMovimentType, doorID, " +
                "isTimeDevice, isAccessDevice, accessControl, eventType, workCode) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)", _values);
        }

        /// <summary>
        /// Matches the exact timestamp: a movement of that employee number at the same instant
        /// counts as a duplicate, one a second later does not.
        /// </summary>
        public bool IsDuplicatedMovimentLog(int number, DateTime date) =>
            (long)Db.ExecuteScalar(_clientId, "SELECT count(*) FROM employeeMoviments m JOIN employees e ON e.idEmployees = m.idEmployees WHERE e.number = @p0 AND m.date = @p1",
                number, date) > 0;

        public void AddMovimentsLogs(string idEmployee, DateTime date, int day, int month, int year, int verifyMethod, string idDevice, string idDoor, string doorMovimentType)
        {
            // Writes to movimentsLogs, separate from employeeMoviments, and is where the verify
            // method is kept; day, month and year are not stored.
            Db.ExecuteNonQuery(_clientId, "INSERT INTO movimentsLogs (idEmployees, date, verifyMethod, idDevices, idDoors, doorMovimentType) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                idEmployee, date, verifyMethod, idDevice, idDoor, doorMovimentType);
        }

        /// <summary>
        /// BETWEEN includes both ends, and rows come oldest first.
        /// </summary>
        public DataTable GetEmployeeALLMovimentsFromintervalTime(string idEmployee, DateTime start, DateTime end) =>
            Db.GetDataTable(_clientId, "SELECT * FROM employeeMoviments WHERE idEmployees = @p0 AND date BETWEEN @p1 AND @p2 ORDER BY date", idEmployee, start, end);

        /// <summary>
        /// Same calendar day as date and not later than it, newest first, at most count rows. For
        /// date 14:00 and count 2 it gives the two latest movements between midnight and 14:00 of
        /// that day.
        /// </summary>
        public DataTable GetLastEmployeeMovimentsOfDate(string idEmployee, int count, DateTime date) =>
            Db.GetDataTable(_clientId, "SELECT * FROM employeeMoviments WHERE idEmployees = @p0 AND date::date = @p1::date AND date <= @p1 ORDER BY date DESC LIMIT @p2",
                idEmployee, date, count);
    }

    /// <summary>A visitor movement, and the visitorMoviments table.</summary>
    public class VisitorMoviments
    {
        private readonly string _clientId;
        private readonly object[] _values;

        /// <summary>
        /// Used for duplicate checks, which need no movement values.
        /// </summary>
        public VisitorMoviments(string clientId)
        {
            _clientId = clientId;
        }

        public VisitorMoviments(string clientId, string idVisitor, int day, int month, int year, DateTime date, string movimentType, string idDevice, string text,
            bool flag, string movInfo, Doors door, string doorMovimentType, string cardNumber, int doorID = -1)
            : this(clientId)
        {
            MovimentType = movimentType;
            // Order matches the INSERT in AddMoveDB; doorID defaults to -1 when not given.
            _values = new object[] { idVisitor, date, movimentType, idDevice, text, movInfo, door.IdDoor, doorMovimentType, cardNumber, doorID };
        }

        public string MovimentType { get; } = string.Empty;

        /// <summary>
        /// Like the employee version: an exact timestamp match, joined through the visitor number.
        /// </summary>
        public bool IsDuplicatedMovementLog(int number, DateTime date) =>
            (long)Db.ExecuteScalar(_clientId, "SELECT count(*) FROM visitorMoviments m JOIN visitors v ON v.idVisitors = m.idVisitors WHERE v.number = @p0 AND m.date = @p1",
                number, date) > 0;

        public void AddMovimentsVisitorLogs(string idVisitor, DateTime date, int day, int month, int year, int verifyMethod, string idDevice, string idDoor,
            string doorMovimentType, string cardNumber)
        {
            // Unlike the employee log, this also stores the card number.
            Db.ExecuteNonQuery(_clientId, "INSERT INTO visitorMovimentsLogs (idVisitors, date, verifyMethod, idDevices, idDoors, doorMovimentType, cardNumber) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", idVisitor, date, verifyMethod, idDevice, idDoor, doorMovimentType, cardNumber);
        }

        public void AddMoveDB(bool flag, string text)
        {
            // flag and text are not used; the stored text is the one given to the constructor.
            Db.ExecuteNonQuery(_clientId, "INSERT INTO visitorMoviments (idVisitors, date, movimentType, idDevices, text, movInfo, idDoors, doorMovimentType, cardNumber, doorID) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", _values);
        }
    }
}
