create table [Folders] (
  [ID] integer not null primary key identity,
  [Name] nvarchar(64) not null,
  [TSCreated] integer not null,
  [TSModified] integer not null,
  [FolderID] integer not null,
  [Lineage] nvarchar(512) not null,
  [AuthorName] nvarchar(48) not null,
  [Active] bit,
  [SettingsID] integer,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null
)
--x----x--
ALTER TABLE [Folders] ADD CONSTRAINT [UNQ_Folders_Lineage] UNIQUE ([Lineage])
--x----x--
CREATE INDEX idx_Folders_UID ON Folders ([UID])
--x----x--
ALTER TABLE [Folders] ADD CONSTRAINT [UNQ_Folders_FolderID_Name] UNIQUE (FolderID,Name)
--x----x--
create table [Documents] (
  [Name] nvarchar(64) not null,
  [RevisionID] smallint default '1',
  [ID] integer not null primary key identity,
  [ProfileID] smallint not null,
  [FolderID] integer not null,
  [TSCreated] integer not null,
  [TSModified] integer not null,
  [AuthorName] nvarchar(48) not null,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [Bytes] integer default '0',
  [UID] uniqueidentifier not null,
  [CheckedOut] bit not null default 'False',
  [Flags] integer default '0',
  [UserEdited] bit not null default 'False',
  [RV] ROWVERSION
)
--x----x--
CREATE INDEX idx_Documents_UID ON Documents ([UID])
--x----x--
ALTER TABLE [Documents] ADD CONSTRAINT [UNQ_Documents_FolderID_Name] UNIQUE (FolderID,Name)
--x----x--
create table [Parts] (
  [ID] integer not null primary key references Documents on delete cascade,
  [LegacyPart] bit default 'False',
  [Material] nvarchar(64),
  [RM] nvarchar(64),
  [Thickness] float,
  [DwgMaterial] nvarchar(128),
  [Grain] integer default '0',
  [ToolingStatus] bigint default '0',
  [Weight] float,
  [BendCount] integer,
  [BendLength] float,
  [LongestBend] float,
  [Size2D_X] float default '0',
  [Size2D_Y] float default '0',
  [Size3D_X] float default '0',
  [Size3D_Y] float default '0',
  [Size3D_Z] float default '0',
  [Feasible] bit,
  [FormCount] integer default '0',
  [LastUsed] smallint,
  [Customer] nvarchar(64),
  [CanTwinline] bit default 'False'
)
--x----x--
create table [Jobs] (
  [ID] integer not null primary key references Documents on delete cascade,
  [JobNumber] integer not null,
  [JobRef] nvarchar(64) not null,
  [Customer] nvarchar(64) not null,
  [Factory] nvarchar(64),
  [Bucket] integer default '0'
)
--x----x--
create table [Layouts] (
  [ID] integer not null primary key references Documents on delete cascade,
  [MachineID] integer,
  [RM] nvarchar(64),
  [Thickness] float,
  [Grain] integer default '0',
  [Copies] integer,
  [Algo] smallint,
  [Width] float,
  [Height] float,
  [Packing] float,
  [RectPacking] float,
  [TotalParts] integer,
  [RunTime] integer,
  [Hits] integer,
  [CutLength] float,
  [PartsArea] float,
  [SlugsArea] float,
  [SkeletonArea] float,
  [Dirty] bit default 'False',
  [Material] nvarchar(64),
  [PierceCount] integer,
  [LTTPage] nvarchar(64),
  [SheetID] integer,
  [StaticNest] bit default 'False',
  [LegacyNest] bit default 'False',
  [HasTwinline] bit default 'False',
  [HeatNumber] nvarchar(64),
  [RemnantCount] smallint,
  [SheetKind] smallint,
  [RemnantState] tinyint,
  [PkgName] nvarchar(64)
)
--x----x--
create table [Assys] (
  [ID] integer not null primary key references Documents on delete cascade,
  [Title] nvarchar(64) not null,
  [Comments] nvarchar(256)
)
--x----x--
create table [Components] (
  [ID] integer not null primary key references Documents on delete cascade,
  [Material] nvarchar(64),
  [Size3D_X] float default '0',
  [Size3D_Y] float default '0',
  [Size3D_Z] float default '0',
  [GarnishID] uniqueidentifier
)
--x----x--
create table [Settings] (
  [ID] integer not null primary key references Documents on delete cascade,
  [ItemID] integer,
  [ItemType] smallint
)
--x----x--
create table [Toolings] (
  [ID] integer not null primary key identity,
  [ProfileID] smallint not null,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [CheckedOut] bit not null default 'False',
  [PartID] integer not null references Parts on delete cascade,
  [MachineID] integer,
  [AuthorName] nvarchar(48) not null,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null,
  [Status] smallint,
  [LastUsed] smallint,
  [UserEdited] bit not null default 'False',
  [TSModified] integer
)
--x----x--
CREATE INDEX idx_Toolings_UID ON Toolings ([UID])
--x----x--
create table [Bs] (
  [ID] integer not null primary key references Toolings on delete cascade,
  [Ops] integer,
  [Setups] integer
)
--x----x--
create table [CutToolings] (
  [ID] integer not null primary key references Toolings on delete cascade,
  [EstimatedTime] float,
  [WJInner] integer,
  [WJOuter] integer,
  [HitCount] integer,
  [CutLength] float,
  [LTTPage] nvarchar(64),
  [PierceCount] integer
)
--x----x--
create table [JobItems] (
  [ID] integer not null primary key identity,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [CheckedOut] bit not null default 'False',
  [JobID] integer not null references Jobs on delete cascade,
  [Priority] integer default '2',
  [Qty] integer,
  [MaxQty] integer,
  [QtyDone] integer,
  [DueDate] integer,
  [PartID] integer not null,
  [PartRevision] smallint,
  [PartName] nvarchar(64) not null,
  [PONumber] nvarchar(64) not null default '',
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null,
  [OrderID] integer
)
--x----x--
CREATE INDEX idx_JobItems_UID ON JobItems ([UID])
--x----x--
create table [BOMItems] (
  [ID] integer not null primary key identity,
  [ParentID] integer not null references Assys on delete cascade,
  [ItemID] integer not null,
  [ItemType] smallint,
  [Qty] integer,
  [Revision] smallint,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null
)
--x----x--
CREATE INDEX idx_BOMItems_UID ON BOMItems ([UID])
--x----x--
create table [LytParts] (
  [ID] integer not null primary key identity,
  [LytID] integer not null references Layouts on delete cascade,
  [PartID] integer not null,
  [JobItemID] integer not null,
  [Qty] integer,
  [PartRevision] smallint,
  [FileName] nvarchar(64) not null,
  [RV] ROWVERSION,
  [Dirty] bit default 'False',
  [UID] uniqueidentifier not null
)
--x----x--
CREATE INDEX idx_LytParts_UID ON LytParts ([UID])
--x----x--
create table [Garnishes] (
  [ID] integer not null primary key identity,
  [DocID] integer not null,
  [GarnishID] uniqueidentifier,
  [Kind] integer,
  [Count] integer,
  [Height] float
)
--x----x--
create table [Contents] (
  [ID] integer not null primary key identity,
  [DocID] integer not null references Documents on delete cascade,
  [Url] nvarchar(64),
  [Revision] smallint,
  [Version] smallint default '3',
  [UserID] integer not null,
  [TStamp] integer not null,
  [Bytes] integer default '0',
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null
)
--x----x--
CREATE INDEX idx_Contents_UID ON Contents ([UID])
--x----x--
ALTER TABLE [Contents] ADD CONSTRAINT [UNQ_Contents_DocID_Revision_Url] UNIQUE (DocID,Revision,Url)
--x----x--
create table [Blobs] (
  [ID] integer not null primary key references Contents on delete cascade,
  [Data] varbinary(max)
)
--x----x--
create table [DocRevs] (
  [ID] integer not null primary key identity,
  [DocID] integer not null references Documents on delete cascade,
  [Revision] smallint,
  [TSCreated] integer not null,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [Bytes] integer default '0',
  [Comments] nvarchar(64),
  [AuthorName] nvarchar(48) not null,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null
)
--x----x--
CREATE INDEX idx_DocRevs_UID ON DocRevs ([UID])
--x----x--
create table [Checkouts] (
  [ID] integer not null primary key identity,
  [ItemID] integer,
  [ItemType] smallint,
  [UserID] integer not null,
  [TStamp] integer not null,
  [Comments] nvarchar(256) not null
)
--x----x--
ALTER TABLE [Checkouts] ADD CONSTRAINT [UNQ_Checkouts_ItemID_ItemType] UNIQUE (ItemID,ItemType)
--x----x--
create table [ContentHashes] (
  [ID] integer not null primary key references Contents on delete cascade,
  [Hash] nvarchar(64)
)
--x----x--
create table [MiscQs] (
  [ItemType] smallint,
  [ID] integer not null primary key identity,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [CheckedOut] bit,
  [ItemID] integer,
  [Kind] smallint,
  [TSCreated] integer not null,
  [Flags] integer default '0'
)
--x----x--
ALTER TABLE [MiscQs] ADD CONSTRAINT [UNQ_MiscQs_ItemID_ItemType_Kind] UNIQUE (ItemID,ItemType,Kind)
--x----x--
create table [FallbackQs] (
  [ItemType] smallint,
  [ID] integer not null primary key identity,
  [ItemID] integer,
  [To] smallint,
  [TStamp] integer,
  [Attempts] smallint,
  [TSCreated] integer not null
)
--x----x--
ALTER TABLE [FallbackQs] ADD CONSTRAINT [UNQ_FallbackQs_ItemID_ItemType] UNIQUE (ItemID,ItemType)
--x----x--
create table [UsedTools] (
  [ID] integer not null primary key identity,
  [DocID] integer not null references Documents on delete cascade,
  [ToolingID] integer not null,
  [ToolID] uniqueidentifier,
  [MachineID] integer,
  [Hits] integer
)
--x----x--
create table [BendMounts] (
  [ID] integer not null primary key identity,
  [DocID] integer not null,
  [ToolingID] integer not null references Toolings on delete cascade,
  [ToolID] uniqueidentifier,
  [MachineID] integer
)
--x----x--
create table [Users] (
  [ID] integer not null primary key identity,
  [Login] nvarchar(32) not null,
  [Password] nvarchar(32) default '',
  [FullName] nvarchar(64),
  [Email] nvarchar(64),
  [Factory] nvarchar(64),
  [Roles] bigint not null,
  [Active] bit default 'True',
  [Picture] varbinary(max),
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null
)
--x----x--
ALTER TABLE [Users] ADD CONSTRAINT [UNQ_Users_Login] UNIQUE ([Login])
--x----x--
CREATE INDEX idx_Users_UID ON Users ([UID])
--x----x--
create table [Sheets] (
  [ID] integer not null primary key identity,
  [Thickness] float,
  [RM] nvarchar(64),
  [Width] float,
  [Height] float,
  [Grain] integer,
  [Factory] nvarchar(64),
  [Desc] nvarchar(64),
  [Shelf] nvarchar(64),
  [Qty] integer not null,
  [Priority] integer not null,
  [Comments] nvarchar(64),
  [HeatNumber] nvarchar(64),
  [Flags] integer,
  [Cost] float not null,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null,
  [Material] nvarchar(64)
)
--x----x--
CREATE INDEX idx_Sheets_UID ON Sheets ([UID])
--x----x--
create table [Works] (
  [ID] integer not null primary key identity,
  [ProfileID] smallint not null,
  [Process] integer,
  [ParentID] integer not null,
  [BatchID] integer not null,
  [ItemID] integer,
  [JobItem] integer,
  [Todo] integer,
  [Total] integer,
  [Rejected] integer,
  [MachineID] integer,
  [StationID] integer,
  [OperatorID] integer,
  [TSCreated] bigint,
  [TSStart] bigint,
  [TSLast] bigint,
  [Author] integer not null,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [LoadTime] integer,
  [RunTime] integer,
  [UnloadTime] integer,
  [Attempts] integer,
  [SettingsID] integer,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null,
  [ItemType] smallint
)
--x----x--
CREATE INDEX idx_Works_UID ON Works ([UID])
--x----x--
create table [WorkLogs] (
  [ID] integer not null primary key,
  [ProfileID] smallint not null,
  [Process] integer,
  [ParentID] integer not null,
  [BatchID] integer not null,
  [ItemID] integer,
  [JobItem] integer,
  [Todo] integer,
  [Total] integer,
  [Rejected] integer,
  [MachineID] integer,
  [StationID] integer,
  [OperatorID] integer,
  [TSCreated] bigint,
  [TSStart] bigint,
  [TSLast] bigint,
  [Author] integer not null,
  [StateID] smallint default '0',
  [ErrorCode] smallint default '0',
  [LoadTime] integer,
  [RunTime] integer,
  [UnloadTime] integer,
  [RV] ROWVERSION,
  [UID] uniqueidentifier not null,
  [ItemType] smallint
)
--x----x--
CREATE INDEX idx_WorkLogs_UID ON WorkLogs ([UID])
--x----x--
create table [Remnants] (
  [ID] integer not null primary key references Sheets on delete cascade,
  [SheetID] integer,
  [LayoutID] integer not null
)
--x----x--
