-- SQLite schema for AdminEntities (tables as in AdminEntities.ssdl). Guids are text (BinaryGUID=False).
CREATE TABLE [Components] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [Type] smallint NOT NULL,
    [DeployName] nvarchar NULL,
    [DeployRelativePath] nvarchar NULL,
    [IsActive] bit NOT NULL
);
CREATE TABLE [ComponentSettings] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComponentId] uniqueidentifier NOT NULL REFERENCES [Components] ([Id]),
    [Name] nvarchar NOT NULL,
    [Value] nvarchar NULL
);
CREATE TABLE [AgentComponents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [ComponentId] uniqueidentifier NOT NULL REFERENCES [Components] ([Id]),
    [Version] nvarchar NULL,
    [DeployRelativePath] nvarchar NULL,
    [IsActive] bit NOT NULL,
    [DeployRootPath] nvarchar NULL
);
CREATE TABLE [AgentComponentSettings] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentComponentId] uniqueidentifier NOT NULL REFERENCES [AgentComponents] ([Id]),
    [Name] nvarchar NOT NULL,
    [Value] nvarchar NULL
);
CREATE TABLE [AgentInstallationComponents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [InstallationComponentId] uniqueidentifier NOT NULL REFERENCES [InstallationComponents] ([Id]),
    [CurrentVersion] nvarchar NULL,
    [StartDate] datetime NOT NULL,
    [EndDate] datetime NULL,
    [Success] bit NOT NULL
);
CREATE TABLE [AgentInstallationComponentsLogs] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [AgentInstallationComponentId] uniqueidentifier NOT NULL REFERENCES [AgentInstallationComponents] ([Id]),
    [Date] datetime NOT NULL,
    [Message] nvarchar NULL,
    [Type] int NOT NULL,
    [Tags] nvarchar NULL
);
CREATE TABLE [CommandBatchesSteps] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentComponentId] uniqueidentifier NOT NULL REFERENCES [AgentComponents] ([Id]),
    [DateSent] datetime NOT NULL,
    [DateReceived] datetime NULL,
    [Error] nvarchar NULL,
    [BatchId] uniqueidentifier NOT NULL
);
CREATE TABLE [Installations] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [StartDate] datetime NULL,
    [EndDate] datetime NULL,
    [ApplicationId] uniqueidentifier NULL,
    [ApplicationVersionId] int NULL,
    [DateAdded] datetime NOT NULL,
    [VersionName] nvarchar NULL,
    [Status] int NOT NULL,
    [UserName] nvarchar NULL,
    [IsVerified] bit NOT NULL,
    [Stage] nvarchar NULL,
    [Branch] nvarchar NULL
);
CREATE TABLE [InstallationLogs] (
    [Id] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [InstallationId] uniqueidentifier NOT NULL REFERENCES [Installations] ([Id]),
    [Date] datetime NOT NULL,
    [Message] nvarchar NULL,
    [Type] int NOT NULL,
    [Tags] nvarchar NULL
);
CREATE TABLE [InstallationComponents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstallationId] uniqueidentifier NOT NULL REFERENCES [Installations] ([Id]),
    [ComponentId] uniqueidentifier NOT NULL REFERENCES [Components] ([Id]),
    [Version] nvarchar NULL
);
CREATE TABLE [InstallationComponentSettings] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstallationComponentId] uniqueidentifier NOT NULL REFERENCES [InstallationComponents] ([Id]),
    [Code] nvarchar NOT NULL,
    [Value] nvarchar NULL
);
CREATE TABLE [InstallationComponentConfigurationFiles] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstallationComponentId] uniqueidentifier NOT NULL REFERENCES [InstallationComponents] ([Id]),
    [Name] nvarchar NULL,
    [RelativePath] nvarchar NULL
);
CREATE TABLE [InstallationComponentItems] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstallationComponentId] uniqueidentifier NOT NULL REFERENCES [InstallationComponents] ([Id]),
    [Status] int NOT NULL,
    [Identifier] nvarchar NULL,
    [Date] datetime NOT NULL,
    [Version] nvarchar NULL
);
CREATE TABLE [InstallationComponentPlatformApplications] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstallationComponentId] uniqueidentifier NOT NULL REFERENCES [InstallationComponents] ([Id]),
    [PlatformApplicationId] uniqueidentifier NOT NULL
);
CREATE TABLE [Profiles] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [IsDefault] bit NOT NULL,
    [MasterProfileId] uniqueidentifier NULL REFERENCES [Profiles] ([Id])
);
CREATE TABLE [ProfileSettings] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ProfileId] uniqueidentifier NOT NULL REFERENCES [Profiles] ([Id]),
    [Name] nvarchar NOT NULL,
    [Value] nvarchar NULL,
    [IsClientSpecific] bit NOT NULL,
    [Description] nvarchar NULL,
    [IsRequired] bit NOT NULL,
    [IsPublic] bit NOT NULL,
    [Type] int NULL,
    [ValidationExpression] nvarchar NULL,
    [NeedsVerification] bit NULL
);
CREATE TABLE [WebComponents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComponentId] uniqueidentifier NOT NULL REFERENCES [Components] ([Id]),
    [ApplicationPoolName] nvarchar NULL,
    [ManagedRuntimeVersion] nvarchar NULL
);
CREATE TABLE [Companies] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [UserId] uniqueidentifier NOT NULL,
    [DateCreated] datetime NOT NULL,
    [CIF] nvarchar NULL,
    [RC] nvarchar NULL,
    [Address] nvarchar NULL,
    [IsDeleted] bit NOT NULL,
    [PictureId] uniqueidentifier NULL,
    [DomainId] uniqueidentifier NOT NULL,
    [Code] nvarchar NULL,
    [IsStandard] bit NOT NULL,
    [HasTwoFactorAuthentication] bit NOT NULL,
    [TwoFactorAuthenticationType] uniqueidentifier NULL,
    [TwoFactorAuthenticationRequiredNumber] int NULL,
    [AutomaticUpdate] bit NOT NULL,
    [PlatformUrl] nvarchar NULL,
    [IsInCloud] bit NOT NULL
);
CREATE TABLE [CompanyApplications] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [CompanyId] uniqueidentifier NOT NULL REFERENCES [Companies] ([Id]),
    [ApplicationId] uniqueidentifier NOT NULL
);
CREATE TABLE [CompanyDatabases] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstanceId] uniqueidentifier NOT NULL REFERENCES [Instances] ([Id]),
    [DatabaseName] nvarchar NOT NULL,
    [DateAdded] datetime NOT NULL,
    [CompanyApplicationId] uniqueidentifier NOT NULL REFERENCES [CompanyApplications] ([Id]),
    [IsInitialized] bit NULL,
    [Version] nvarchar NULL
);
CREATE TABLE [Instances] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [ServerId] uniqueidentifier NOT NULL,
    [Username] nvarchar NULL,
    [Password] nvarchar NULL,
    [NoDaysKeepDatabase] int NOT NULL,
    [AllowAddDatabases] bit NOT NULL,
    [IsLocal] bit NULL,
    [MasterLinkServer] nvarchar NULL,
    [LinkServer] nvarchar NULL,
    [ServerName] nvarchar NULL,
    [GatewayIdPowerBI] nvarchar NULL
);
CREATE TABLE [Environments] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [StageId] uniqueidentifier NOT NULL REFERENCES [Stages] ([Id]),
    [Database] nvarchar NULL,
    [LogDatabase] nvarchar NULL,
    [NeedsSync] bit NULL,
    [IsSSSEnabled] bit NOT NULL
);
CREATE TABLE [Stages] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar NOT NULL,
    [Order] int NOT NULL,
    [Branch] nvarchar NULL
);
