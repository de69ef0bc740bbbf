DELETE FROM Orders WHERE CustomerId IN (SELECT Id FROM Customers);
DROP TABLE Orders;
