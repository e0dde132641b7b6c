-- The sample database (SQLite): sqlite3 customers.db < customers.sql
drop table if exists customers;
drop table if exists customerslog;
drop table if exists clients;

create table customers
(
    FirstName NVARCHAR(50),
    LastName NVARCHAR(50),
    City NVARCHAR(50),
    StrongDuplicate INTEGER default 0,
    Duplicate INTEGER default 0,
    id INTEGER primary key
);

insert into customers (FirstName, LastName, City) values
    ('John', 'Smith', 'Boston'),
    ('Jon', 'Smith', 'Boston'),
    ('Mary', 'Johnson', 'Chicago'),
    ('Marie', 'Johnson', 'Chicago'),
    ('Robert', 'Brown', 'Denver'),
    ('William', 'Taylor', 'Austin'),
    ('Susan', 'Miller', 'Seattle'),
    ('Michael', 'Davis', 'Miami');

-- the changes made to customers, filled by its triggers
create table customerslog
(
    FirstName NVARCHAR(50),
    LastName NVARCHAR(50),
    City NVARCHAR(50),
    StrongDuplicate INTEGER,
    Duplicate INTEGER,
    id INTEGER,
    ACTION NVARCHAR(1),
    lastupdate DATETIME
);

create trigger customers_insert after insert on customers
begin
    insert into customerslog values (new.FirstName, new.LastName, new.City, new.StrongDuplicate, new.Duplicate, new.id, 'I', datetime('now', 'localtime'));
end;

create trigger customers_update after update on customers
begin
    insert into customerslog values (new.FirstName, new.LastName, new.City, new.StrongDuplicate, new.Duplicate, new.id, 'U', datetime('now', 'localtime'));
end;

create trigger customers_delete after delete on customers
begin
    insert into customerslog values (old.FirstName, old.LastName, old.City, old.StrongDuplicate, old.Duplicate, old.id, 'D', datetime('now', 'localtime'));
end;

-- the second data source of the project customersandclients
create table clients
(
    FirstName NVARCHAR(50),
    LastName NVARCHAR(50),
    City NVARCHAR(50),
    id INTEGER primary key
);

insert into clients (FirstName, LastName, City) values
    ('Mary', 'Jonson', 'Chicago'),
    ('Robert', 'Browne', 'Denver'),
    ('Linda', 'Wilson', 'Portland');
