-- Part "core": parameters, system audit, translated texts.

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
