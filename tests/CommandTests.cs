/*
 * Checks that commands queued in commandsDevices are carried out on the terminals by
 * Manager.CheckCommands, or by Manager.CheckGrant for a grant. Each test builds devices and people
 * with the ProgramTest helpers and calls Start(). It then queues commands with AddCommand and only
 * afterwards runs the check, so every command is in the table when the manager reads it. Results
 * are judged in two places: on the terminal (users, logs, clock, settings, relay pulses) and on
 * the command row, which must end with done set and success equal to 1.
 */
using System;
using System.Data;
using System.Linq;
using AccessUtils;
using DeviceConnections;
using Xunit;

namespace AccessTrack.Tests
{
    /// <summary>The queue of device commands worked by AccessControlManager.CheckCommands and CheckGrant.</summary>
    public class CommandTests : ProgramTest
    {
        /// <summary>
        /// Reads the SQL expression done AND success = 1 for the row of the given command type, so
        /// the result is true only when that command finished and succeeded.
        /// </summary>
        private static bool Done(string type) => Convert.ToBoolean(Scalar("SELECT done AND success = 1 FROM commandsDevices WHERE idCommandsDevicesType = @p0", type));

        [Fact]
        public void UsersLogsClockAndSupremaCommandsAreDoneOnTheTerminal()
        {
            // The second argument is the device model that AddDevice registers, and the returned
            // id is the one Terminal and AddCommand expect.
            string device = AddDevice("SupremaXpass");
            AddEmployee(5, "1234");
            AddEmployee(6);
            AddVisitor(20);
            Start();
            DeviceConnection terminal = Terminal(device);
            // User 6 is put on the terminal and identified before the commands run. This gives the
            // DeleteUsers "6" and DeleteMovements commands a user and a log to remove, which the
            // asserts on GetUsers(6) and Logs then check.
            terminal.SetUser(6, "x", "", "", 14, true, 0, "", null, null, null);
            terminal.IdentifyUser(6, 1);
            // The first pipe-separated field is the user number; the asserts on GetUsers(5) and
            // GetUsers(20) read back the users named here.
            AddCommand(device, Oids.oidCommandsSendUser, "5|false|false|false|false|true|0|0|false");
            AddCommand(device, Oids.oidCommandsSendUser, "20|false|false|false|false|true|99|0|true");
            AddCommand(device, Oids.oidCommandsDeleteAdministrators, "");
            AddCommand(device, Oids.oidCommandsDeleteUsers, "6");
            AddCommand(device, Oids.oidCommandsDeleteMovements, "");
            AddCommand(device, Oids.oidCommandsSetClockTime, "");
            // The parameter is split on "|": "lock" and door 2 form the key door2.lock, and the
            // remaining fields 1, 3 and 4 become its value "1|3|4".
            AddCommand(device, Oids.oidCommandsSupremaSetDoor, "lock|1|2|3|4");
            AddCommand(device, Oids.oidCommandsSetSystemInfo, "volume=5");

            // A single call works through all eight queued commands, whatever their type.
            Manager.CheckCommands();

            DataRow user = terminal.GetUsers(5).Rows[0];
            Assert.Equal("1234", user["password"]);
            Assert.True((bool)user["enabled"]);
            // Sending a user also links it in usersDevices under its number on that device.
            Assert.Equal(1, Count("usersDevices", "idDevices = @p0 AND number = 5", device));
            Assert.True((bool)terminal.GetUsers(20).Rows[0]["enabled"]);
            Assert.Empty(terminal.GetUsers(6).Rows);
            Assert.Empty(terminal.Logs);
            Assert.NotNull(terminal.ClockSetAt);
            Assert.Equal("1|3|4", terminal.Settings["door2.lock"]);
            Assert.Equal("5", terminal.Settings["volume"]);
            // No row may be left undone or unsuccessful, so every command of the batch must
            // succeed for the test to pass.
            Assert.Equal(0, Count("commandsDevices", "NOT done OR success <> 1"));
        }

        [Fact]
        public void InbioCommandsAreUploadedTogetherThroughSendInbioInformation()
        {
            // The device is of the ZK Inbio type, so the four commands below are checked only
            // after the one CheckCommands call.
            string panel = AddDevice("DEVTYPE_BIOMETRIC", type: Oids.oidDevicesTypeZKInbio);
            AddEmployee(5);
            Start();
            DeviceConnection terminal = Terminal(panel);
            AddCommand(panel, Oids.oidCommandsSendUser, "5|false|false|false|false|true|1|0|false");
            // The third field, 777, ends up as user 5's card on the terminal.
            AddCommand(panel, Oids.oidCommandsSetInbioData, "5|card|777|acme|26bit|0");
            // The first field, m1, names the multicard key; the rest of the fields, "2|a|b|c|d|e",
            // are stored as its value.
            AddCommand(panel, Oids.oidCommandsSetMulticard, "m1|2|a|b|c|d|e");
            // The text before "=" is the event number and the text after it is the description, so
            // this becomes setting event.12.
            AddCommand(panel, Oids.oidCommandsSetEvents, "12=open door 1");

            Manager.CheckCommands();

            Assert.Equal("777", terminal.GetUsers(5).Rows[0]["card"]);
            Assert.Equal("2|a|b|c|d|e", terminal.Settings["multicard.m1"]);
            Assert.Equal("open door 1", terminal.Settings["event.12"]);
            Assert.Equal(0, Count("commandsDevices", "NOT done OR success <> 1"));
        }

        [Fact]
        public void GetUsersImportsTheTerminalsUsersUpToTheLicenceLimit()
        {
            // The terminal starts with two users of its own (7 with a password, card and one
            // finger template, and 8 with nothing), while the database already holds employee 1.
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            AddEmployee(1);
            Start();
            DeviceConnection terminal = Terminal(device);
            DataTable fingers = DeviceConnection.NewTemplatesTable();
            fingers.Rows.Add(0, "AAAA", 4);
            terminal.SetUser(7, "Ana", "11", "9001", 0, true, 0, "", fingers, null, null);
            terminal.SetUser(8, "Rui", "", "", 0, true, 0, "", null, null, null);
            // With a limit of 2 users and employee 1 already in the database, only one terminal
            // user fits. The assert of 2 employees shows that user 8 is not imported.
            Track.Devs.UpdatePushServerLicence(2, 0);
            AddCommand(device, Oids.oidCommandsGetUsers, "0|false|true");

            Manager.CheckCommands();

            Assert.Equal(2, Count("employees"));
            // Ana is imported with her terminal number, name and password. The lines below check
            // that her card, template and device link went into their own tables.
            string ana = (string)Scalar("SELECT idEmployees FROM employees WHERE number = 7 AND name = 'Ana' AND password = '11'");
            Assert.Equal(1, Count("rfidCards", "idEmployees = @p0 AND cardNumber = '9001'", ana));
            Assert.Equal(1, Count("fingerPrints", "idEmployees = @p0 AND template = 'AAAA'", ana));
            Assert.Equal(1, Count("usersDevices", "idDevices = @p0 AND idEmployees = @p1", device, ana));
            // The import writes one systemAudit row.
            Assert.Equal(1, Count("systemAudit"));
        }

        [Fact]
        public void MalformedCommandIsLoggedAndLeftUndone()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Start();
            // "not a number" can't be read as a user number, so the command fails.
            AddCommand(device, Oids.oidCommandsDeleteUsers, "not a number");

            Manager.CheckCommands();

            // The failed row is stamped with updatedAt but stays undone.
            Assert.Equal(1, Count("commandsDevices", "NOT done AND updatedAt IS NOT NULL"));
            // The processing flag is cleared after the failure, so a later CheckCommands is not
            // blocked by this one.
            Assert.False(AccessLogic.Parameters.isProccessingCommands);
        }

        [Fact]
        public void RebuildDevicesBuildsTheDevicesAgainFromTheDatabase()
        {
            // Two doors are set on the Kimaldi reader and employee 5 is given card C5, so the
            // reader can grant access after the rebuild.
            string reader = AddDevice("ControlCardKimaldi");
            Doors(reader, 1, 2);
            Employee(5, "C5");
            Start();
            // The rebuild command is queued after Start. The next device is then added to the
            // database only, so the manager learns of it only by rebuilding.
            AddCommand(reader, Oids.oidCommandsRebuildDevices, "");
            string added = AddDevice("ZkTecoC3BioAccessPanel");
            // Keeps the connection made at Start so the test can show it was closed by the
            // rebuild.
            DeviceConnection before = Terminal(reader);

            Manager.CheckCommands();

            Assert.True(Done(Oids.oidCommandsRebuildDevices));
            Assert.False(before.Connected);
            // Terminal(reader) now gives the connection built again. Card C5 still pulses relay 1
            // and records a movement, so doors and employees were loaded afresh.
            Terminal(reader).PresentCard("C5");
            Assert.Equal(1, Terminal(reader).RelayPulses[1]);
            Assert.Equal(1, Count("employeeMoviments"));
            // The device added after Start can now be granted access, which proves the rebuild
            // read it from the database.
            Assert.True(Manager.GrantAccessDevice(added, 1));
            Assert.True(Terminal(added).Connected);
        }

        [Fact]
        public void CheckGrantPulsesTheRelayOfTheCommand()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Start();
            // The parameter is the relay number: "2" is read back as RelayPulses[2].
            AddCommand(device, Oids.oidCommandsGrantAccess, "2");

            // CheckGrant, not CheckCommands, carries out the grant command and marks it done.
            Manager.CheckGrant();

            Assert.Equal(1, Terminal(device).RelayPulses[2]);
            Assert.True(Done(Oids.oidCommandsGrantAccess));
        }
    }
}
