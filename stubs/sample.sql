-- Sample spirometer database for the Access driver stand-in: a SQLite file that setup.sh
-- makes as stubs/sample.mdb. Declared types are the Access type names that the stand-in
-- reports; yes/no columns hold -1 and 0 as Access stores them.
CREATE TABLE devices (sernr INTEGER, recnum INTEGER, syncdate DATETIME);
CREATE TABLE TestDescr (SerNr INTEGER, RecNum INTEGER, Date DATETIME, TypeOfTest BYTE, TechnID VARCHAR,
  PatientID VARCHAR, Name VARCHAR, BirthDate DATETIME, Gender SMALLINT, Ethnic BYTE, Height REAL,
  Weight REAL, Smoker BYTE, Asthma BYTE);
CREATE TABLE PrePost (SerNr INTEGER, RecNum INTEGER, PrePost SMALLINT, NoOfTrials BYTE, QCGrade VARCHAR);
CREATE TABLE Trial (SerNr INTEGER, RecNum INTEGER, PrePost SMALLINT, TrialNo SMALLINT, TrialNum SMALLINT,
  Date DATETIME, FVC REAL, FEV1 REAL, PEF REAL, FEF2575 REAL, FEV6 REAL, FET REAL, PEFT REAL, BEV REAL,
  CurveFV LONGBINARY, CurveVT LONGBINARY, Accept SMALLINT);

INSERT INTO devices VALUES (1001, 12, '2026-11-02 09:00:00'), (2002, 22, '2026-11-03 10:30:00');

INSERT INTO TestDescr VALUES
  (1001, 10, '2026-10-05 08:15:00', 3, 'tech1', 'P-1', 'Ann Smith', '1980-03-20 00:00:00', -1, 1, 165.5, 60.5, 0, 0),
  (1001, 11, '2026-10-06 09:20:00', 2, 'tech1', 'P-2', 'Bob Jones', NULL, 0, 2, 180, 82.25, 1, NULL),
  (1001, 12, '2026-10-07 10:00:00', 12, 'tech2', 'P-3', 'Cy Moss', '1990-01-01 00:00:00', 0, 1, 170, 70, 0, 0),
  (2002, 20, '2000-06-01 11:00:00', 4, 'tech3', 'P-4', 'Di Park', '1970-07-07 00:00:00', -1, 3, 160, 55, 0, 1),
  (2002, 21, '2026-11-01 14:45:30', 9, 'tech3', 'P-5', 'Ed Wong', '1975-12-31 00:00:00', 0, 3, 175.25, 77, 0, 0);

INSERT INTO PrePost VALUES (1001, 10, 0, 3, 'A'), (1001, 11, -1, 2, 'C'), (1001, 12, 0, 2, 'B'),
  (2002, 20, 0, 2, 'A'), (2002, 21, 0, 2, NULL);

INSERT INTO Trial VALUES
  (1001, 10, 0, 1, 2, '2026-10-05 08:16:00', 3.5, 2.75, 7.5, 2.5, 3.25, 6.5, 0.125, 0.0625, X'00010203', X'0A0B', -1),
  (1001, 10, 0, 2, 1, '2026-10-05 08:18:00', 3.75, 3, 8, 2.75, 3.5, 7, 0.25, 0.125, X'04050607', X'0C0D', -1),
  (1001, 10, 0, 3, 3, '2026-10-05 08:20:00', 3.25, 2.5, 7, 2.25, 3, 6, 0.5, 0.25, X'08090A', NULL, 0),
  (1001, 11, -1, 1, 1, '2026-10-06 09:21:00', 4.5, 3.5, 9.5, 3.5, 4.25, 6.25, 0.125, 0.0625, X'FFFE', X'FD', -1),
  (1001, 11, -1, 2, 2, '2026-10-06 09:23:00', 4.25, 3.25, 9, 3.25, 4, 6, 0.25, 0.125, X'FCFB', X'FA', 0),
  (1001, 12, 0, 1, 1, '2026-10-07 10:01:00', 3, 2, 6, 2, 2.5, 6, 0.125, 0.0625, X'01', X'02', -1),
  (1001, 12, 0, 2, 2, '2026-10-07 10:03:00', 3, 2, 6, 2, 2.5, 6, 0.125, 0.0625, X'03', X'04', -1),
  (2002, 20, 0, 1, 1, '2000-06-01 11:01:00', 2.5, 2, 5, 1.5, 2.25, 6, 0.25, 0.125, X'05', X'06', -1),
  (2002, 20, 0, 2, 2, '2000-06-01 11:03:00', 2.5, 2, 5, 1.5, 2.25, 6, 0.25, 0.125, X'07', X'08', -1),
  (2002, 21, 0, 1, 2, '2026-11-01 14:46:00', 3.125, 2.625, 6.5, 2.125, 3, 6.75, 0.375, 0.1875, X'10111213', X'1415', -1),
  (2002, 21, 0, 2, 1, '2026-11-01 14:48:00', 3.375, 2.875, 7, 2.375, 3.25, 7, 0.25, 0.125, X'16171819', X'1A1B', 0);
