-- Stand-in script served by stubs/server.py: creates and fills the PELTEFEN data table.
CREATE TABLE peltefen_data (code varchar(10) PRIMARY KEY, description text NOT NULL);
INSERT INTO peltefen_data (code, description) VALUES
    ('PEL001', 'Practice list size'),
    ('PEL002', 'Registered patients aged 65 and over'),
    ('PEL003', 'Patients with a recorded LSOA');
