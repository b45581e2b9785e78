/*
 * Checks the access decisions of AccessLogic against rows written straight into the test database:
 * employee and visitor rules, parking sensor order, QR codes and licence plates. Each test sets up
 * time zones, people and doors through the TestDatabase helpers. It then calls the rule at one
 * point in time and reads back both the answer and the movInfo text of the newest movement row.
 * The device the rules run on is added unreachable, so no listener stands behind it.
 */
using System;
using System.Collections;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using Xunit;

namespace AccessTrack.Tests
{
    /// <summary>The access rules of AccessLogic and the decisions built on them.</summary>
    public class RuleTests : TestDatabase
    {
        /// <summary>
        /// A fixed day at midnight; every attempt adds hours or days to it, so the time-zone blocks
        /// apply at known times.
        /// </summary>
        private static readonly DateTime Monday = new DateTime(2030, 1, 7);
        private readonly string _device;

        public RuleTests()
        {
            _device = AddDevice("ZkTecoC3BioAccessPanel", false);
        }

        private static void GiveTimeZone(string table, string column, string id, string timeZone) =>
            Sql("INSERT INTO " + table + " (" + column + ", idTimeZones) VALUES (@p0, @p1)", id, timeZone);

        /// <summary>
        /// Only the number, the time and the holiday, vacation, absence and exit-tolerance
        /// arguments vary; every other argument is the same in each call, and each call makes new
        /// Employees and Doors objects.
        /// </summary>
        private bool Employee(int number, DateTime when, bool holidays = false, bool vacations = false, bool absences = false, int toleranceOut = 0) =>
            new Employees(ClientId).HasEmployeeAccess(number, _device, when, 1, new Doors(ClientId), holidays, vacations, absences, false, 0, toleranceOut, true, true,
                -1, -1, -1, 0, "-1", false, false);

        /// <summary>
        /// Each check comes right after an attempt no earlier than the ones before it, so ordering
        /// by date yields that attempt's text.
        /// </summary>
        private static object LastMovInfo(string table) => Scalar("SELECT movInfo FROM " + table + " ORDER BY date DESC LIMIT 1");

        [Fact]
        public void EmployeeMustBeKnownEnabledAndInsideTheTimeZoneWithItsTolerance()
        {
            // The only block runs from 09:00 to 10:00, on every day.
            string timeZone = AddTimeZone(new TimeSpan(9, 0, 0), new TimeSpan(10, 0, 0));
            GiveTimeZone("employeesTimeZones", "idEmployees", AddEmployee(5), timeZone);
            GiveTimeZone("employeesTimeZones", "idEmployees", AddEmployee(6, enabled: false), timeZone);

            Assert.False(Employee(99, Monday.AddHours(9.5)));
            Assert.Equal("Funcionário não identificado", LastMovInfo("employeeMoviments"));
            // Employee 6 has the same time zone but is disabled, so only the enabled flag refuses
            // it.
            Assert.False(Employee(6, Monday.AddHours(9.5)));
            Assert.True(Employee(5, Monday.AddHours(9.5)));
            // 603 minutes is 10:03, past the 10:00 stop, so access is refused; 604 minutes is
            // 10:04, which passes with a toleranceOut of 5 minutes.
            Assert.False(Employee(5, Monday.AddMinutes(603)));
            Assert.Equal("Fora do horário de acesso", LastMovInfo("employeeMoviments"));
            Assert.True(Employee(5, Monday.AddMinutes(604), toleranceOut: 5));
            Assert.Equal("Acesso permitido", LastMovInfo("employeeMoviments"));
        }

        [Fact]
        public void HolidaysVacationsAndAbsencesFollowTheirParameters()
        {
            string employee = AddEmployee(5);
            GiveTimeZone("employeesTimeZones", "idEmployees", employee, AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 0)));
            // The block spans the whole day, so the only things that can refuse access are the
            // holiday on Monday, the vacation on Tuesday and the absence on Wednesday.
            Sql("INSERT INTO holidays VALUES (@p0, 'Natal')", Monday);
            Sql("INSERT INTO vacations VALUES (@p0, @p1)", employee, Monday.AddDays(1));
            Sql("INSERT INTO absences VALUES (@p0, @p1)", employee, Monday.AddDays(2));

            // Each of those days is refused while its flag is false and accepted an hour later
            // with the flag true.
            Assert.False(Employee(5, Monday.AddHours(10)));
            Assert.True(Employee(5, Monday.AddHours(11), holidays: true));
            Assert.False(Employee(5, Monday.AddDays(1).AddHours(10)));
            Assert.True(Employee(5, Monday.AddDays(1).AddHours(11), vacations: true));
            Assert.False(Employee(5, Monday.AddDays(2).AddHours(10)));
            Assert.True(Employee(5, Monday.AddDays(2).AddHours(11), absences: true));
        }

        /// <summary>
        /// The assertions treat a negative result as refusal and zero or more as acceptance.
        /// </summary>
        private int Visitor(int number, DateTime when, string card = "", bool antiPassback = false) =>
            new Visitors(ClientId).HasVisitorAccess(number, _device, when, 1, new Doors(ClientId), false, false, false, 0, 0, true, card, antiPassback, -1, false,
                Oids.oidDevicesTypeZKC3, false);

        [Fact]
        public void VisitorMustBeAllowedWithAValidCardAndNotEnterTwice()
        {
            string timeZone = AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 0));
            GiveTimeZone("visitorsTimeZones", "idVisitors", AddVisitor(20, "C20"), timeZone);
            string refused = AddVisitor(21);
            GiveTimeZone("visitorsTimeZones", "idVisitors", refused, timeZone);
            Sql("UPDATE visitors SET allowAccess = false WHERE idVisitors = @p0", refused);
            string expired = AddVisitor(22);
            GiveTimeZone("visitorsTimeZones", "idVisitors", expired, timeZone);
            Sql("INSERT INTO visitorCardRequisition (idVisitors, cardNumber, requisitionDate, expireDate) VALUES (@p0, 'C22', @p1, @p2)", expired, Monday.AddDays(-10), Monday.AddDays(-1));

            Assert.True(Visitor(21, Monday.AddHours(9)) < 0);
            Assert.Equal("Visitante sem acesso", LastMovInfo("visitorMoviments"));
            Assert.True(Visitor(22, Monday.AddHours(9.5), "C22") < 0);
            Assert.Equal("Documento expirado", LastMovInfo("visitorMoviments"));
            // With antiPassback on, a second entry by visitor 20 an hour later is refused; without
            // it the 11:00 entry passes, while card C99, which is not the requisitioned one, is
            // refused.
            Assert.True(Visitor(20, Monday.AddHours(9), "C20", true) >= 0);
            Assert.True(Visitor(20, Monday.AddHours(10), "C20", true) < 0);
            Assert.Equal("Entrada duplicada", LastMovInfo("visitorMoviments"));
            Assert.True(Visitor(20, Monday.AddHours(11), "C20") >= 0);
            Assert.True(Visitor(20, Monday.AddHours(12), "C99") < 0);
        }

        [Fact]
        public void ActiveSensorGivesTheLotAndTheDirection()
        {
            string lot = (string)Scalar("INSERT INTO parkingLots (maxCapacity) VALUES (10) RETURNING idParkingLots");
            Sql("INSERT INTO parkingLotSensors VALUES (@p0, 1, @p1, 1), (@p0, 2, @p1, 2)", _device, lot);
            ParkingLotSensors sensor = new ParkingLotSensors(ClientId);

            // The sensor object is passed by ref to its own method, so the direction and lot are
            // read from it afterwards; keys 1 and 2 match the numbers in the sensor rows, and only
            // key 1 at 1 gives an entry, only key 2 at 1 an exit, and both at 0 gives false.
            Assert.True(sensor.GetSensorsSequence(new Hashtable { { 1, 1 }, { 2, 0 } }, _device, ref sensor));
            Assert.Equal(Moviments.MovDirectionType.Entry, sensor.MovDirection);
            Assert.Equal(lot, sensor.IdParkingLots);
            Assert.True(sensor.GetSensorsSequence(new Hashtable { { 1, 0 }, { 2, 1 } }, _device, ref sensor));
            Assert.Equal(Moviments.MovDirectionType.Exit, sensor.MovDirection);
            Assert.False(sensor.GetSensorsSequence(new Hashtable { { 1, 0 }, { 2, 0 } }, _device, ref sensor));
        }

        [Fact]
        public void QRCodeOfAnEmployeeOpensTheRelayOfItsDoorOnlyWhenAllowed()
        {
            string board = AddDevice("USB100LPR", false);
            // The door sits on the rule device, but idDevicesRelay names the board, so an allowed
            // QR code yields the board and relay 2.
            Sql("INSERT INTO doors (idDevices, doorType, relayNumber, doorMovimentType, idDevicesRelay) VALUES (@p0, 1, 2, @p1, @p2)", _device, Oids.oidDoorMovimentTypeEntry, board);
            string allowed = AddEmployee(5);
            GiveTimeZone("employeesTimeZones", "idEmployees", allowed, AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 0)));
            string outside = AddEmployee(6);
            // A block from 00:00 to 00:00 leaves employee 6 refused at 09:00, which gives relay
            // -1.
            GiveTimeZone("employeesTimeZones", "idEmployees", outside, AddTimeZone(TimeSpan.Zero, TimeSpan.Zero));

            Shared.CheckEmployeeQRCode(ClientId, allowed, Monday.AddHours(9), "", Oids.oidUsers, _device, null, null, null, null, out string idDevice, out int relay, 0);
            Assert.Equal(board, idDevice);
            Assert.Equal(2, relay);
            Shared.CheckEmployeeQRCode(ClientId, outside, Monday.AddHours(9), "", Oids.oidUsers, _device, null, null, null, null, out idDevice, out relay, 0);
            Assert.Equal(-1, relay);
            // Both attempts are written as movements, the refused one as well as the allowed one.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT count(*) FROM employeeMoviments")));
        }

        [Fact]
        public void KnownPlateOpensTheGateUnknownPlateDoesNot()
        {
            AccessLogic.AccessTrack acTrack = new AccessLogic.AccessTrack(ClientId);
            string employee = AddEmployee(5);
            GiveTimeZone("employeesTimeZones", "idEmployees", employee, AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 59)));
            // The plate is stored in upper case and looked up below in lower case, and the test
            // expects it to match.
            Sql("INSERT INTO vehicles (plate, idEmployees) VALUES ('AA-00-AA', @p0)", employee);
            Sql("INSERT INTO gates (idDevices) VALUES (@p0)", _device);
            string idDevice = "";
            int relay = 0;

            Shared.ProccessPlate(ClientId, _device, "f.jpg", "XX-99-XX", acTrack.Devs, acTrack.Gates, null, null, acTrack.Param, null, acTrack.VisitorMoviments, null, ref idDevice, ref relay);
            Assert.Equal("-1", idDevice);
            Assert.Equal(-1, relay);
            Shared.ProccessPlate(ClientId, _device, "f.jpg", "aa-00-aa", acTrack.Devs, acTrack.Gates, null, null, acTrack.Param, null, acTrack.VisitorMoviments, null, ref idDevice, ref relay);
            Assert.Equal(_device, idDevice);
            Assert.Equal(1, relay);
            // Opening the gate stamps lastOpen on its row.
            Assert.NotNull(Scalar("SELECT lastOpen FROM gates"));
        }
    }
}
