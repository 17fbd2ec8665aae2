-- The robot database: terminal statuses, ping type timeouts and robot events.
CREATE TABLE PingTypes (
    ID INT PRIMARY KEY,
    StandardTimeoutSeconds INT NOT NULL
);

INSERT INTO PingTypes (ID, StandardTimeoutSeconds) VALUES
    (1, 900),  -- Idle
    (2, 300),  -- Working
    (3, 1800), -- Updating
    (4, 600),  -- Unavailable
    (5, 600),  -- Error
    (6, 1800); -- ForceUpdate

CREATE TABLE SimStatus (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdTerminal BIGINT NOT NULL UNIQUE,
    IdGrupo INT NOT NULL,
    LastPing DATETIME NULL,
    IdPingType INT NOT NULL DEFAULT 0,
    RestartedAt DATETIME NULL,
    TerminalIp NVARCHAR(50) NULL,
    TerminalMacAddress NVARCHAR(50) NULL,
    VersionRobot NVARCHAR(50) NULL,
    MonitorErrorMessage NVARCHAR(MAX) NULL,
    MonitorVersion NVARCHAR(50) NULL,
    IsDevelopment BIT NOT NULL DEFAULT 0,
    EnvironmentId INT NOT NULL DEFAULT 0,
    MonitorPing DATETIME NULL
);

CREATE TABLE Events (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    Description NVARCHAR(500) NULL,
    Source BIGINT NOT NULL,
    Destination BIGINT NOT NULL,
    Inserted DATETIME NULL,
    Served DATETIME NULL,
    ProcesoID INT NOT NULL
);
