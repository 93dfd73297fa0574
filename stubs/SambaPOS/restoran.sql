-- STAND-IN (part of stubs/SambaPOS): the tables and columns of a SambaPOS 5 database that MimeroPOS reads
-- and the stand-in writes, with a small seeded restaurant.
CREATE TABLE sys_databases (name TEXT, database_id INTEGER, state INTEGER);
CREATE TABLE UserRoles (Id INTEGER PRIMARY KEY, Name TEXT, IsAdmin INTEGER);
CREATE TABLE Users (Id INTEGER PRIMARY KEY, Name TEXT, PinCode TEXT, UserRole_Id INTEGER);
CREATE TABLE GraphqlClients (Id INTEGER PRIMARY KEY, Identifier TEXT, Name TEXT, Secret TEXT, ApplicationType INTEGER, Active INTEGER,
  RefreshTokenLifeTime INTEGER, AuthorizationType INTEGER, AllowedOrigin TEXT);
CREATE TABLE WorkPeriods (Id INTEGER PRIMARY KEY, StartDate TEXT, EndDate TEXT);
CREATE TABLE TicketTypes (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE Departments (Id INTEGER PRIMARY KEY, Name TEXT, TicketTypeId INTEGER);
CREATE TABLE Terminals (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE EntityTypes (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE EntityTypeAssignments (Id INTEGER PRIMARY KEY, TicketTypeId INTEGER, EntityTypeId INTEGER, SortOrder INTEGER);
CREATE TABLE EntityCustomFields (Id INTEGER PRIMARY KEY, Name TEXT, EntityTypeId INTEGER);
CREATE TABLE Entities (Id INTEGER PRIMARY KEY, Name TEXT, EntityTypeId INTEGER, CustomData TEXT);
CREATE TABLE PaymentTypes (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE CalculationTypes (Id INTEGER PRIMARY KEY, Name TEXT, CalculationMethod INTEGER, DecreaseAmount INTEGER);
CREATE TABLE OrderTagGroups (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE PrintJobs (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE MenuItems (Id INTEGER PRIMARY KEY, Name TEXT, GroupCode TEXT);
CREATE TABLE MenuItemPortions (Id INTEGER PRIMARY KEY, Name TEXT, MenuItemId INTEGER);
CREATE TABLE MenuItemPrices (Id INTEGER PRIMARY KEY, MenuItemPortionId INTEGER, PriceTag TEXT, Price REAL);
CREATE TABLE ScreenMenuItems (Id INTEGER PRIMARY KEY, MenuItemId INTEGER);
CREATE TABLE Tickets (Id INTEGER PRIMARY KEY, TicketNumber TEXT, Date TEXT, TotalAmount REAL,
  RemainingAmount REAL, IsClosed INTEGER, Note TEXT, TicketTags TEXT, TicketStates TEXT);
CREATE TABLE Orders (Id INTEGER PRIMARY KEY, TicketId INTEGER, MenuItemId INTEGER, MenuItemName TEXT, PortionName TEXT, Quantity REAL, Price REAL,
  CalculatePrice INTEGER, DecreaseInventory INTEGER, OrderTags TEXT, OrderStates TEXT);
CREATE TABLE Calculations (Id INTEGER PRIMARY KEY, TicketId INTEGER, Name TEXT, Amount REAL, CalculationAmount REAL);
CREATE TABLE Payments (Id INTEGER PRIMARY KEY, TicketId INTEGER, Name TEXT, Amount REAL, Date TEXT);
CREATE TABLE TicketEntities (Id INTEGER PRIMARY KEY, Ticket_Id INTEGER, EntityTypeId INTEGER, EntityName TEXT);
CREATE TABLE Scripts (Id INTEGER PRIMARY KEY, Name TEXT, HandlerName TEXT, Code TEXT);

INSERT INTO UserRoles VALUES (1, 'Admin', 1), (2, 'Garson', 0);
INSERT INTO Users VALUES (1, 'Administrator', '1234', 1), (2, 'Garson', '5678', 2);
INSERT INTO GraphqlClients VALUES (1, 'mobilepos', 'Mobile POS', '', 0, 1, 43200, 0, '*');
INSERT INTO WorkPeriods VALUES (1, datetime('now','localtime','-2 hours'), datetime('now','localtime','-2 hours'));
INSERT INTO TicketTypes VALUES (1, 'Adisyon'), (2, 'Paket Servis');
INSERT INTO Departments VALUES (1, 'Restoran', 1), (2, 'Paket', 2);
INSERT INTO Terminals VALUES (1, 'Sunucu');
INSERT INTO EntityTypes VALUES (1, 'Masalar'), (2, 'Müşteriler'), (3, 'Paketçiler');
INSERT INTO EntityTypeAssignments VALUES (1, 1, 1, 0), (2, 2, 2, 0), (3, 2, 3, 1);
INSERT INTO EntityCustomFields VALUES (1, 'Telefon', 2), (2, 'Adres', 2), (3, 'Adres Tarifi', 2);
INSERT INTO Entities VALUES (1, 'Ali Kurye', 3, '[]');
INSERT INTO PaymentTypes VALUES (1, 'Nakit'), (2, 'Kredi Kartı'), (3, 'Trendyol Online');
INSERT INTO CalculationTypes VALUES (1, 'Online indirim', 2, 1), (2, 'Online Teslimat Ücreti', 3, 0);
INSERT INTO OrderTagGroups VALUES (1, 'Ürün Notu');
INSERT INTO PrintJobs VALUES (1, 'Hesap Yaz'), (2, 'Mutfak');
INSERT INTO MenuItems VALUES (1, 'Adana Dürüm', 'Dürümler'), (2, 'Ayran', 'İçecekler'), (3, 'Lahmacun', 'Pideler'), (4, 'Kola', 'İçecekler');
INSERT INTO MenuItemPortions VALUES (1, 'Normal', 1), (2, 'Normal', 2), (3, 'Büyük', 2), (4, 'Normal', 3), (5, 'Normal', 4);
INSERT INTO MenuItemPrices VALUES (1, 1, '', 150), (2, 2, '', 30), (3, 3, '', 45), (4, 4, '', 60), (5, 5, '', 40);
INSERT INTO ScreenMenuItems VALUES (1, 1), (2, 2), (3, 3), (4, 4);
INSERT INTO Scripts VALUES (1, 'ENT- Komutlar', 'pe', 'function paketKodu(etiket) { return etiket.split("-")[2]; }');
