-- A small Northwind data set. The build runs this script through sqlite3 into Northwind.db.
-- Dates are text in the form Mono.Data.Sqlite writes and reads: yyyy-MM-dd HH:mm:ss.

CREATE TABLE Customers (
    CustomerID TEXT PRIMARY KEY,
    CompanyName TEXT NOT NULL,
    ContactName TEXT,
    ContactTitle TEXT,
    City TEXT,
    Region TEXT,
    Country TEXT
);

CREATE TABLE Employees (
    EmployeeID INTEGER PRIMARY KEY,
    LastName TEXT NOT NULL,
    City TEXT,
    ReportsTo INTEGER REFERENCES Employees (EmployeeID)
);

CREATE TABLE Categories (
    CategoryID INTEGER PRIMARY KEY,
    CategoryName TEXT NOT NULL
);

CREATE TABLE Products (
    ProductID INTEGER PRIMARY KEY,
    ProductName TEXT NOT NULL,
    CategoryID INTEGER NOT NULL REFERENCES Categories (CategoryID),
    UnitPrice DECIMAL NOT NULL,
    UnitsInStock INTEGER,
    UnitsOnOrder INTEGER,
    ReorderLevel INTEGER,
    Discontinued BIT NOT NULL
);

CREATE TABLE Orders (
    OrderID INTEGER PRIMARY KEY,
    CustomerID TEXT REFERENCES Customers (CustomerID),
    OrderDate DATETIME,
    RequiredDate DATETIME,
    ShippedDate DATETIME,
    Freight DECIMAL,
    ShipCity TEXT
);

CREATE TABLE OrderDetails (
    OrderID INTEGER NOT NULL REFERENCES Orders (OrderID),
    ProductID INTEGER NOT NULL REFERENCES Products (ProductID),
    UnitPrice DECIMAL NOT NULL,
    Quantity SMALLINT NOT NULL,
    PRIMARY KEY (OrderID, ProductID)
);

INSERT INTO Customers VALUES
    ('ALFKI', 'Alfreds Futterkiste', 'Maria Anders', 'Sales Representative', 'Berlin', NULL, 'Germany'),
    ('ANATR', 'Ana Trujillo Emparedados y helados', 'Ana Trujillo', 'Owner', 'Mexico D.F.', NULL, 'Mexico'),
    ('AROUT', 'Around the Horn', 'Thomas Hardy', 'Sales Representative', 'London', NULL, 'UK'),
    ('BLAUS', 'Blauer See Delikatessen', 'Hanna Moos', 'Sales Representative', 'Mannheim', NULL, 'Germany'),
    ('BSBEV', 'B''s Beverages', 'Victoria Ashworth', 'Sales Representative', 'London', NULL, 'UK'),
    ('COMMI', 'Comercio Mineiro', 'Pedro Afonso', 'Sales Associate', 'Sao Paulo', 'SP', 'Brazil'),
    ('FISSA', 'FISSA Fabrica Inter. Salchichas S.A.', 'Diego Roel', 'Accounting Manager', 'Madrid', NULL, 'Spain'),
    ('LAZYK', 'Lazy K Kountry Store', 'John Steel', 'Marketing Manager', 'Walla Walla', 'WA', 'USA'),
    ('PARIS', 'Paris specialites', 'Marie Bertrand', 'Owner', 'Paris', NULL, 'France'),
    ('RICAR', 'Ricardo Adocicados', 'Janete Limeira da Silva', 'Assistant Sales Agent', 'Rio de Janeiro', 'RJ', 'Brazil'),
    ('SAVEA', 'Save-a-lot Markets', 'Jose Pavarotti', 'Sales Representative', 'Boise', 'ID', 'USA'),
    ('WHITC', 'White Clover Markets', 'Karl Jablonski', 'Owner', 'Seattle', 'WA', 'USA');

INSERT INTO Employees VALUES
    (2, 'Fuller', 'Tacoma', NULL),
    (1, 'Davolio', 'Seattle', 2),
    (5, 'Buchanan', 'London', 2),
    (6, 'Suyama', 'London', 5),
    (7, 'King', 'London', 5),
    (9, 'Dodsworth', 'London', NULL);

INSERT INTO Categories VALUES
    (1, 'Beverages'),
    (2, 'Condiments'),
    (4, 'Dairy Products'),
    (6, 'Meat/Poultry');

INSERT INTO Products VALUES
    (1, 'Chai', 1, 18.00, 39, 0, 10, 0),
    (2, 'Chang', 1, 19.00, 17, 40, 25, 0),
    (3, 'Aniseed Syrup', 2, 10.00, 13, 70, 25, 0),
    (5, 'Chef Anton''s Gumbo Mix', 2, 21.35, 0, 0, 0, 1),
    (9, 'Mishi Kobe Niku', 6, 97.00, 29, 0, 0, 1),
    (11, 'Queso Cabrales', 4, 21.00, 22, 30, 30, 0),
    (12, 'Queso Manchego La Pastora', 4, 38.00, 86, 0, 0, 0),
    (17, 'Alice Mutton', 6, 39.00, 0, 0, 0, 1),
    (31, 'Gorgonzola Telino', 4, 12.50, 0, 70, 20, 0),
    (75, 'Rhonbrau Klosterbier', 1, 7.75, 125, 0, 25, 0);

INSERT INTO Orders VALUES
    (10643, 'ALFKI', '1997-08-25 00:00:00', '1997-09-22 00:00:00', '1997-09-02 00:00:00', 29.46, 'Berlin'),
    (10692, 'ALFKI', '1997-10-03 00:00:00', '1997-10-31 00:00:00', '1997-10-13 00:00:00', 61.02, 'Berlin'),
    (10952, 'ALFKI', '1998-03-16 00:00:00', '1998-04-27 00:00:00', '1998-03-24 00:00:00', 40.42, 'Berlin'),
    (11011, 'ALFKI', '1998-04-09 00:00:00', '1998-05-07 00:00:00', '1998-04-13 00:00:00', 1.21, 'Berlin'),
    (10308, 'ANATR', '1996-09-18 00:00:00', '1996-10-16 00:00:00', '1996-09-24 00:00:00', 1.61, 'Mexico D.F.'),
    (10926, 'ANATR', '1998-03-04 00:00:00', '1998-04-01 00:00:00', '1998-03-11 00:00:00', 39.92, 'Mexico D.F.'),
    (10355, 'AROUT', '1996-11-15 00:00:00', '1996-12-13 00:00:00', '1996-11-20 00:00:00', 41.95, 'London'),
    (10953, 'AROUT', '1998-03-16 00:00:00', '1998-03-30 00:00:00', '1998-03-25 00:00:00', 23.72, 'London'),
    (11016, 'AROUT', '1998-04-10 00:00:00', '1998-05-08 00:00:00', '1998-04-13 00:00:00', 33.80, 'Colchester'),
    (10501, 'BLAUS', '1997-04-09 00:00:00', '1997-05-07 00:00:00', '1997-04-16 00:00:00', 8.85, 'Mannheim'),
    (10956, 'BLAUS', '1998-03-17 00:00:00', '1998-04-28 00:00:00', '1998-03-20 00:00:00', 44.65, 'Mannheim'),
    (11058, 'BLAUS', '1998-04-29 00:00:00', '1998-05-27 00:00:00', NULL, 31.14, 'Mannheim'),
    (10289, 'BSBEV', '1996-08-26 00:00:00', '1996-09-23 00:00:00', '1996-08-28 00:00:00', 22.77, 'London'),
    (10943, 'BSBEV', '1998-03-11 00:00:00', '1998-04-08 00:00:00', '1998-03-19 00:00:00', 2.17, 'London'),
    (10290, 'COMMI', '1996-08-27 00:00:00', '1996-09-24 00:00:00', '1996-09-03 00:00:00', 79.70, 'Sao Paulo'),
    (10287, 'RICAR', '1996-08-22 00:00:00', '1996-09-19 00:00:00', '1996-08-28 00:00:00', 12.76, 'Rio de Janeiro'),
    (10482, 'LAZYK', '1997-03-21 00:00:00', '1997-04-18 00:00:00', '1997-04-10 00:00:00', 7.48, 'Walla Walla'),
    (10545, 'LAZYK', '1997-05-22 00:00:00', '1997-06-19 00:00:00', '1997-06-26 00:00:00', 11.92, 'Walla Walla'),
    (10269, 'WHITC', '1996-07-31 00:00:00', '1996-08-14 00:00:00', '1996-08-09 00:00:00', 4.56, 'Seattle'),
    (11066, 'WHITC', '1998-05-01 00:00:00', '1998-06-12 00:00:00', '1998-05-04 00:00:00', 44.72, 'Seattle');

-- SAVEA places an order a week from 1997 on: 60 orders, each with one line of Chang, so SAVEA has
-- more than 20 orders and Chang more than 50 order lines.
WITH RECURSIVE Week (n) AS (SELECT 0 UNION ALL SELECT n + 1 FROM Week WHERE n < 59)
INSERT INTO Orders
    SELECT 20000 + n, 'SAVEA',
        datetime('1997-01-06', '+' || (n * 7) || ' days'),
        datetime('1997-01-06', '+' || (n * 7 + 28) || ' days'),
        datetime('1997-01-06', '+' || (n * 7 + 5) || ' days'),
        10 + n, 'Boise'
    FROM Week;

INSERT INTO OrderDetails
    SELECT OrderID, 2, 19.00, 10 + OrderID % 7 FROM Orders WHERE CustomerID = 'SAVEA';

INSERT INTO OrderDetails VALUES
    (10643, 1, 18.00, 15), (10643, 11, 21.00, 21),
    (10692, 3, 10.00, 20),
    (10952, 2, 19.00, 16), (10952, 75, 7.75, 2),
    (11011, 12, 38.00, 40),
    (10308, 11, 21.00, 1), (10308, 31, 12.50, 5),
    (10926, 11, 21.00, 2),
    (10355, 1, 18.00, 25), (10355, 17, 39.00, 25),
    (10953, 2, 19.00, 50),
    (11016, 31, 12.50, 15), (11016, 5, 21.35, 15),
    (10501, 9, 97.00, 20),
    (10956, 12, 38.00, 14),
    (11058, 75, 7.75, 21),
    (10289, 3, 10.00, 30), (10289, 12, 38.00, 9),
    (10943, 2, 19.00, 15),
    (10290, 5, 21.35, 20), (10290, 17, 39.00, 15),
    (10287, 11, 21.00, 40),
    (10482, 1, 18.00, 10),
    (10545, 11, 21.00, 10),
    (10269, 3, 10.00, 60), (10269, 12, 38.00, 20),
    (11066, 1, 18.00, 3), (11066, 75, 7.75, 35);
