create table HX_UPdate
(
    FItemID int not null primary key,
    FNumber nvarchar(50),
    FName nvarchar(255),
    FFile image
);

create table hdsystem_databases
(
    number nvarchar(50) not null primary key,
    databasesname nvarchar(128)
);
