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
