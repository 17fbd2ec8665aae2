-- The dispatch database: dispatch files and the processes that handle them.
CREATE TABLE ArchivoDespacho (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    Nombre NVARCHAR(260) NOT NULL,
    FechaCreado DATETIME NOT NULL
);

CREATE TABLE ProcesoArchivoDespacho (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    ArchivoDespachoID INT NOT NULL REFERENCES ArchivoDespacho (ID)
);
