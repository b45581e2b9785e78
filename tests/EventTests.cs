/*
 * Drives terminal events (identifications, card reads, key presses, plate and tag reads, sensor
 * changes, people counts and pushes from the Suprema, Virdi and ADMS servers) and checks their
 * effects. The effects checked are movement rows, relay pulses, LCD and LED text, and parking and
 * zone counts. Each test adds devices and people, calls Start(), and then acts on the objects
 * Terminal(id) returns; the movements are recorded during those calls. Several tests point a
 * device's port at an HttpDevice on a free port, so relay boards and screens can be read back over
 * HTTP.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AccessUtils;
using DeviceConnections;
using HttpDevices;
using Xunit;

namespace AccessTrack.Tests
{
    /// <summary>The jobs that start at a terminal: from the stand-in's act through the handler to the records and the relays.</summary>
    public class EventTests : ProgramTest
    {
        /// <summary>
        /// Two fixed device ids for the ticket test. Fogueteiro is given to the reader so that its
        /// tickets match it, while Pragal only marks ticket 5604 as printed for another device.
        /// </summary>
        private const string Pragal = "d3ccff05-4988-43a9-994c-926d6b1c3940", Fogueteiro = "2b0d4069-7583-4add-8b11-dcd6edf49043";

        /// <summary>
        /// Links the new visitor to the AllDay() time zone, so the visitor passes time checks.
        /// AddVisitor alone leaves a visitor with no zone, and that visitor is denied.
        /// </summary>
        private static string Visitor(int number, string card = null)
        {
            string id = AddVisitor(number, card);
            Sql("INSERT INTO visitorsTimeZones (idVisitors, idTimeZones) VALUES (@p0, @p1)", id, AllDay());
            return id;
        }

        /// <summary>
        /// Joins the movInfo texts with commas in date order, so an assert can check the whole
        /// sequence of outcomes in one string.
        /// </summary>
        private static string MovInfos(string table) => (string)Scalar("SELECT string_agg(movInfo, ',' ORDER BY date) FROM " + table);

        /// <summary>
        /// Returns 0 for a relay with no entry in RelayPulses, so an assert on a relay that never
        /// pulsed reads 0 instead of failing on a missing key.
        /// </summary>
        private static int Pulses(DeviceConnection terminal, int relay) => terminal.RelayPulses.TryGetValue(relay, out int n) ? n : 0;

        [Fact]
        public void UserIdentifiedAtATerminalIsGrantedOrDeniedAndTheZoneChecked()
        {
            string device = AddDevice("ZkTecoC3BioAccessPanel");
            Employee(5);
            // Employee 6 gets a time zone that starts and ends at midnight, so any identification
            // falls outside it. Its movement is recorded as "Fora do horário de acesso".
            Sql("INSERT INTO employeesTimeZones (idEmployees, idTimeZones) VALUES (@p0, @p1)", AddEmployee(6), AddTimeZone(TimeSpan.Zero, TimeSpan.Zero));
            Visitor(20);
            // The zone has capacity 1 and controls relay 3 of the same device. Its countPeople row
            // already holds 1 entry and 0 exits, and relay 3 pulses once after the first grant.
            string zone = (string)Scalar("INSERT INTO accessZones (maxCapacity, idDevicesRelayControl, relayNumber) VALUES (1, @p0, 3) RETURNING idAccessZones", device);
            Sql("INSERT INTO accessZonesDevices VALUES (@p0, @p1); INSERT INTO countPeople (idDevices, entryValue, exitValue) VALUES (@p1, 1, 0)", zone, device);
            Start();
            DeviceConnection terminal = Terminal(device);

            terminal.IdentifyUser(5, 1);
            Assert.Equal(1, Pulses(terminal, 1));
            Assert.Equal(1, Pulses(terminal, 3));
            terminal.IdentifyUser(6, 1);
            // Number -1 matches no user: relay 1 keeps its single pulse and no movement row is
            // written for it.
            terminal.IdentifyUser(-1, 1);
            Assert.Equal(1, Pulses(terminal, 1));
            terminal.IdentifyUser(20, 1);
            // Text written between the two visitor identifications; the final assert shows the LCD
            // ends empty.
            terminal.WriteToLCD(0, 0, "x");
            terminal.IdentifyUser(20, 1); // within three seconds of the last visitor: ignored
            Assert.Equal(2, Pulses(terminal, 1));
            // Only two employee movements exist, for 5 and 6, which confirms that the unknown -1
            // left no row.
            Assert.Equal("Acesso permitido,Fora do horário de acesso", MovInfos("employeeMoviments"));
            Assert.Equal("Acesso permitido", MovInfos("visitorMoviments"));
            Assert.Equal("", terminal.LcdText);
        }

        [Fact]
        public void PanelThatDecidesItselfHasItsMovementRecorded()
        {
            // The C3 panel is added with processMoviments false. Its identification is recorded,
            // but relay 1 is not pulsed, as the last assert checks.
            string panel = AddDevice("_DEV_C3", true, Oids.oidDevicesTypeZKC3, ", processMoviments", false);
            Employee(5);
            // Door 1 is a time door and not an access door, so the movement is stored with
            // isTimeDevice true and isAccessDevice false.
            Sql("INSERT INTO devicesInbioConfigurations (idDevices, doorNumber, isTimeDoor, isAccessDoor) VALUES (@p0, 1, 1, 0)", panel);
            Start();

            Terminal(panel).IdentifyUser(5, 1, doorId: "1");

            Assert.Equal("Acesso normal", MovInfos("employeeMoviments"));
            Assert.Equal(1, Count("employeeMoviments", "isTimeDevice AND NOT isAccessDevice"));
            // Besides the movement, one row goes to movimentsLogs.
            Assert.Equal(1, Count("movimentsLogs"));
            Assert.Equal(0, Pulses(Terminal(panel), 1));
        }

        [Fact]
        public void AnvizAndVirdiIdentificationsOpenTheirDoors()
        {
            // The Anviz device is identified by idAnviz 77; the Virdi devices carry terminal
            // numbers 3 and 4.
            string anviz = AddDevice("Anviz", true, null, ", idAnviz", "77");
            string virdi = AddDevice("VirdiServerBiometric", true, null, ", number", "3");
            AddDevice("VirdiServerBiometric", true, null, ", number", "4");
            // Both Virdi devices get the port of the first, so they share one server, and Log(3,
            // ...) is routed to the device numbered 3.
            Sql("UPDATE devices SET port = (SELECT port FROM devices WHERE idDevices = @p0) WHERE model = 'VirdiServerBiometric'", virdi);
            Employee(5);
            Start();

            Terminal(anviz).IdentifyUser(5, 1);
            Terminal(virdi)._virdiServer.Log(3, "5", DateTime.Now.AddSeconds(-1));
            // User 99 is unknown: it is recorded as a movement but not as a grant, giving 3
            // movements of which 2 are granted.
            Terminal(virdi)._virdiServer.Log(3, "99", DateTime.Now);

            Assert.Equal(1, Pulses(Terminal(anviz), 1));
            Assert.Equal(1, Pulses(Terminal(virdi), 1));
            Assert.Equal(2, Count("employeeMoviments", "movimentType = @p0", Oids.oidMovimentsTypeAccessGranted));
            Assert.Equal(3, Count("employeeMoviments"));
        }

        [Fact]
        public void SupremaLogsAreRecordedOnceAndTheTimeTerminalAlternates()
        {
            string access = AddDevice("SupremaXpass", true, null, ", serialNumber", "SN1");
            // SN2 is a time terminal that is not an access terminal, and SN3 is marked as a time
            // terminal. All three share the first one's port and so one Suprema server.
            string time = AddDevice("SupremaXpass", true, null, ", serialNumber, isTimeDevice, isAccessDevice", "SN2", true, false);
            AddDevice("SupremaXpass", true, null, ", serialNumber, isTimeDevice", "SN3", true);
            Employee(5);
            AddEmployee(6);
            Visitor(20);
            AddVisitor(21);
            // Sets the timeBetweenMovs parameter to 60 for the program to read.
            Sql("INSERT INTO parameters VALUES ('timeBetweenMovs', '60')");
            Sql("UPDATE devices SET port = (SELECT port FROM devices WHERE idDevices = @p0)", access);
            Start();
            SupremaServer.SupremaServerService server = Terminal(access)._supremaServer;
            DateTime at = DateTime.Now.AddHours(-3);

            // Five time logs from three hours ago give four movements alternating entry and exit,
            // so one of the five is not recorded.
            server.Log("", "SN1", 5, at, 0, 1);
            server.Log("", "SN1", 5, at.AddSeconds(10), 0, 1);
            server.Log("", "SN1", 5, at.AddMinutes(5), 1, 1);
            server.Log("", "SN2", 5, at.AddMinutes(10), 5, 1);
            server.Log("", "SN2", 5, at.AddMinutes(12), 5, 1);
            Assert.Equal(string.Join(",", Oids.oidMovimentsTypeEntryWork, Oids.oidMovimentsTypeExitWork, Oids.oidMovimentsTypeEntryWork, Oids.oidMovimentsTypeExitWork),
                Scalar("SELECT string_agg(movimentType, ',' ORDER BY date) FROM employeeMoviments"));

            // A log with the current time on SN1 grants employee 5, and relay 0 pulses once.
            server.Log("", "SN1", 5, DateTime.Now, 5, 109);
            Assert.Equal(1, Pulses(Terminal(access), 0));
            Assert.Equal(1, Count("employeeMoviments", "movimentType = @p0", Oids.oidMovimentsTypeAccessGranted));
            server.Log("", "SN1", 20, DateTime.Now, 5, 1);
            Assert.Equal(1, Count("visitorMoviments", "movimentType = @p0", Oids.oidMovimentsTypeAccessGranted));

            // cards outside any time zone block: denied, and so recorded
            server.Log("", "SN1", 21, DateTime.Now, 5, 109);
            // Employee 6 was added without a time zone. It is denied on SN3, and relay 0 of SN1
            // stays at one pulse.
            server.Log("", "SN3", 6, DateTime.Now, 5, 109);
            Assert.Equal(1, Pulses(Terminal(access), 0));
            Assert.Equal(1, Count("visitorMoviments", "movimentType = @p0", Oids.oidMovimentsTypeAccessDenied));
            Assert.Equal(1, Count("employeeMoviments", "movimentType = @p0 AND movInfo = 'Acesso Negado'", Oids.oidMovimentsTypeAccessDenied));
        }

        [Fact]
        public void KimaldiCardsOfEmployeesAndVisitorsOpenTheDoor()
        {
            string reader = AddDevice("ControlCardKimaldi");
            Doors(reader, 1, 2);
            Employee(5, "C5");
            Visitor(20, "C20");
            Start();

            Terminal(reader).PresentCard("C5");
            Terminal(reader).PresentCard("C20");

            Assert.Equal(2, Pulses(Terminal(reader), 1));
            // Rearranged, this says the two movement tables hold 2 rows together, one for each
            // card presented.
            Assert.Equal(1, Count("employeeMoviments") + Count("visitorMoviments") - 1);
        }

        [Fact]
        public void PasswordModeGrantsOnTheCardOwnersPinOnly()
        {
            // The keyboard uses PASSWORD authentication, so a card only starts a PIN prompt.
            string keyboard = AddDevice("KimaldiKeyboard", true, null, ", autenticationType", "PASSWORD");
            Doors(keyboard, 1, 2);
            Employee(5, "C5", "1234");
            Start();
            DeviceConnection reader = Terminal(keyboard);

            reader.PresentCard("C5");
            Assert.Equal("Introduza Password: ", reader.LcdText);
            // The keys are collected until "#"; 1234 matches the PIN of card C5's owner, so relay
            // 1 pulses and the LCD returns to the card prompt.
            foreach (string key in new[] { "1", "2", "3", "4", "#" }) reader.PressKey(key);
            Assert.Equal(1, Pulses(reader, 1));
            Assert.Equal("Aproxime o cartão", reader.LcdText);

            reader.PresentCard("C5");
            // PIN 99 does not match: no new pulse, and the LCD shows the wrong-password text.
            foreach (string key in new[] { "9", "9", "#" }) reader.PressKey(key);
            Assert.Equal(1, Pulses(reader, 1));
            Assert.Equal("Password errada", reader.LcdText);
        }

        [Fact]
        public void QualenoTicketsEnterOnceWithinTheirTimeAndExitOnTheirLine()
        {
            string station = AddDevice("ControlCardKimaldi");
            // The reader takes the Fogueteiro id so that tickets printed for that device belong to
            // it.
            Sql("UPDATE devices SET idDevices = @p0 WHERE idDevices = @p1", Fogueteiro, station);
            Doors(Fogueteiro, 1, 2);
            string visitor = Visitor(20);
            // verifyQualeno turns on the ticket checks this test relies on.
            Sql("INSERT INTO parameters VALUES ('verifyQualeno', 'true')");
            // Four tickets: 5601 printed now and not yet used; 5602 printed 20 minutes ago; 5603
            // printed 61 minutes ago and already used; 5604 printed for Pragal and already used.
            Sql("INSERT INTO visitorsPrintTickets (idVisitors, idDevices, cardNumber, datePrint, alreadyEnter) VALUES " +
                "(@p0, @p1, '5601', now(), false), (@p0, @p1, '5602', now() - interval '20 minutes', false), (@p0, @p1, '5603', now() - interval '61 minutes', true), " +
                "(@p0, @p2, '5604', now(), true)", visitor, Fogueteiro, Pragal);
            Start();
            DeviceConnection reader = Terminal(Fogueteiro);

            // Traced against the assert below: 5601 is granted on door 1, the second 5601 is a
            // duplicate entry, and 5602 is expired for entry. On door 2, 5603 is expired and 5604
            // is refused on this terminal. Only the first read pulses a relay.
            reader.PresentCard("5601");
            reader.PresentCard("5601");
            reader.PresentCard("5602");
            reader.PresentCard("5603", 2);
            reader.PresentCard("5604", 2);

            Assert.Equal(1, Pulses(reader, 1));
            Assert.Equal(0, Pulses(reader, 2));
            Assert.Equal("Acesso permitido ao utilizador,Entrada duplicada,Documento expirado para entrada,Documento expirado," +
                "Utilizador não pode entrar ou sair neste terminal", MovInfos("visitorMoviments"));
        }

        [Fact]
        public void ExitButtonOpensTheExitDoorParkingSensorsCountTheLotAndAFullLotTurnsCardsAway()
        {
            // The lot has capacity 1, and the reader has two doors and two lot sensors on inputs 1
            // and 2.
            string lot = (string)Scalar("INSERT INTO parkingLots (maxCapacity) VALUES (1) RETURNING idParkingLots");
            string reader = AddDevice("ControlCardKimaldi", true, null, ", idParkingLots", lot);
            Doors(reader, 1, 2);
            Sql("INSERT INTO parkingLotSensors VALUES (@p0, 1, @p1, 1), (@p0, 2, @p1, 2)", reader, lot);
            Employee(5, "C5");
            // Employee 6 is given group code "02", the group that still enters when the lot is
            // full.
            Sql("UPDATE employees SET groupCode = '02' WHERE idEmployees = @p0", Employee(6, "C6"));
            string gate = AddDevice("ZkTecoC3BioAccessPanel", true, null, ", idParkingLots", lot);
            Visitor(20);
            Start();
            DeviceConnection controller = Terminal(reader);

            // The exit button pulses relay 2, the exit door.
            controller.PressButton();
            Assert.Equal(1, Pulses(controller, 2));

            // Each pass sets exactly one input active or none. Input 1 adds a car and input 2
            // takes one away, so the run 1, 0, 2, 0, 2 counts +1 then -1, and the second exit
            // leaves the count at 0, not -1.
            foreach (int active in new[] { 1, 0, 2, 0, 2 })
                controller.ChangeDigitalInputs(new Hashtable { { 1, active == 1 ? 1 : 0 }, { 2, active == 2 ? 1 : 0 }, { 3, 0 }, { 4, 0 } });
            Assert.Equal(0, Scalar("SELECT actualOcupation FROM parkingLots"));
            // Input 1 alone fills the lot: occupancy 1 of capacity 1.
            controller.ChangeDigitalInputs(new Hashtable { { 1, 1 }, { 2, 0 }, { 3, 0 }, { 4, 0 } });
            Assert.Equal(1, Scalar("SELECT actualOcupation FROM parkingLots"));

            // the lot is full: only group "02" enters
            controller.PresentCard("C5");
            controller.PresentCard("C6");
            Assert.Equal(1, Pulses(controller, 1));
            // Granting C6 leaves occupancy at 1, so the count comes from the sensors only, not
            // from granted cards.
            Assert.Equal(1, Scalar("SELECT actualOcupation FROM parkingLots"));
            Assert.Equal("Acesso negado (parque cheio),Acesso permitido", MovInfos("employeeMoviments"));
            // The C3 gate belongs to the same full lot, so visitor 20 gets no pulse there.
            Terminal(gate).IdentifyUser(20, 1);
            Assert.Equal(0, Pulses(Terminal(gate), 1));
        }

        [Fact]
        public void AdmsPushOpensTheDoorOnTheRelayBoardForEmployeesFoundByIdOrCard()
        {
            int port = FreePort();
            using (HttpDevice board = new HttpDevice(port))
            {
                // The USB100LPR device stands for the relay board on the HttpDevice port, with
                // releaseTime 1.
                string relays = AddDevice("USB100LPR", false, null, ", releaseTime", 1);
                Sql("UPDATE devices SET port = @p0 WHERE idDevices = @p1", port, relays);
                string adms = AddDevice("ZkTecoC3BioAccessPanel", false, null, ", isAdms", true);
                // The ADMS panel's entry door is wired to relay 1 of that board through
                // idDevicesRelay.
                Sql("INSERT INTO doors (idDevices, doorType, relayNumber, doorMovimentType, idDevicesRelay) VALUES (@p0, 1, 1, @p1, @p2)", adms, Oids.oidDoorMovimentTypeEntry, relays);
                string employee = Employee(5, "123456");
                Start();
                PushServer.PushServerService server = Terminal(adms)._pushServer;

                // Three pushes: by employee id with no card, by card 123456, and by "1E240", which
                // is 123456 in hexadecimal. Each of the three must open the board.
                foreach (string[] push in new[] { new[] { employee, "" }, new[] { "-1", "123456" }, new[] { "-1", "1E240" } })
                {
                    server.Push(adms, "SN9", push[0], push[1], DateTime.Now, 0);
                    Assert.Equal(1, board.Relays[0]);
                    // Waits longer than the release time, so the relay has closed again before the
                    // next push.
                    Thread.Sleep(1600);
                    Assert.Equal(0, board.Relays[0]);
                }
                Assert.Equal(3, Count("employeeMoviments", "movimentType = @p0", Oids.oidMovimentsTypeAccessGranted));
            }
        }

        [Fact]
        public void KnownPlateOpensTheGateAndNoPlateIsIgnored()
        {
            string camera = AddDevice("USB100LPR");
            Sql("INSERT INTO vehicles (plate, idEmployees) VALUES ('AA-00-AA', @p0)", Employee(5));
            Start();

            // The "NO PLATE" read is ignored; only the known plate pulses relay 1 and records one
            // movement.
            Terminal(camera).ReadPlate("NO PLATE", "/tmp/p0.jpg");
            Terminal(camera).ReadPlate("AA-00-AA", "/tmp/p1.jpg");

            Assert.Equal(1, Pulses(Terminal(camera), 1));
            Assert.Equal(1, Count("employeeMoviments"));
        }

        [Fact]
        public void PeopleCountedSwitchTheZoneRelayOnceAndThePanels()
        {
            string relay = AddDevice("ZkTecoC3BioAccessPanel");
            string counter = AddDevice("USB100PeopleCounter", false, null, ", ipAddress", "127.0.0.2");
            string panel = AddDevice("Multiscan", false, Oids.oidDevicesTypeLedPanel);
            Sql("INSERT INTO ledPanelMessages (idDevices, idLedPanelMessagesType, type) VALUES (@p0, @p1, 1), (@p0, @p2, 0)",
                panel, Oids.oidLedPanelMessagesTypeEntryNotAllowed, Oids.oidLedPanelMessagesTypeEntryAllowed);
            // Capacity 2, controlled through relay 1 of the C3 panel. The counter and the LED
            // panel both belong to the zone.
            string zone = (string)Scalar("INSERT INTO accessZones (maxCapacity, idDevicesRelayControl, relayNumber) VALUES (2, @p0, 1) RETURNING idAccessZones", relay);
            Sql("INSERT INTO accessZonesDevices VALUES (@p0, @p1), (@p0, @p2)", zone, counter, panel);
            Start();

            Terminal(counter).CountPeople(3, 1, 0);
            Terminal(counter).CountPeople(4, 1, 0);
            // The two counts leave a single pulse, so the relay is switched when the zone's state
            // changes, not on every count.
            Assert.Equal(1, Pulses(Terminal(relay), 1));
            Assert.Equal("0003", Terminal(panel).LedWindows[0]);
            Terminal(counter).CountPeople(4, 3, 0);
            Assert.Equal(2, Pulses(Terminal(relay), 1));
            // After the third count the relay pulses again and the panel's first window shows the
            // green image.
            Assert.Equal(Track.RootFolder + "green.bmp", Terminal(panel).LedWindows[0]);
        }

        [Fact]
        public void TerminalSignsAreCommunicationsTagsAreMovementsAndTheScreenIsRefreshed()
        {
            int port = FreePort();
            using (HttpDevice screen = new HttpDevice(port))
            {
                string door = AddDevice("Kimaldi8Op8Ip");
                string away = AddDevice("ZkTecoC3BioAccessPanel", false);
                string dropped = AddDevice("ZkTecoC3BioAccessPanel");
                string uhf = AddDevice("UHFIndusthinoAR88L");
                // The TV's static template "[$dynamic$]" is filled with the dynamic template
                // "$plate$" for each vehicle, and it is posted to the HttpDevice on the port set
                // below.
                string tv = AddDevice("PCBoxTV", false, null, ", templateStatic, templateDynamic, secondsLinesSwitchTemplateDynamic", "[$dynamic$]", "$plate$", 1);
                Sql("UPDATE devices SET port = @p0 WHERE idDevices = @p1", port, tv);
                Sql("INSERT INTO factoryRegisterVehicles (arriveTime, loadTime, finishTime, state, plate) VALUES (now(), now(), now(), 0, 'TV-11')");
                Employee(5, "C5");
                Start();
                // Clears lastCommunication after Start so that only the events below can set it.
                Sql("UPDATE devices SET lastCommunication = NULL");

                Terminal(door).ChangeDoorStatus(1, true);
                Terminal(away).ConnectEthernet();
                Terminal(dropped).Disconnect();
                Terminal(uhf).ReadTagUHF("C5");

                // Of the four events, two set lastCommunication.
                Assert.Equal(2, Count("devices", "lastCommunication IS NOT NULL"));
                Sql("UPDATE devices SET lastCommunication = NULL");
                // Reconnecting the dropped terminal sets its lastCommunication.
                Terminal(dropped).ConnectEthernet();
                Assert.Equal(1, Count("devices", "lastCommunication IS NOT NULL AND idDevices = @p0", dropped));
                // The UHF tag "C5" is matched to employee 5's card and recorded as a movement on
                // the UHF device.
                Assert.Equal(1, Count("employeeMoviments", "idDevices = @p0", uhf));
                // Waits long enough for the screen refresh to post "[TV-11]", the plate
                // substituted into both templates.
                Thread.Sleep(6500);
                Assert.Equal("[TV-11]", screen.Text);
            }
        }

        [Fact]
        public void ParkingPanelsAreConnectedWhenReachable()
        {
            // Listens on a free port picked by the system, so the one reachable panel has a real
            // endpoint. The second row uses FreePort() with nothing listening there.
            TcpListener reachable = new TcpListener(IPAddress.Loopback, 0);
            reachable.Start();
            Sql("INSERT INTO parkingLotsPanels (ipAddress, port) VALUES ('127.0.0.1', @p0), ('127.0.0.1', @p1)", ((IPEndPoint)reachable.LocalEndpoint).Port, FreePort());
            Start();

            int connections = 0;
            // Pending() only reports connections already queued, so this drains them without
            // blocking and counts how many Start made.
            while (reachable.Pending()) { reachable.AcceptTcpClient().Close(); connections++; }
            reachable.Stop();
            Assert.Equal(2, connections);
        }
    }
}
