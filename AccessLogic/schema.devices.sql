-- Part "devices": devices, doors, device configurations and the person↔device links.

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
