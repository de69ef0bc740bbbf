CREATE DATABASE [$(DatabaseName)]
GO
USE [$(DatabaseName)]
GO
