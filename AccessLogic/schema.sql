-- AccessTrack database: CREATE TABLE IF NOT EXISTS only, so a new file works.

-- Parameters, system audit, translated texts.

-- One row. idUsers: the application user the server acts as; language: the language of Resources texts;
-- defaultLCDMessage: the text keypad terminals show when idle. Times in minutes, timeBetweenMovs in seconds.
CREATE TABLE IF NOT EXISTS Parameters (
    idParameters TEXT PRIMARY KEY,
    isAntiPassback INTEGER NOT NULL DEFAULT 0,
    isAntiPassbackReset INTEGER NOT NULL DEFAULT 0,
    antiPassbackTime TEXT NOT NULL DEFAULT '00:00',
    lanvotixConverter INTEGER NOT NULL DEFAULT 0,
    inemConverter INTEGER NOT NULL DEFAULT 0,
    timeBetweenMovs INTEGER NOT NULL DEFAULT 60,
    allowAccessOnHolidays INTEGER NOT NULL DEFAULT 0,
    allowAccessOnVacations INTEGER NOT NULL DEFAULT 0,
    allowAccessOnAbsences INTEGER NOT NULL DEFAULT 0,
    toleranceEntry INTEGER NOT NULL DEFAULT 0,
    toleranceOut INTEGER NOT NULL DEFAULT 0,
    idUsers TEXT,
    language TEXT NOT NULL DEFAULT 'pt-PT',
    defaultLCDMessage TEXT
);

CREATE TABLE IF NOT EXISTS SystemAudit (
    idSystemAudit TEXT PRIMARY KEY,
    idSystemAuditType TEXT NOT NULL,
    description TEXT,
    idUsers TEXT,
    extra TEXT,
    date TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Resources (
    language TEXT NOT NULL,
    resourceKey TEXT NOT NULL,
    text TEXT NOT NULL,
    PRIMARY KEY (language, resourceKey)
);

-- Devices, doors, device configurations and the person↔device links.

-- devicesType / timeTrackDevicesType: DeviceConnection.DevicesType / TimeTrackDevicesType member names;
-- deviceType: Devices.DeviceType member name; type: device-type oid (Oids.oidDevicesType*);
-- authenticationType: KeyboardManager.AutenticationType member name; number: terminal number;
-- getFingerPrints/getFaces/getPalm: import those templates from the terminal; processMoviments: the server decides
-- access and drives the relays; isTimeZoneDevice: time zones are written to the terminal; relayTime: seconds a
-- relay stays on when access is granted (or denied) without a time.
CREATE TABLE IF NOT EXISTS Devices (
    idDevices TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    ipAddress TEXT NOT NULL DEFAULT '',
    port INTEGER NOT NULL DEFAULT 4370,
    enable INTEGER NOT NULL DEFAULT 1,
    devicesType TEXT NOT NULL DEFAULT 'Undefined',
    timeTrackDevicesType TEXT,
    deviceType TEXT NOT NULL DEFAULT 'unknowType',
    isAdms INTEGER NOT NULL DEFAULT 0,
    machineNumber INTEGER NOT NULL DEFAULT 1,
    isIntegrated INTEGER NOT NULL DEFAULT 0,
    needCardConversion INTEGER NOT NULL DEFAULT 0,
    needSentTwoCards INTEGER NOT NULL DEFAULT 0,
    numberToAddTwoCards INTEGER NOT NULL DEFAULT 0,
    isTimeDevice INTEGER NOT NULL DEFAULT 0,
    isAccessDevice INTEGER NOT NULL DEFAULT 1,
    supremaMode INTEGER NOT NULL DEFAULT 0,
    deleteMovimentsAfterImport INTEGER NOT NULL DEFAULT 0,
    type TEXT NOT NULL DEFAULT '',
    number INTEGER,
    serialNumber TEXT NOT NULL DEFAULT '',
    anvizId TEXT NOT NULL DEFAULT '',
    getFingerPrints INTEGER NOT NULL DEFAULT 0,
    getFaces INTEGER NOT NULL DEFAULT 0,
    getPalm INTEGER NOT NULL DEFAULT 0,
    authenticationType TEXT NOT NULL DEFAULT 'ByCard',
    processMoviments INTEGER NOT NULL DEFAULT 1,
    isParkingLotControler INTEGER NOT NULL DEFAULT 0,
    isTimeZoneDevice INTEGER NOT NULL DEFAULT 1,
    relayTime INTEGER NOT NULL DEFAULT 5,
    lastCommunication TEXT
);

-- doorNumber: the door/reader number the terminal reports (-1: readers that report none);
-- idDoorMovimentType: Oids.oidDoorMovimentType*; idRelay / idRelayDeny: Oids.oidRelay1..4 or '' (none).
CREATE TABLE IF NOT EXISTS Doors (
    idDoors TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    doorNumber INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    idDoorMovimentType TEXT NOT NULL,
    idRelay TEXT NOT NULL DEFAULT '',
    idRelayDeny TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS DevicesInbioConfigurations (
    idDevicesInbioConfigurations TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    doorNumber INTEGER NOT NULL,
    doorName TEXT NOT NULL DEFAULT '',
    isTimeDoor INTEGER NOT NULL DEFAULT 0,
    isAccessDoor INTEGER NOT NULL DEFAULT 1
);

-- The users stored in each terminal and their credentials there (doorsInBio: one bit per Inbio door).
CREATE TABLE IF NOT EXISTS EmployeesDevices (
    idEmployeesDevices TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idEmployees TEXT NOT NULL,
    doorsInBio INTEGER NOT NULL DEFAULT 0,
    privilege INTEGER NOT NULL DEFAULT 0,
    hasPassword INTEGER NOT NULL DEFAULT 0,
    hasCard INTEGER NOT NULL DEFAULT 0,
    hasFingerPrint INTEGER NOT NULL DEFAULT 0,
    hasFace INTEGER NOT NULL DEFAULT 0,
    hasPalm INTEGER NOT NULL DEFAULT 0,
    hasAccess INTEGER NOT NULL DEFAULT 0,
    enrollNumber INTEGER NOT NULL,
    createdAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorsDevices (
    idVisitorsDevices TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idVisitors TEXT NOT NULL,
    doorsInBio INTEGER NOT NULL DEFAULT 0,
    privilege INTEGER NOT NULL DEFAULT 0,
    hasPassword INTEGER NOT NULL DEFAULT 0,
    hasCard INTEGER NOT NULL DEFAULT 0,
    hasFingerPrint INTEGER NOT NULL DEFAULT 0,
    hasFace INTEGER NOT NULL DEFAULT 0,
    hasPalm INTEGER NOT NULL DEFAULT 0,
    hasAccess INTEGER NOT NULL DEFAULT 0,
    enrollNumber INTEGER NOT NULL,
    createdAt TEXT NOT NULL
);

-- People-counter readings (totals counted by the device).
CREATE TABLE IF NOT EXISTS CountPeople (
    idCountPeople TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    numberEntries INTEGER NOT NULL,
    numberExits INTEGER NOT NULL,
    type TEXT,
    date TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS DevicesAlerts (
    idDevicesAlerts TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    message TEXT NOT NULL,
    date TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS DevicesTickets (
    idDevicesTickets TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    printerDriver TEXT NOT NULL DEFAULT '',
    printerNameButton1 TEXT NOT NULL DEFAULT '',
    printerNameButton2 TEXT NOT NULL DEFAULT '',
    printerNameButton3 TEXT NOT NULL DEFAULT '',
    templateLocation TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS DevicesRestrictTimezones (
    idDevicesRestrictTimezones TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idTimeZones TEXT NOT NULL,
    createdAt TEXT NOT NULL
);

-- The time zones written to each terminal.
CREATE TABLE IF NOT EXISTS DevicesTimeZones (
    idDevicesTimeZones TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idTimeZones TEXT NOT NULL,
    createdAt TEXT NOT NULL
);

-- Weekly hours of a device: dayOfWeek as System.DayOfWeek (0 = Sunday), startTime/endTime HH:mm.
CREATE TABLE IF NOT EXISTS DevicesSchedules (
    idDevicesSchedules TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    dayOfWeek INTEGER NOT NULL,
    startTime TEXT NOT NULL,
    endTime TEXT NOT NULL
);

-- People and credentials (AccessLogic.AccessEntities: Employees, Visitors, Cards, CardRequisition, Acounts,
-- FingerPrints, Faces, Groups).
CREATE TABLE IF NOT EXISTS Employees (
    idEmployees TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    devicename TEXT NOT NULL DEFAULT '',
    password TEXT NOT NULL DEFAULT '',
    enable INTEGER NOT NULL DEFAULT 1,
    hasAccess INTEGER NOT NULL DEFAULT 1,
    deleted INTEGER NOT NULL DEFAULT 0,
    idDepartment TEXT,
    createdAt TEXT,
    updatedAt TEXT
);

CREATE TABLE IF NOT EXISTS Visitors (
    idVisitors TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    password TEXT NOT NULL DEFAULT '',
    enable INTEGER NOT NULL DEFAULT 1,
    allowAccess INTEGER NOT NULL DEFAULT 1,
    allowMasterAssociation INTEGER NOT NULL DEFAULT 0,
    deleted INTEGER NOT NULL DEFAULT 0,
    startDate TEXT,
    endDate TEXT,
    idUsers TEXT,
    createdAt TEXT,
    updatedAt TEXT
);

CREATE TABLE IF NOT EXISTS Cards (
    idCards TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    number TEXT NOT NULL,
    originalNumber TEXT NOT NULL DEFAULT '-1',
    numberIntegration TEXT NOT NULL DEFAULT '',
    customID INTEGER NOT NULL DEFAULT 0,
    active INTEGER NOT NULL DEFAULT 1,
    idDevicesType TEXT,
    createdAt TEXT
);

CREATE TABLE IF NOT EXISTS VisitorCardRequisition (
    idVisitorCardRequisition TEXT PRIMARY KEY,
    idVisitors TEXT NOT NULL,
    cardNumber TEXT NOT NULL,
    originalNumber TEXT NOT NULL DEFAULT '-1',
    idDevicesType TEXT,
    requisitionDate TEXT,
    expiryDate TEXT,
    returned INTEGER NOT NULL DEFAULT 0,
    returnDate TEXT,
    credit REAL NOT NULL DEFAULT 0,
    debit REAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS VisitorsAcounts (
    idVisitorsAcounts TEXT PRIMARY KEY,
    idVisitors TEXT NOT NULL,
    credit REAL NOT NULL DEFAULT 0,
    debit REAL NOT NULL DEFAULT 0,
    description TEXT NOT NULL DEFAULT '',
    openDate TEXT,
    closeDate TEXT,
    closed INTEGER NOT NULL DEFAULT 0
);

-- idEmployees or idVisitors names the owner; idFingerPrintType is one of Oids.oidFingerPrintType*.
CREATE TABLE IF NOT EXISTS FingerPrints (
    idFingerPrints TEXT PRIMARY KEY,
    idEmployees TEXT,
    idVisitors TEXT,
    idFingerPrintType TEXT NOT NULL,
    fingerIndex INTEGER NOT NULL,
    tmpData TEXT NOT NULL,
    tmpLength INTEGER NOT NULL DEFAULT 0,
    createdAt TEXT
);

-- idOwner is an employee's or a visitor's id (the callers use both).
CREATE TABLE IF NOT EXISTS Faces (
    idFaces TEXT PRIMARY KEY,
    idOwner TEXT NOT NULL,
    faceIndex INTEGER NOT NULL DEFAULT 0,
    tmpData TEXT NOT NULL,
    tmpLength INTEGER NOT NULL DEFAULT 0,
    deviceType TEXT,
    createdAt TEXT
);

CREATE TABLE IF NOT EXISTS Groups (
    idGroups TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    code TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS EmployeesGroups (
    idEmployees TEXT NOT NULL,
    idGroups TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorsGroups (
    idVisitors TEXT NOT NULL,
    idGroups TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS EmployeesToDelete (
    idEmployeesToDelete TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    createdAt TEXT
);

CREATE TABLE IF NOT EXISTS EmployeesToReactivate (
    idEmployeesToReactivate TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    createdAt TEXT
);

-- Queued by the web front-end: activate (0) or disable (1) the holder of a card in an access zone.
CREATE TABLE IF NOT EXISTS UsersToProcess (
    idUsersToProcess TEXT PRIMARY KEY,
    card TEXT NOT NULL,
    code TEXT NOT NULL,
    activeOrDisable INTEGER NOT NULL DEFAULT 0,
    processed INTEGER NOT NULL DEFAULT 0,
    observations TEXT,
    createdAt TEXT,
    processedAt TEXT
);

CREATE TABLE IF NOT EXISTS EmployeesTags (
    idEmployeesTags TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    number TEXT NOT NULL
);

-- A licence plate belongs to an employee or to a visitor.
CREATE TABLE IF NOT EXISTS Plates (
    idPlates TEXT PRIMARY KEY,
    plate TEXT NOT NULL,
    idEmployees TEXT,
    idVisitors TEXT
);

CREATE TABLE IF NOT EXISTS EmployeesDependencies (
    idEmployeesDependencies TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    idEmployeesDependent TEXT NOT NULL,
    indexNumber INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS EmployeesTimeZones (
    idEmployees TEXT NOT NULL,
    idTimezones TEXT
);

CREATE TABLE IF NOT EXISTS Holidays (
    idHolidays TEXT PRIMARY KEY,
    holidayDate TEXT NOT NULL,
    description TEXT
);

CREATE TABLE IF NOT EXISTS Vacations (
    idVacations TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    startDate TEXT NOT NULL,
    endDate TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Absences (
    idAbsences TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    startDate TEXT NOT NULL,
    endDate TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorsPrintTickets (
    idVisitorsPrintTickets TEXT PRIMARY KEY,
    ticketNumber TEXT NOT NULL,
    idDevices TEXT,
    idVisitors TEXT,
    datePrint TEXT NOT NULL,
    alreadyEnter INTEGER NOT NULL DEFAULT 0,
    alreadyExit INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS VisitorsPrintTicketsLastNumber (
    ticketNumber TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorsAssociations (
    idVisitorsAssociations TEXT PRIMARY KEY,
    idVisitorsMaster TEXT NOT NULL,
    idVisitorsUnder TEXT NOT NULL
);

-- Movements, raw device logs, time zones and schedules.

CREATE TABLE IF NOT EXISTS EmployeeMoviments (
    idMovimentsEmployees TEXT PRIMARY KEY,
    idEmployees TEXT,
    day INTEGER,
    month INTEGER,
    year INTEGER,
    date TEXT,
    movimentType TEXT,
    idDevices TEXT,
    observations TEXT,
    isManual INTEGER DEFAULT 0,
    infoString TEXT,
    idDoor TEXT,
    idMovimentsDirection TEXT,
    doorID INTEGER DEFAULT -1,
    isTimeTrack INTEGER DEFAULT 0,
    isAccessDevice INTEGER DEFAULT 0,
    isAccessEvent INTEGER DEFAULT 0,
    eventType INTEGER DEFAULT -1,
    workCode TEXT,
    createdAt TEXT
);
CREATE INDEX IF NOT EXISTS ixEmployeeMovimentsEmployeeDate ON EmployeeMoviments (idEmployees, date);

CREATE TABLE IF NOT EXISTS VisitorMoviments (
    idMovimentsVisitors TEXT PRIMARY KEY,
    idVisitors TEXT,
    day INTEGER,
    month INTEGER,
    year INTEGER,
    date TEXT,
    movimentType TEXT,
    idDevices TEXT,
    observations TEXT,
    isManual INTEGER DEFAULT 0,
    infoString TEXT,
    idDoor TEXT,
    idMovimentsDirection TEXT,
    cardNumber TEXT,
    doorID INTEGER DEFAULT -1,
    createdAt TEXT
);
CREATE INDEX IF NOT EXISTS ixVisitorMovimentsVisitorDate ON VisitorMoviments (idVisitors, date);

CREATE TABLE IF NOT EXISTS MovimentsLogs (
    idMovimentsLogs TEXT PRIMARY KEY,
    idEmployees TEXT,
    date TEXT,
    day INTEGER,
    month INTEGER,
    year INTEGER,
    verifyMethod INTEGER,
    idDevices TEXT,
    idDoor TEXT,
    doorMovimentType TEXT,
    createdAt TEXT
);

CREATE TABLE IF NOT EXISTS MovimentsVisitorLogs (
    idMovimentsVisitorLogs TEXT PRIMARY KEY,
    idVisitors TEXT,
    date TEXT,
    day INTEGER,
    month INTEGER,
    year INTEGER,
    verifyMethod INTEGER,
    idDevices TEXT,
    idDoor TEXT,
    doorMovimentType TEXT,
    cardNumber TEXT,
    createdAt TEXT
);

-- Raw attendance records read from a terminal's memory (DeviceManager.GetMovimentsOffLineDevice).
CREATE TABLE IF NOT EXISTS MovimentsFromDevice (
    idDevices TEXT,
    dwEnrollNumber TEXT,
    dwVerifyMode INTEGER,
    dwInOUTMode INTEGER,
    dwWorkCode TEXT,
    dwDate TEXT,
    doorID TEXT,
    tnaEvent TEXT,
    eventType TEXT,
    imported INTEGER DEFAULT 0,
    createdAt TEXT
);
CREATE INDEX IF NOT EXISTS ixMovimentsFromDeviceDevice ON MovimentsFromDevice (idDevices, dwDate);

-- numberTimeZones: the slot number of the time zone in the terminals.
CREATE TABLE IF NOT EXISTS TimeZones (
    idTimeZones TEXT PRIMARY KEY,
    numberTimeZones INTEGER,
    name TEXT
);

-- dayOfWeek as System.DayOfWeek: 0 = Sunday … 6 = Saturday; hours 'HH:mm'.
CREATE TABLE IF NOT EXISTS TimeZonesBlocks (
    idTimeZones TEXT,
    dayOfWeek INTEGER,
    startHour TEXT,
    stopHour TEXT
);

CREATE TABLE IF NOT EXISTS EmployeesSchedules (
    idEmployees TEXT,
    idDevices TEXT,
    idTimeZones TEXT,
    startDate TEXT,
    endDate TEXT
);

CREATE TABLE IF NOT EXISTS GroupsSchedules (
    idGroups TEXT,
    idDevices TEXT,
    idTimeZones TEXT,
    startDate TEXT,
    endDate TEXT
);

CREATE TABLE IF NOT EXISTS VisitorsSchedules (
    idVisitors TEXT,
    idDevices TEXT,
    idTimeZones TEXT,
    startDate TEXT,
    endDate TEXT
);

-- Zones, gates, parking lots and the command queues.
CREATE TABLE IF NOT EXISTS AccessZones (
    idAccessZones TEXT PRIMARY KEY,
    code TEXT NOT NULL DEFAULT '',
    name TEXT NOT NULL DEFAULT '',
    enable INTEGER NOT NULL DEFAULT 1,
    maxCapacity INTEGER NOT NULL DEFAULT 0,
    idDevicesRelayControl TEXT NOT NULL DEFAULT '',
    relayNumber INTEGER NOT NULL DEFAULT 0,
    lastOpenCloseStatus INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS AccessZonesDevices (
    idAccessZones TEXT NOT NULL,
    idDevices TEXT NOT NULL,
    PRIMARY KEY (idAccessZones, idDevices)
);

CREATE TABLE IF NOT EXISTS DevicesInbioAuthorizations (
    idDevicesInbioAuthorizations TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    strData TEXT NOT NULL,
    createdAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Gates (
    idGates TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    idDeviceOpen TEXT NOT NULL DEFAULT '',
    relayOpen TEXT NOT NULL DEFAULT '',
    idDeviceClose TEXT NOT NULL DEFAULT '',
    relayClose TEXT NOT NULL DEFAULT '',
    idMovimentsDirection TEXT NOT NULL DEFAULT '',
    openTime INTEGER NOT NULL DEFAULT 0,
    openHolidays INTEGER NOT NULL DEFAULT 0,
    entryMinutes INTEGER NOT NULL DEFAULT 0,
    numberEntries INTEGER NOT NULL DEFAULT 0,
    numberExits INTEGER NOT NULL DEFAULT 0,
    lastOpen TEXT,
    lastClose TEXT,
    openMonday INTEGER NOT NULL DEFAULT 0,
    openTuesday INTEGER NOT NULL DEFAULT 0,
    openWednesday INTEGER NOT NULL DEFAULT 0,
    openThursday INTEGER NOT NULL DEFAULT 0,
    openFriday INTEGER NOT NULL DEFAULT 0,
    openSaturday INTEGER NOT NULL DEFAULT 0,
    openSunday INTEGER NOT NULL DEFAULT 0,
    openGateTimeMonday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeMonday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeTuesday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeTuesday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeWednesday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeWednesday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeThursday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeThursday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeFriday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeFriday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeSaturday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeSaturday TEXT NOT NULL DEFAULT '00:00:00',
    openGateTimeSunday TEXT NOT NULL DEFAULT '00:00:00',
    closeGateTimeSunday TEXT NOT NULL DEFAULT '00:00:00'
);

CREATE TABLE IF NOT EXISTS LprImages (
    idLprImages TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    fileName TEXT NOT NULL DEFAULT '',
    plate TEXT NOT NULL DEFAULT '',
    image BLOB,
    receivedAt TEXT NOT NULL,
    idEmployees TEXT,
    idVisitors TEXT,
    idMoviments TEXT
);

CREATE TABLE IF NOT EXISTS ParkingLots (
    idParkingLots TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    maxCapacity INTEGER NOT NULL DEFAULT 0,
    actualOcupation INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ParkingLotsDevices (
    idParkingLots TEXT NOT NULL,
    idDevices TEXT NOT NULL,
    PRIMARY KEY (idParkingLots, idDevices)
);

CREATE TABLE IF NOT EXISTS DisplayPanels (
    idPanels TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    ipAddress TEXT NOT NULL,
    port INTEGER NOT NULL
);

-- One row per panel text and relay of a lot for a state (FULL / FREE, the ParkingLotsStates.State member name).
CREATE TABLE IF NOT EXISTS ParkingLotsPanels (
    idParkingLotsPanels TEXT PRIMARY KEY,
    idParkingLots TEXT NOT NULL,
    idDevices TEXT NOT NULL,
    idPanels TEXT NOT NULL,
    state TEXT NOT NULL,
    relayNumber INTEGER NOT NULL DEFAULT 0,
    infoDisplay TEXT NOT NULL DEFAULT ''
);

-- A digital input of a board and the lot and direction (Moviments.MovDirectionType member name) it signals.
CREATE TABLE IF NOT EXISTS ParkingLotSensors (
    idParkingLotSensors TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idParkingLots TEXT NOT NULL,
    inputNumber INTEGER NOT NULL,
    movDirection TEXT NOT NULL
);

-- permission: AllAuxTables.CommandPermission value. updatedAt: taken by the server; executedAt: result written.
CREATE TABLE IF NOT EXISTS CommandsDevices (
    idCommandsDevices TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    idCommandsDevicesType TEXT NOT NULL,
    command TEXT NOT NULL DEFAULT '',
    permission INTEGER NOT NULL DEFAULT 1,
    idUsers TEXT NOT NULL DEFAULT '',
    description TEXT NOT NULL DEFAULT '',
    createdAt TEXT NOT NULL,
    updatedAt TEXT,
    executedAt TEXT,
    result INTEGER,
    resultDescription TEXT,
    observations TEXT
);

CREATE TABLE IF NOT EXISTS POSUsers (
    number INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    card TEXT NOT NULL DEFAULT ''
);
