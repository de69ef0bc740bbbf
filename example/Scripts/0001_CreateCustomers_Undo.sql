DROP TABLE Customers;
