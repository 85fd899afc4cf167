-- zenlaTro: the tables that the program reads and writes, with the parameter rows it reads.
-- Plain SQL that SQL Server runs as one batch and SQLite runs too.

CREATE TABLE secParam (
    idParam int NOT NULL,
    idOrden int NOT NULL,
    Nombre varchar(50),
    Texto varchar(255),
    Numerico numeric(18, 2),
    PRIMARY KEY (idParam, idOrden)
);

CREATE TABLE secEmpresa (
    idEmpresa int NOT NULL PRIMARY KEY,
    Nombre varchar(100) NOT NULL,
    Mail varchar(255)
);

-- One row per signing run, in the order of Page_MLProcess.set_8_Document.
CREATE TABLE cynovo_TrustAudit (
    FechaHora varchar(20) NOT NULL,
    Operacion varchar(20) NOT NULL,
    Estado varchar(1) NOT NULL,
    Usuario varchar(50) NOT NULL,
    EmisorCorto varchar(25),
    FechaVencimiento varchar(8) NOT NULL,
    Emisor varchar(50),
    Descripcion varchar(100)
);

-- 1000/1: the PDF process type ('' merges each exam folder into one PDF, 'MED' signs each PDF).
-- 1001/1: the doctor, found by Nombre = the login name; Texto is "name&licence".
-- 801/0 to 3: the notice mail: 0 the SMTP user, 1 its password, 2 the server (port in Numerico),
-- which must offer STARTTLS, 3 the sender's address.
INSERT INTO secParam (idParam, idOrden, Nombre, Texto, Numerico) VALUES
    (1000, 1, 'Tipo de proceso PDF', '', NULL),
    (1001, 1, 'dgomez', 'Dr. Daniel Gomez&12345', NULL),
    (801, 0, 'Usuario SMTP', 'avisos@medlab-portal.example', NULL),
    (801, 1, 'Clave SMTP', 'secreto', NULL),
    (801, 2, 'Servidor SMTP', 'smtp.medlab-portal.example', 25),
    (801, 3, 'Remitente', 'avisos@medlab-portal.example', NULL);
