-- Stand-in script served by stubs/server.py: creates and fills the LSOA11 table.
CREATE TABLE lsoa11 (lsoa11cd varchar(9) PRIMARY KEY, lsoa11nm text NOT NULL);
INSERT INTO lsoa11 (lsoa11cd, lsoa11nm) VALUES
    ('E01000001', 'City of London 001A'),
    ('E01000002', 'City of London 001B'),
    ('E01000003', 'City of London 001C');
