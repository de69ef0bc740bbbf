CREATE TABLE Orders (Id int NOT NULL PRIMARY KEY, CustomerId int NOT NULL);
INSERT INTO Orders (Id, CustomerId) SELECT 1, Id FROM Customers;
