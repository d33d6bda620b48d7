-- Stand-in script served by stubs/server.py: drops the PELTEFEN data tables.
DROP TABLE IF EXISTS peltefen_data;
DROP TABLE IF EXISTS lsoa11;
