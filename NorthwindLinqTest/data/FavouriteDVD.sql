-- The FavouriteDVD table of the FavouriteDVD database. The build runs this script through
-- sqlite3 into FavouriteDVD.mdb, which the OleDbConnection stand-in in stubs/ opens.

CREATE TABLE FavouriteDVD (
    CustomerID TEXT NOT NULL,
    DVDTitle TEXT NOT NULL,
    Director TEXT NOT NULL,
    PRIMARY KEY (CustomerID, DVDTitle)
);

INSERT INTO FavouriteDVD VALUES
    ('ALFKI', 'Paths of Glory', 'Stanley Kubrick'),
    ('ANATR', 'Ronin', 'John Frankenheimer'),
    ('AROUT', 'The Lady Vanishes', 'Alfred Hitchcok'),
    ('BLAUS', 'A Clockwork Orange', 'Stanley Kubrick');
