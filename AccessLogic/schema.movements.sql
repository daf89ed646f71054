-- Movements, raw device logs, time zones and schedules (part "movements").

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
