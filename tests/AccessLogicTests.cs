/*
 * Runs xUnit facts against an AccessLogic.AccessTrack built for the ClientId of the TestDatabase
 * base class. Each fact seeds rows through AddDevice, AddEmployee or raw Sql, then checks what the
 * AccessTrack members read back. The facts cover the per-device command queue, door and
 * device-type mapping, device and time-zone schedules, parsing of the six-period access-time
 * string, and the users limit. xUnit builds a new class instance for each fact, so every fact gets
 * its own AccessTrack from the constructor.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using Xunit;

namespace AccessTrack.Tests
{
    public class AccessLogicTests : TestDatabase
    {
        private readonly AccessLogic.AccessTrack _acTrack;

        public AccessLogicTests()
        {
            _acTrack = new AccessLogic.AccessTrack(ClientId);
        }

        [Fact]
        public void CommandQueueReturnsPendingCommandsOfItsKindUntilDoneOrRecentlyTouched()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel", false);
            AuxiliaryTables queue = _acTrack.Param.AllAuxTab;
            queue.CreateCommand(device, Oids.oidCommandsGrantAccess, "2", Oids.oidUsers, "");
            queue.CreateCommand(device, Oids.oidCommandsDeleteUsers, "7", Oids.oidUsers, "");
            queue.CreateCommand(device, Oids.oidCommandsRestart, "", Oids.oidUsers, "");

            // The first argument picks the kind: 1 returns only the grant, and 8 returns the
            // delete and the restart in creation order. DateTime.MinValue and new DateTime() are
            // the same value.
            DataTable grants = queue.GetCommands(1, DateTime.MinValue, DateTime.MinValue, "", "", false, "", "", 600, 0);
            DataTable others = queue.GetCommands(8, new DateTime(), new DateTime(), "", "", false, "", "", 600, 0);
            Assert.Equal(new[] { "2" }, grants.Rows.Cast<DataRow>().Select(r => r["command"].ToString()));
            Assert.Equal(new[] { Oids.oidCommandsDeleteUsers, Oids.oidCommandsRestart }, others.Rows.Cast<DataRow>().Select(r => r["idCommandsDevicesType"].ToString()));
            Assert.Equal(Oids.oidDevicesType, others.Rows[0]["type"].ToString());

            // The first command is given status 1 through UpdateCommand, and the second only has
            // its update time touched. With the window argument at 600 neither comes back. With 0
            // the touched one returns, while the one given status 1 stays out.
            queue.UpdateCommand(others.Rows[0]["idCommandsDevices"].ToString(), 1, "", "");
            queue.UpdateCommandUpdatedAt(others.Rows[1]["idCommandsDevices"].ToString());
            Assert.Empty(queue.GetCommands(8, new DateTime(), new DateTime(), "", "", false, "", "", 600, 0).Rows);
            Assert.Single(queue.GetCommands(8, new DateTime(), new DateTime(), "", "", false, "", "", 0, 0).Rows);
        }

        [Fact]
        public void DeviceDoorsAndDeviceTypes()
        {
            string device = AddDevice("ControlCardKimaldi", false);
            // Adds two doors for the device: doorType 1 on relays 1/3 as entry, and doorType 2 on
            // relays 2/4 as exit.
            Sql("INSERT INTO doors (idDevices, doorType, relayNumber, relayDenyNumber, doorMovimentType) VALUES (@p0, 1, 1, 3, @p1), (@p0, 2, 2, 4, @p2)",
                device, Oids.oidDoorMovimentTypeEntry, Oids.oidDoorMovimentTypeExit);

            // The result is keyed by device id, and each value is a Hashtable keyed by doorType.
            // So doors[2] is the second inserted row, with relay 2 and deny relay 4.
            Hashtable doors = (Hashtable)_acTrack.Doors.GetDeviceDoors(new Hashtable(), device)[device];
            Assert.Equal(2, ((Doors)doors[2]).RelayNumber);
            Assert.Equal(4, ((Doors)doors[2]).RelayDenyNumber);
            Assert.Equal(Oids.oidDoorMovimentTypeExit, ((Doors)doors[2]).DoorMovimentType);

            Assert.Equal(Devices.DeviceType.ControlCardKimaldi, Devices.GetDeviceType(_acTrack.Devs.DtDevices, device));
            // Several SDK types fold into one program type. For example, Multiscan maps to
            // Biometrico and SupremaXpass maps to Suprema.
            Assert.Equal(Devices.DeviceType.Biometrico, Devices.GetDeviceType(DeviceConnection.DevicesType.Multiscan));
            Assert.Equal(Devices.DeviceType.Suprema, Devices.GetDeviceType(DeviceConnection.DevicesType.SupremaXpass));
            Assert.Equal(Devices.DeviceType.DEVTYPE_CACCESS3, Devices.GetDeviceType(DeviceConnection.DevicesType._DEV_C3));
            Assert.Equal(Oids.oidDevicesTypeZKInbio, Devices.GetDeviceTypeOids(DeviceConnection.DevicesType.DEVTYPE_BIOMETRIC));
            Assert.Equal(FingerPrints.FPrintType.BIOSTAR, Devices.GetFingerPrintType(Devices.DeviceType.DEVTYPE_SUPREMA_XPASS));
            Assert.Equal(FingerPrints.FPrintType.ANVIZ, Devices.GetFingerPrintType(Devices.DeviceType.Anviz));
        }

        [Fact]
        public void MovementIsInTheDeviceScheduleOnlyInsideABlockOfThatDay()
        {
            string device = AddDevice("InbioPro", false);
            DateTime monday = new DateTime(2026, 12, 7);
            // A single block on day 1 from 08:00 to 12:00. The test's date is a Monday.
            Sql("INSERT INTO devicesSchedules VALUES (@p0, 1, '08:00', '12:00')", device);
            DevicesSchedules schedules = _acTrack.DevicesSchedules;

            // State is reset before each of the first two checks, so GetStringHourInterval
            // describes only the block matched at 09:00.
            schedules.InitializeThisClassVariables();
            Assert.True(schedules.IsMovementInSchedule(device, monday.AddHours(9), ref schedules));
            Assert.Equal(" (08:00 - 12:00)", schedules.GetStringHourInterval());
            schedules.InitializeThisClassVariables();
            Assert.False(schedules.IsMovementInSchedule(device, monday.AddHours(13), ref schedules));
            // The next-day check reuses the state left by the 13:00 check. It fails because no
            // block exists for that day.
            Assert.False(schedules.IsMovementInSchedule(device, monday.AddDays(1).AddHours(9), ref schedules));
        }

        [Fact]
        public void TimeZoneBlocksByDayOfWeekWithHolidaysUnderSeven()
        {
            string timeZone = NewId();
            // Day 1 gets two blocks, 08:00–12:00 and 14:00–18:00. Day 7 gets one block,
            // 10:00–11:00.
            Sql("INSERT INTO timeZonesSchedules VALUES (@p0, 1, '08:00', '12:00'), (@p0, 1, '14:00', '18:00'), (@p0, 7, '10:00', '11:00')", timeZone);
            _acTrack.AccessTimeZone.LoadAccessTimeZone(timeZone);
            Hashtable days = _acTrack.AccessTimeZone.ConvertSchedulesCollection();

            // Day 1 comes back under DayOfWeek.Monday, while day 7 stays under the plain int key
            // 7. A day with no rows, such as Tuesday, has no key at all.
            DayScheduleBlockCollection monday = (DayScheduleBlockCollection)days[DayOfWeek.Monday];
            Assert.Equal(2, monday.Count);
            Assert.Equal(14, monday[1].StartHour.Hour);
            Assert.Equal(11, ((DayScheduleBlockCollection)days[7])[0].StopHour.Hour);
            Assert.False(days.ContainsKey(DayOfWeek.Tuesday));
        }

        [Fact]
        public void SetAccessTimeCommandGivesThreePeriods()
        {
            DateTime a = DateTime.MinValue, b = a, c = a, d = a, e = a, f = a;
            // The same "HH:mm" values joined by "|" that the stub's SetAccessPeriodOfTime stores
            // under "accessTime". They are read back in order, as start and stop pairs for three
            // periods.
            DevicesSchedules.GetTimePeriods("08:00|12:30|07:45|13:00|00:00|23:59", ref a, ref b, ref c, ref d, ref e, ref f);
            Assert.Equal(new[] { "08:00", "12:30", "07:45", "13:00", "00:00", "23:59" }, new[] { a, b, c, d, e, f }.Select(t => t.ToString("HH:mm")));
        }

        [Fact]
        public void UsersLimitIsTheNumberTheLicenceLastSet()
        {
            AddEmployee(1);
            // With one employee, the limit counts as reached before any licence is set. After
            // UpdatePushServerLicence sets 2, one employee is under the limit, and adding a second
            // employee reaches it again.
            Assert.True(_acTrack.HasReachedUsersLimit(0));
            _acTrack.Devs.UpdatePushServerLicence(2, 0);
            Assert.False(_acTrack.HasReachedUsersLimit(0));
            AddEmployee(2);
            Assert.True(_acTrack.HasReachedUsersLimit(0));
        }
    }
}
