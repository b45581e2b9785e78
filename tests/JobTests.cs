/*
 * Calls the public jobs of AccessControlManager through Manager after Start(), and checks the
 * results on the terminals from Terminal(id), in the database and, where an HttpDevice listens,
 * over HTTP. Covered are user queues, POS sync, ticket cleanup, zone capacity, restarts and
 * reconnection, shutdown, grants, card and finger capture, LED text, reserves, anti-passback,
 * dynamic screens and open time zones. Some jobs block until a terminal event happens, and
 * WhileWaiting produces that event while the job waits. The last test covers LogFile on its own.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccessLogic;
using AccessTrackControlManager;
using AccessUtils;
using DeviceConnections;
using HttpDevices;
using Xunit;

namespace AccessTrack.Tests
{
    /// <summary>The public jobs of AccessControlManager, on stand-in terminals.</summary>
    public class JobTests : ProgramTest
    {
        /// <summary>
        /// Gives the message written on the processed usersToProcess row for that card.
        /// </summary>
        private static string Message(string card) => (string)Scalar("SELECT message FROM usersToProcess WHERE card = @p0 AND processed", card);

        [Fact]
        public void DeleteUsersFromDevicesDeletesAndReactivatesTheQueuedNumbers()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            // A second terminal that stays disconnected, so the delete and reactivate queues can't
            // reach every device at first.
            string away = AddDevice("ZkTecoC3BioAccessPanel", false);
            AddDevice("ZkTecoC3BioAccessPanel", false, null, ", isAdms", true); // never connected by this program: holds nothing pending
            AddEmployee(6);
            // User 5 is queued for deletion and user 6 for reactivation.
            Sql("INSERT INTO employeesToDelete VALUES (5); INSERT INTO employeesToReactivate VALUES (6)");
            Start();
            Terminal(device).SetUser(5, "x", "", "", 0, true, 0, "", null, null, null);

            Manager.DeleteUsersFromDevices();

            // The connected terminal loses 5 and gets 6 back; dwEnrollNumber is the terminal's
            // user number.
            Assert.Equal(new[] { 6 }, Terminal(device).GetUsers(0).Rows.Cast<DataRow>().Select(r => (int)r["dwEnrollNumber"]));
            Assert.Equal(2, Count("employeesToDelete") + Count("employeesToReactivate")); // kept for the terminal that is away
            // Once the away terminal is disabled, no device still waits for the queues, and the
            // second run empties them.
            Terminal(away).Enable = false;
            Manager.DeleteUsersFromDevices();
            Assert.Equal(0, Count("employeesToDelete") + Count("employeesToReactivate"));
        }

        [Fact]
        public void ProcessUsersDisablesEmployeesSendsVisitorsToTheZoneAndReportsUnknownCardsAndZones()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string employee = AddEmployee(5);
            Sql("INSERT INTO rfidCards (idEmployees, cardNumber) VALUES (@p0, 'C5')", employee);
            AddVisitor(20, "C20");
            string zone = (string)Scalar("INSERT INTO accessZones (code) VALUES ('Z1') RETURNING idAccessZones");
            Sql("INSERT INTO accessZonesDevices VALUES (@p0, @p1)", zone, device);
            // Four queue rows: C5 with code '0' and activeOrDisable 1; C20 for zone Z1; C99, a
            // card nobody holds; and C6 for the unknown zone code NOPE.
            Sql("INSERT INTO usersToProcess (card, code, activeOrDisable) VALUES ('C5', '0', 1), ('C20', 'Z1', 0), ('C99', 'Z1', 0), ('C6', 'NOPE', 0)");
            Start();
            Terminal(device).SetUser(5, "x", "", "C5", 0, true, 0, "", null, null, null);

            Manager.ProcessUsers();

            // Employee 5 is removed from the zone terminal and visitor 20 is sent to it, with card
            // C20 and enabled.
            Assert.Equal(new[] { 20 }, Terminal(device).GetUsers(0).Rows.Cast<DataRow>().Select(r => (int)r["dwEnrollNumber"]));
            Assert.Equal("C20", Terminal(device).GetUsers(20).Rows[0]["card"]);
            Assert.True((bool)Terminal(device).GetUsers(20).Rows[0]["enabled"]);
            Assert.Equal("Processado como funcionário!", Message("C5"));
            Assert.Equal("Processado como visitante!", Message("C20"));
            Assert.Equal("Não foi encontrado utilizador com o respetivo cartão!", Message("C99"));
            // C6 also matches no user, yet its message names the zone, so the zone is looked up
            // before the card.
            Assert.Equal("Não foi encontrada a zona de acesso com o respetivo código!", Message("C6"));
        }

        [Fact]
        public void SyncPOSUsersCopiesAndUpdatesTheEmployees()
        {
            // Builds a separate POS database from pos_schema.sql and stores its connection string
            // in the posConnSQLServer parameter, so that SyncPOSUsers writes there.
            Db.ExecuteNonQuery("Maintenance", "DROP DATABASE IF EXISTS accesstrack_pos WITH (FORCE)");
            Db.ExecuteNonQuery("Maintenance", "CREATE DATABASE accesstrack_pos");
            Db.ExecuteNonQuery("Pos", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos_schema.sql")));
            Sql("INSERT INTO parameters VALUES ('posConnSQLServer', @p0)", ConfigurationManager.ConnectionStrings["Pos"].ConnectionString);
            string employee = AddEmployee(5);
            Sql("INSERT INTO rfidCards (idEmployees, cardNumber) VALUES (@p0, 'C5')", employee);
            Start();

            // The first sync copies employee 5. The second picks up the new name and employee 6,
            // so later changes update existing POS rows rather than only adding new ones.
            Manager.SyncPOSUsers();
            Sql("UPDATE employees SET name = 'Maria' WHERE number = 5");
            AddEmployee(6);
            Manager.SyncPOSUsers();

            DataTable pos = Db.GetDataTable("Pos", "SELECT number, name, card FROM posUsers ORDER BY number");
            // Employee 6 has no card, so its row ends in an empty card field after the trailing
            // space.
            Assert.Equal(new[] { "5 Maria C5", "6 Funcionário 6 " }, pos.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2]));
        }

        [Fact]
        public void CleanDailyVisitorsTicketsKeepsTodaysTickets()
        {
            string visitor = AddVisitor(20);
            // One ticket was printed a day ago and one now; only today's, 5602, is kept.
            Sql("INSERT INTO visitorsPrintTickets (idVisitors, idDevices, cardNumber, datePrint) VALUES (@p0, 'd', '5601', now() - interval '1 day'), (@p0, 'd', '5602', now())", visitor);
            Start();

            Manager.CleanDailyVisitorsTickets();

            Assert.Equal("5602", Scalar("SELECT string_agg(cardNumber, ',') FROM visitorsPrintTickets"));
        }

        [Fact]
        public void CheckAccessZoneCapacitySwitchesTheRelayAndThePanelsWhenTheZoneFillsAndFrees()
        {
            string relay = AddDevice("ZkTecoC3BioAccessPanel");
            string counter = AddDevice("USB100PeopleCounter", false);
            string panel = AddDevice("Multiscan", false, Oids.oidDevicesTypeLedPanel);
            // The entry-not-allowed message has a type 0 row in window 1 and a type 1 row in
            // window 2, and the entry-allowed message has a type 0 row in window 1. The asserts
            // read these at LedWindows[0] and [1].
            Sql("INSERT INTO ledPanelMessages (idDevices, idLedPanelMessagesType, type, \"window\") VALUES (@p0, @p1, 0, 1), (@p0, @p1, 1, 2), (@p0, @p2, 0, 1)",
                panel, Oids.oidLedPanelMessagesTypeEntryNotAllowed, Oids.oidLedPanelMessagesTypeEntryAllowed);
            string zone = (string)Scalar("INSERT INTO accessZones (maxCapacity, idDevicesRelayControl, relayNumber) VALUES (2, @p0, 1) RETURNING idAccessZones", relay);
            Sql("INSERT INTO accessZonesDevices VALUES (@p0, @p1), (@p0, @p2)", zone, counter, panel);
            // 3 entries and 1 exit make 2 people, equal to the capacity of 2.
            Sql("INSERT INTO countPeople (idDevices, entryValue, exitValue) VALUES (@p0, 3, 1)", counter);
            Start();
            DeviceConnection led = Terminal(panel);

            // The zone fills: relay 1 pulses, window 0 shows red.bmp and window 1 shows the count
            // padded to four digits, "0002".
            Manager.CheckAccessZoneCapacity();
            Assert.Equal(1, Terminal(relay).RelayPulses[1]);
            Assert.Equal(Track.RootFolder + "red.bmp", led.LedWindows[0]);
            Assert.Equal("0002", led.LedWindows[1]);

            // A newer row of 3 entries and 2 exits makes 1 person. The zone frees, relay 1 pulses
            // a second time and the panel turns green.
            Sql("INSERT INTO countPeople (idDevices, entryValue, exitValue) VALUES (@p0, 3, 2)", counter);
            Manager.CheckAccessZoneCapacity();
            Assert.Equal(2, Terminal(relay).RelayPulses[1]);
            Assert.Equal(Track.RootFolder + "green.bmp", led.LedWindows[0]);
            // Each change logs its status and count: full with 2 ("1,2"), then free with 1
            // ("0,1").
            Assert.Equal("1,2 0,1", Scalar("SELECT string_agg(status || ',' || count, ' ' ORDER BY date) FROM accessZonesCapacityLog"));
            Assert.Equal(0, Scalar("SELECT lastOpenCloseStatus FROM accessZones"));
        }

        [Fact]
        public void RestartDevicesRestartsTerminalsAndQueuesACommandForAdmsOnes()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string adms = AddDevice("ZkTecoC3BioAccessPanel", false, null, ", isAdms", true);
            Start();

            Manager.RestartDevices();

            // The connected terminal is restarted once and connected again.
            Assert.Equal(1, Terminal(device).Restarts);
            Assert.True(Terminal(device).Connected);
            // The ADMS terminal is not restarted directly; a Restart command is queued for it
            // instead.
            Assert.Equal(1, Count("commandsDevices", "idDevices = @p0 AND idCommandsDevicesType = @p1", adms, Oids.oidCommandsRestart));
        }

        [Fact]
        public void CheckDevicesAndReconnectDevicesConnectTerminalsThatDropped()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string reader = AddDevice("ControlCardKimaldi");
            Doors(reader, 1, 2);
            Employee(5, "C5");
            Start();
            DeviceConnection terminal = Terminal(device);

            terminal.Disconnect();
            Manager.CheckDevices();
            // CheckDevices reconnects the same connection object.
            Assert.True(terminal.Connected);

            terminal.Disconnect();
            Manager.ReconnectDevices();
            // After ReconnectDevices, Terminal(device) is read again before asserting, and the
            // relay and card checks below show the devices still work.
            Assert.True(Terminal(device).Connected);
            Assert.True(Manager.GrantAccessDevice(device, 1));
            Terminal(reader).PresentCard("C5");
            Assert.Equal(1, Terminal(reader).RelayPulses[1]);
            Assert.Equal(1, Count("employeeMoviments"));
        }

        [Fact]
        public void CloseAndCleanDropsDeliveredAdmsCommandsAndLetsTheTerminalsGo()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string adms = AddDevice("ZkTecoC3BioAccessPanel", false, null, ", isAdms", true);
            // One Restart command already delivered and one still pending.
            Sql("INSERT INTO commandsDevices (idDevices, idCommandsDevicesType, done) VALUES (@p0, @p1, true), (@p0, @p1, false)", adms, Oids.oidCommandsRestart);
            AddEmployee(5);
            Start();

            DeviceConnection terminal = Terminal(device);

            // CloseAndClean deletes the delivered ADMS command, keeps the pending one and
            // disconnects the terminals.
            CloseAndClean();
            // After the shutdown an identification writes no movement.
            terminal.IdentifyUser(5, 1);

            Assert.False(terminal.Connected);
            Assert.Equal(1, Count("commandsDevices"));
            Assert.Equal(0, Count("employeeMoviments"));
        }

        [Fact]
        public void UpdatePushServerLicenceSetsTheUsersLimit()
        {
            AddEmployee(1);
            Start();
            // A limit of 3 users with one employee stored leaves the limit not reached.
            Manager.UpdatePushServerLicence(3, 1);
            Assert.False(Track.HasReachedUsersLimit(0));
        }

        [Fact]
        public void GrantAccessDeviceOpensTheRelayOfAReachableTerminal()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string away = AddDevice("ZkTecoC3BioAccessPanel", false);
            Start();

            Assert.True(Manager.GrantAccessDevice(device, 2));
            Assert.Equal(1, Terminal(device).RelayPulses[2]);
            // A terminal that is not connected, or an id that belongs to no device, gives false.
            Assert.False(Manager.GrantAccessDevice(away, 1));
            Assert.False(Manager.GrantAccessDevice(NewId(), 1));
        }

        [Fact]
        public void LprScreenShotGivesTheCamerasCurrentImage()
        {
            string camera = AddDevice("USB100LPR");
            Start();
            Terminal(camera).ReadPlate("NO PLATE", "/tmp/frame1.jpg");
            // Returns the image path of the camera's last plate read.
            Assert.Equal("/tmp/frame1.jpg", Manager.LprScreenShot(camera));
        }

        /// <summary>
        /// Runs the blocking job on a pool thread and repeats act every 100 ms until the job
        /// returns. The repeat matters because an act that runs before the job starts waiting would
        /// be missed.
        /// </summary>
        private static T WhileWaiting<T>(Func<T> wait, Action act)
        {
            Task<T> task = Task.Run(wait);
            while (!task.Wait(100)) act();
            return task.Result;
        }

        [Fact]
        public void ReadCardWaitsForTheNextCardPresented()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Start();
            Assert.Equal("12345", WhileWaiting(() => Manager.ReadCard(device), () => Terminal(device).PresentCard("12345")));
            // The card read is also left in the static DeviceManager.readedCard.
            Assert.Equal("12345", DeviceManager.readedCard);
        }

        [Fact]
        public void StartEnrollGivesTheTemplateOfTheFingerPlaced()
        {
            string device = AddDevice("SupremaXpass");
            Start();
            // The template bytes of the placed finger come back unchanged as the enrolment result.
            Assert.Equal(new byte[] { 1, 2, 3 }, WhileWaiting(() => Manager.StartEnroll(device), () => Terminal(device).PlaceFinger(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public void SendTextToLedPanelWritesTheWindow()
        {
            string panel = AddDevice("Multiscan", true, Oids.oidDevicesTypeLedPanel);
            Start();
            // Writes "Cheio" to window 2 of the connected LED panel.
            Assert.True(Manager.SendTextToLedPanel(panel, 2, "Cheio"));
            Assert.Equal("Cheio", Terminal(panel).LedWindows[2]);
        }

        [Fact]
        public void ProcessUsersOnDevicesTakesUnknownUsersAndSendsBackTheDatabasesOnes()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string employee = AddEmployee(5, "55");
            // The database already links employee 5 (password 55) to the terminal.
            Sql("INSERT INTO usersDevices (idDevices, idEmployees, number, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint, hasFace, hasPalm, enabled) " +
                "VALUES (@p0, @p1, 5, 0, 0, 1, 0, 0, 0, 0, 1)", device, employee);
            Start();
            // A limit of 10 users leaves room to import the terminal's unknown user.
            Track.Devs.UpdatePushServerLicence(10, 0);
            Terminal(device).SetUser(9, "Zé", "", "C9", 0, true, 0, "", null, null, null);
            // The terminal's user 5 has the name "old" and is disabled; the sync replaces it with
            // the database's employee 5.
            Terminal(device).SetUser(5, "old", "", "", 0, false, 0, "", null, null, null);

            Manager.ProcessUsersOnDevices(true);

            // Unknown user 9 is taken into the database with its name. The terminal ends with 5 as
            // the database has it and 9 with card C9, and usersDevices holds two rows.
            Assert.Equal("Zé", Scalar("SELECT name FROM employees WHERE number = 9"));
            Assert.Equal(new[] { "5 Funcionário 5 55 ", "9 Zé  C9" }, Terminal(device).GetUsers(0).Rows.Cast<DataRow>().OrderBy(r => r["dwEnrollNumber"])
                .Select(r => r["dwEnrollNumber"] + " " + r["name"] + " " + r["password"] + " " + r["card"]));
            Assert.Equal(2, Count("usersDevices"));

            // Copies employee 5's link as number 10, with no employee or visitor.
            Sql("INSERT INTO usersDevices SELECT idDevices, NULL, NULL, 10, doorsInBio, privilege, hasPassword, hasCard, hasFingerPrint, hasFace, hasPalm, enabled " +
                "FROM usersDevices WHERE number = 5"); // a user the database no longer has
            AddCommand(device, Oids.oidCommandsDeleteAndSyncUsers, "");
            Manager.CheckCommands();
            // After DeleteAndSyncUsers on this data, no command row has success 1.
            Assert.Equal(0, Count("commandsDevices", "success = 1"));
        }

        [Fact]
        public void ResetAntiPassBackLetsAVisitorEnterAgain()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string visitor = AddVisitor(20);
            // The visitor's time zone runs from 00:00 to 23:59:59, so the time check passes at any
            // test time.
            Sql("INSERT INTO visitorsTimeZones (idVisitors, idTimeZones) VALUES (@p0, @p1)", visitor, AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 59)));
            // With isAntiPassback on, a second entry by the same visitor is refused as a
            // duplicate.
            Sql("INSERT INTO parameters VALUES ('isAntiPassback', 'true')");
            Start();
            DeviceConnection terminal = Terminal(device);

            terminal.IdentifyUser(20, 1);
            Thread.Sleep(3100); // a visitor movement within three seconds of the last one is ignored
            terminal.IdentifyUser(20, 1);
            // After the reset the third identification is granted again, so relay 1 pulses twice
            // in all.
            Assert.True(Manager.ResetAntiPassBack());
            Thread.Sleep(3100);
            terminal.IdentifyUser(20, 1);

            Assert.Equal(2, terminal.RelayPulses[1]);
            Assert.Equal("Acesso permitido,Entrada duplicada,Acesso permitido", Scalar("SELECT string_agg(movInfo, ',' ORDER BY date) FROM visitorMoviments"));
        }

        [Fact]
        public void ProcessReservesSendsReservedVisitorsAndDeletesTheOthers()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            string reserved = AddVisitor(20);
            string gone = AddVisitor(21);
            // Visitor 20 holds a reserve on this device, with time zone tz1, running from an hour
            // ago to an hour from now.
            Sql("INSERT INTO reserves VALUES (@p0, @p1, 'tz1', now() - interval '1 hour', now() + interval '1 hour')", reserved, device);
            // Visitor 21 is linked to the device without a reserve, so ProcessReserves removes it
            // from the terminal and from usersDevices.
            Sql("INSERT INTO usersDevices (idDevices, idVisitors, number, doorsInBio) VALUES (@p0, @p1, 21, 0)", device, gone);
            Start();
            Terminal(device).SetUser(21, "x", "", "", 0, true, 0, "", null, null, null);

            Manager.ProcessReserves();

            DataTable users = Terminal(device).GetUsers(0);
            // Only visitor 20 is left on the terminal, with time zone tz1 from the reserve.
            Assert.Equal("20 tz1", string.Join(";", users.Rows.Cast<DataRow>().Select(r => r["dwEnrollNumber"] + " " + r["timeZone"])));
            Assert.True((bool)users.Rows[0]["enabled"]);
            Assert.Equal("20", Scalar("SELECT string_agg(number::text, ',') FROM usersDevices"));
        }

        [Fact]
        public void UpdateDynamicTextPostsTheTemplateWithTheVehiclesToTheScreen()
        {
            int port = FreePort();
            using (HttpDevice screen = new HttpDevice(port))
            {
                // The dynamic template repeats for each vehicle inside $dynamic$ of the static
                // one, and descriptionOfHtml is posted as the description.
                string tv = AddDevice("PCBoxTV", false, null, ", templateStatic, templateDynamic, descriptionOfHtml", "<table>$dynamic$</table>", "<tr>$plate$ $state$</tr>", "Cais 1");
                Sql("UPDATE devices SET port = @p0", port);
                Sql("INSERT INTO factoryRegisterVehicles (arriveTime, loadTime, finishTime, state, plate) VALUES (now(), now(), now(), 0, 'AA-11-BB')");
                Start();

                Manager.UpdateDynamicText(tv);

                // The vehicle's state 0 is written as "EM ESPERA".
                Assert.Equal("<table><tr>AA-11-BB EM ESPERA</tr></table>", screen.Text);
                Assert.Equal("Cais 1", screen.Description);
            }
        }

        [Fact]
        public void DeleteDeviceMovementsClearsTheTerminalsLogs()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Start();
            // User 99 is unknown, but the identification still leaves a log on the terminal for
            // the delete to clear.
            Terminal(device).IdentifyUser(99, 1);
            Manager.DeleteDeviceMovements();
            Assert.Empty(Terminal(device).Logs);
        }

        [Fact]
        public void CheckDevicesOpenTimeZonesKeepsTheRelayOpenOnlyInsideTheTimeZone()
        {
            int port = FreePort();
            using (HttpDevice board = new HttpDevice(port))
            {
                // The USB100LPR device has timeTrackModel LPRACCESS and points at the HttpDevice
                // board below.
                string device = AddDevice("USB100LPR", false, null, ", timeTrackModel", "LPRACCESS");
                Sql("UPDATE devices SET port = @p0", port);
                string open = AddTimeZone(TimeSpan.Zero, new TimeSpan(23, 59, 59));
                // Links the device to a time zone that covers the whole day, with the final value
                // 1.
                Sql("INSERT INTO devicesOpenTimeZones VALUES (@p0, @p1, 1)", device, open);
                Start();

                Manager.CheckDevicesOpenTimeZones();
                Assert.Equal(1, board.Relays[0]);
                // A second check inside the zone leaves relay 0 set.
                Manager.CheckDevicesOpenTimeZones();
                Assert.Equal(1, board.Relays[0]);

                // Swapping in a zero-length time zone puts the current time outside it, and the
                // next check releases relay 0.
                Sql("UPDATE devicesOpenTimeZones SET idTimeZones = @p0", AddTimeZone(TimeSpan.Zero, TimeSpan.Zero));
                Manager.CheckDevicesOpenTimeZones();
                Assert.Equal(0, board.Relays[0]);
            }
        }

        [Fact]
        public void LogFileAddsLinesToTheFile()
        {
            // GetTempFileName creates an empty file, so the read-back holds only the two lines
            // added, each on its own line in call order.
            LogFile.PathWriteLog = Path.GetTempFileName();
            LogFile.AddToFile("primeira");
            LogFile.AddToFile("segunda");
            Assert.Equal(new[] { "primeira", "segunda" }, File.ReadAllLines(LogFile.PathWriteLog));
        }
    }
}
