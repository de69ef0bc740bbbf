CREATE TABLE Customers (Id int NOT NULL PRIMARY KEY, Name nvarchar(100) NOT NULL);
INSERT INTO Customers (Id, Name) VALUES (1, N'Ada');
