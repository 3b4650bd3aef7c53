create table [Vars] (
  [Name] nvarchar(64) not null primary key,
  [IntVal] integer,
  [StrVal] nvarchar(256)
)
