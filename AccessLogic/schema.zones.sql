-- Zones, gates, parking lots and the command queues (helper "zones").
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
