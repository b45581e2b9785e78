-- Stand-in for the point-of-sale database (the POS system cannot be had here): the one table that
-- AccessLogic.POS.SyncUsers fills, in a PostgreSQL database named by the parameter posConnSQLServer.
CREATE TABLE posUsers (number int PRIMARY KEY, name text NOT NULL, card text);
