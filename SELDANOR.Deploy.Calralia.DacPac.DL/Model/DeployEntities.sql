-- SQLite schema for DeployEntities (tables as in DeployEntities.ssdl). Guids are text (BinaryGUID=False).
CREATE TABLE [Packages] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [Version] nvarchar NOT NULL,
    [DateCreated] datetime NOT NULL
);
CREATE TABLE [DatabaseUpdates] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Version] nvarchar NOT NULL,
    [DateApplied] datetime NOT NULL,
    [IsSuccess] bit NOT NULL,
    [Error] nvarchar NULL,
    [UsedDacPac] bit NOT NULL
);
