-- AccessTrack database (PostgreSQL 15). Ids are lower-case GUID strings; unquoted names fold to lower case.
CREATE TABLE parameters (name text PRIMARY KEY, value text);
CREATE TABLE resourceStrings (name text PRIMARY KEY, text text);
CREATE TABLE systemAudit (idSystemAudit text PRIMARY KEY DEFAULT gen_random_uuid()::text, idSystemAuditType text, description text, idUsers text, extra text, date timestamp DEFAULT now());
CREATE TABLE pushServerLicence (numberUsers int NOT NULL, numberUsersCloud int NOT NULL);

-- devices and their queue of commands
CREATE TABLE devices (idDevices text PRIMARY KEY DEFAULT gen_random_uuid()::text, name text NOT NULL, type text, model text NOT NULL,
  timeTrackModel text NOT NULL DEFAULT 'None', ipAddress text NOT NULL DEFAULT '127.0.0.1', port int NOT NULL DEFAULT 4370, serialNumber text, number text,
  idAnviz text, enabled bool NOT NULL DEFAULT true, isAdms bool NOT NULL DEFAULT false, isIntegrated bool NOT NULL DEFAULT false,
  needCardConversion bool NOT NULL DEFAULT false, deviceTimeZone int NOT NULL DEFAULT 0, isAccessDevice bool NOT NULL DEFAULT true,
  isTimeDevice bool NOT NULL DEFAULT false, processMoviments bool NOT NULL DEFAULT true, idParkingLots text, autenticationType text NOT NULL DEFAULT 'EMPLOYEE_VISITOR',
  releaseTime int NOT NULL DEFAULT 3, communicationLogin text NOT NULL DEFAULT '', communicationPassword text NOT NULL DEFAULT '', templateStatic text, templateDynamic text,
  onlyOperationsNotCompleted bool NOT NULL DEFAULT false, numberLinesPerPageTemplateDynamic int NOT NULL DEFAULT 10, descriptionOfHtml text,
  secondsLinesSwitchTemplateDynamic int NOT NULL DEFAULT 10, ledPanelWidth int NOT NULL DEFAULT 64, ledPanelHeight int NOT NULL DEFAULT 32, lastCommunication timestamp);
CREATE TABLE commandsDevices (idCommandsDevices text PRIMARY KEY DEFAULT gen_random_uuid()::text, idDevices text NOT NULL, idCommandsDevicesType text NOT NULL,
  command text NOT NULL DEFAULT '', idUsers text, description text, done bool NOT NULL DEFAULT false, success int, customMessage text, customMessageType text,
  createdAt timestamp NOT NULL DEFAULT clock_timestamp(), updatedAt timestamp);
CREATE TABLE doors (idDoors text PRIMARY KEY DEFAULT gen_random_uuid()::text, idDevices text NOT NULL, doorType int NOT NULL, name text NOT NULL DEFAULT '',
  doorTypeName text NOT NULL DEFAULT '', relayNumber int NOT NULL DEFAULT 1, relayDenyNumber int NOT NULL DEFAULT 0, doorMovimentType text NOT NULL, idDevicesRelay text);
CREATE TABLE devicesSchedules (idDevices text NOT NULL, dayOfWeek int NOT NULL, startHour time NOT NULL, stopHour time NOT NULL);
CREATE TABLE devicesInbioConfigurations (idDevices text NOT NULL, doorNumber int NOT NULL, isTimeDoor int NOT NULL DEFAULT 0, isAccessDoor int NOT NULL DEFAULT 1, doorName text);
CREATE TABLE devicesOpenTimeZones (idDevices text NOT NULL, idTimeZones text NOT NULL, relay int NOT NULL);
CREATE TABLE usersDevices (idDevices text NOT NULL, idEmployees text, idVisitors text, number int NOT NULL, doorsInBio int, privilege int, hasPassword int, hasCard int,
  hasFingerPrint int, hasFace int, hasPalm int, enabled int);
CREATE TABLE ledPanelMessages (idDevices text NOT NULL, idLedPanelMessagesType text NOT NULL, type int NOT NULL, "window" int NOT NULL DEFAULT 1,
  ledPanelTextColor text NOT NULL DEFAULT 'red', ledPanelFont int NOT NULL DEFAULT 1);
CREATE TABLE countPeople (idCountPeople serial PRIMARY KEY, idDevices text NOT NULL, date timestamp NOT NULL DEFAULT clock_timestamp(), entryValue int, exitValue int, type int);
CREATE TABLE taskManagement (code text PRIMARY KEY, name text);
CREATE TABLE antiPassBackResets (date timestamp NOT NULL DEFAULT clock_timestamp());
-- the external ERP's view of the trucks at the loading bay (PCBoxTV screens)
CREATE TABLE factoryRegisterVehicles (arriveTime timestamp, loadTime timestamp, finishTime timestamp, state int, correctedPlate text NOT NULL DEFAULT '', plate text,
  operationType text, weight text, operator text, place text, Desc_Entidade text, Codigo_Serie text, Numero_Doc text);

-- zones, time zones, gates, reserves
CREATE TABLE accessZones (idAccessZones text PRIMARY KEY DEFAULT gen_random_uuid()::text, code text, name text, enabled bool NOT NULL DEFAULT true,
  maxCapacity int NOT NULL DEFAULT 0, idDevicesRelayControl text NOT NULL DEFAULT '', relayNumber int NOT NULL DEFAULT 0, lastOpenCloseStatus int NOT NULL DEFAULT 0);
CREATE TABLE accessZonesDevices (idAccessZones text NOT NULL, idDevices text NOT NULL);
CREATE TABLE accessZonesCapacityLog (idAccessZones text, status int, count int, maxCapacity int, date timestamp DEFAULT now());
CREATE TABLE timeZonesSchedules (idTimeZones text NOT NULL, dayOfWeek int NOT NULL, startHour time NOT NULL, stopHour time NOT NULL); -- dayOfWeek 0 Sunday .. 6, 7 holidays
CREATE TABLE holidays (date date PRIMARY KEY, description text);
CREATE TABLE employeesTimeZones (idEmployees text NOT NULL, idDevices text, idTimeZones text NOT NULL, startDate date NOT NULL DEFAULT '2000-01-01', endDate date NOT NULL DEFAULT '2100-12-31');
CREATE TABLE visitorsTimeZones (idVisitors text NOT NULL, idDevices text, idTimeZones text NOT NULL, startDate date NOT NULL DEFAULT '2000-01-01', endDate date NOT NULL DEFAULT '2100-12-31');
CREATE TABLE gates (idGates text PRIMARY KEY DEFAULT gen_random_uuid()::text, idDevices text NOT NULL, name text, lastOpen timestamp);
CREATE TABLE reserves (idVisitors text NOT NULL, idDevices text NOT NULL, idTimeZones text, startDate timestamp NOT NULL, endDate timestamp NOT NULL);

-- employees
CREATE TABLE employees (idEmployees text PRIMARY KEY DEFAULT gen_random_uuid()::text, number int NOT NULL UNIQUE, deviceNumber int, name text NOT NULL,
  password text NOT NULL DEFAULT '', enabled bool NOT NULL DEFAULT true, groupCode text NOT NULL DEFAULT '', idDepartment text);
CREATE TABLE employeesToDelete (number int NOT NULL);
CREATE TABLE employeesToReactivate (number int NOT NULL);
CREATE TABLE vacations (idEmployees text NOT NULL, date date NOT NULL);
CREATE TABLE absences (idEmployees text NOT NULL, date date NOT NULL);
CREATE TABLE usersToProcess (idUsersToProcess text PRIMARY KEY DEFAULT gen_random_uuid()::text, card text NOT NULL, code text NOT NULL DEFAULT '0',
  activeOrDisable int NOT NULL, processed bool NOT NULL DEFAULT false, message text, createdAt timestamp NOT NULL DEFAULT clock_timestamp());
CREATE TABLE rfidCards (idRfidCards text PRIMARY KEY DEFAULT gen_random_uuid()::text, idEmployees text NOT NULL, cardNumber text NOT NULL, active bool NOT NULL DEFAULT true,
  idDeviceType text, cardData text, value int, customID int, numberIntegration text);
CREATE TABLE employeeMoviments (idMoviments text PRIMARY KEY DEFAULT gen_random_uuid()::text, idEmployees text, date timestamp NOT NULL, movimentType text NOT NULL,
  idDevices text, text text, movInfo text, idDoors text, doorMovimentType text, doorID int, isTimeDevice bool, isAccessDevice bool, accessControl bool, eventType int, workCode text);
CREATE TABLE movimentsLogs (idEmployees text, date timestamp NOT NULL, verifyMethod int, idDevices text, idDoors text, doorMovimentType text);
CREATE TABLE fingerPrints (idEmployees text, idVisitors text, fingerIndex int NOT NULL, template text NOT NULL, idFingerPrintType text NOT NULL);
CREATE TABLE faces (idOwner text NOT NULL, faceIndex int NOT NULL, template text NOT NULL);
CREATE TABLE vehicles (plate text NOT NULL, idEmployees text, idVisitors text);

-- visitors
CREATE TABLE visitors (idVisitors text PRIMARY KEY DEFAULT gen_random_uuid()::text, number int NOT NULL UNIQUE, name text NOT NULL, password text NOT NULL DEFAULT '',
  enabled bool NOT NULL DEFAULT true, allowAccess bool NOT NULL DEFAULT true, allowMasterAssociation bool NOT NULL DEFAULT false, idUsers text);
CREATE TABLE visitorsAssociations (idVisitorsMaster text NOT NULL, idVisitorsUnder text NOT NULL);
CREATE TABLE visitorsPrintTickets (idVisitorsPrintTickets text PRIMARY KEY DEFAULT gen_random_uuid()::text, idVisitors text NOT NULL, idDevices text NOT NULL,
  cardNumber text NOT NULL, datePrint timestamp NOT NULL DEFAULT now(), alreadyEnter bool NOT NULL DEFAULT false, alreadyExit bool NOT NULL DEFAULT false);
CREATE TABLE visitorMoviments (idVisitorMoviments text PRIMARY KEY DEFAULT gen_random_uuid()::text, idVisitors text, date timestamp NOT NULL, movimentType text NOT NULL,
  idDevices text, text text, movInfo text, idDoors text, doorMovimentType text, cardNumber text, doorID int);
CREATE TABLE visitorMovimentsLogs (idVisitors text, date timestamp NOT NULL, verifyMethod int, idDevices text, idDoors text, doorMovimentType text, cardNumber text);
CREATE TABLE visitorCardRequisition (idVisitorCardRequisition text PRIMARY KEY DEFAULT gen_random_uuid()::text, idVisitors text, cardNumber text NOT NULL,
  requisitionDate timestamp NOT NULL DEFAULT now(), expireDate timestamp NOT NULL DEFAULT '2100-12-31', idDeviceType text, cardData text, value int NOT NULL DEFAULT 0,
  credit float8 NOT NULL DEFAULT 0, debit float8 NOT NULL DEFAULT 0, returned bool NOT NULL DEFAULT false);
CREATE TABLE visitorAcounts (idVisitors text NOT NULL, credit float8 NOT NULL DEFAULT 0, debit float8 NOT NULL DEFAULT 0, description text, date timestamp DEFAULT now(),
  closed bool NOT NULL DEFAULT false);

-- parking lots
CREATE TABLE parkingLots (idParkingLots text PRIMARY KEY DEFAULT gen_random_uuid()::text, name text, maxCapacity int NOT NULL, actualOcupation int NOT NULL DEFAULT 0);
CREATE TABLE parkingLotSensors (idDevices text NOT NULL, digitalInput int NOT NULL, idParkingLots text NOT NULL, direction int NOT NULL); -- direction 1 entry, 2 exit
CREATE TABLE parkingLotsPanels (idPanels text PRIMARY KEY DEFAULT gen_random_uuid()::text, idParkingLots text, ipAddress text NOT NULL, port int NOT NULL);
