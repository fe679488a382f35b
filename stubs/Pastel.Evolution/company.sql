-- A stand-in for the Sage Evolution SDK: the company database on SQLite, in its plainest form.
CREATE TABLE Branch (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE Customer (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL, BranchID INTEGER REFERENCES Branch(ID),
    Physical1 TEXT, Physical2 TEXT, Physical3 TEXT, Physical4 TEXT, Physical5 TEXT, PhysicalCode TEXT,
    Postal1 TEXT, Postal2 TEXT, Postal3 TEXT, Postal4 TEXT, Postal5 TEXT, PostalCode TEXT);
CREATE TABLE DeliveryAddress (ID INTEGER PRIMARY KEY, CustomerID INTEGER NOT NULL REFERENCES Customer(ID),
    Line1 TEXT, Line2 TEXT, Line3 TEXT, Line4 TEXT, Line5 TEXT, PostalCode TEXT);
CREATE TABLE Unit (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE InventoryItem (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL, QtyFree REAL NOT NULL DEFAULT 0,
    DefaultSellingUnitID INTEGER REFERENCES Unit(ID));
CREATE TABLE Warehouse (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE WarehouseItem (WarehouseID INTEGER NOT NULL REFERENCES Warehouse(ID),
    ItemID INTEGER NOT NULL REFERENCES InventoryItem(ID), PRIMARY KEY (WarehouseID, ItemID));
CREATE TABLE TaxRate (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE Project (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE SalesRepresentative (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE OrderStatus (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
CREATE TABLE GLAccount (ID INTEGER PRIMARY KEY, Code TEXT UNIQUE NOT NULL);
-- The user fields that the company defines for its sales documents.
CREATE TABLE UserField (Name TEXT PRIMARY KEY);

CREATE TABLE SalesDocument (ID INTEGER PRIMARY KEY, Kind TEXT NOT NULL, OrderNo TEXT,
    CustomerID INTEGER REFERENCES Customer(ID), BranchID INTEGER REFERENCES Branch(ID),
    ExternalOrderNo TEXT, Description TEXT, OrderDate TEXT, DeliveryDate TEXT, TaxMode TEXT,
    TaxTypeID INTEGER REFERENCES TaxRate(ID), MessageLine1 TEXT, MessageLine2 TEXT, MessageLine3 TEXT,
    DeliverTo TEXT, InvoiceTo TEXT, ProjectID INTEGER REFERENCES Project(ID), DiscountPercent REAL,
    RepID INTEGER REFERENCES SalesRepresentative(ID), OrderStatusID INTEGER REFERENCES OrderStatus(ID));
CREATE TABLE SalesDocumentLine (ID INTEGER PRIMARY KEY, DocumentID INTEGER NOT NULL REFERENCES SalesDocument(ID),
    ItemID INTEGER REFERENCES InventoryItem(ID), WarehouseID INTEGER REFERENCES Warehouse(ID), TaxMode TEXT,
    TaxTypeID INTEGER REFERENCES TaxRate(ID), Note TEXT, Quantity REAL, Reserved REAL, ToProcess REAL,
    UnitSellingPrice REAL, ProjectID INTEGER REFERENCES Project(ID), UnitID INTEGER REFERENCES Unit(ID),
    DiscountPercent REAL, GLAccountID INTEGER REFERENCES GLAccount(ID), RepID INTEGER REFERENCES SalesRepresentative(ID));
CREATE TABLE SalesDocumentUserField (DocumentID INTEGER NOT NULL REFERENCES SalesDocument(ID),
    Name TEXT NOT NULL REFERENCES UserField(Name), Value TEXT, PRIMARY KEY (DocumentID, Name));
