-- Tables of the ContactInvitation service and the configuration rows its jobs read.
-- Names are unquoted, so they match however the service's SQL spells them.

create table Invitation_Config (
    ID serial primary key,
    LastIDRead int not null default 0,
    srv_MsTimeDelay int not null,
    DayToinviteBysameUser int not null,
    DayToinviteByDifferentUser int not null,
    LastNdays int not null,
    InvitationURL varchar(200),
    SendSMS boolean not null,
    srv_autoSwitch boolean not null,
    srv_minutesToNotifyMaintenance int not null
);

create table DynamicText (
    ID serial primary key,
    Functions varchar(100),
    Event varchar(100),
    CurrentText text
);

create table Users_Contacts (
    Id serial primary key,
    UserID numeric(18, 0) not null,
    ContactJson text,
    SMSText text,
    DateAdded varchar(12)
);

create table Invitation_Reminder (
    ID serial primary key,
    UserID numeric(18, 0) not null,
    Remind boolean not null,
    DateSent varchar(12)
);

create table User_Master (
    UserID numeric(18, 0) primary key,
    MobileNo varchar(100),
    Model varchar(100),
    Token varchar(500),
    SysName varchar(100)
);

create table Users_Invitations (
    ID serial primary key,
    ContactJsonID int not null,
    UserID numeric(18, 0) not null,
    InvitationFrom varchar(100),
    InvitationTo varchar(100),
    InviteeName varchar(200),
    Status varchar(20),
    SMSText text,
    Code varchar(20),
    DateCreated varchar(12),
    DateToSent varchar(12)
);

create table Modules_Logs (
    ID serial primary key,
    ApplicationName varchar(100),
    FunctionName varchar(200),
    Description text,
    Date varchar(12)
);

create table SMS_Config (
    ID serial primary key,
    SMSSender varchar(200),
    SMSSenderID varchar(20),
    SMSUsername varchar(100),
    SMSPassword varchar(200)
);

create table MobilesConfig (
    ID serial primary key,
    InternationalCode int not null,
    AreaCode int not null,
    MobileLength int not null
);

create table SysConfig (
    ID serial primary key,
    CheckAllowList boolean not null
);

create table User_AllowList (
    ID serial primary key,
    MobileNo varchar(100),
    isInvitee boolean not null
);

create table Transactions (
    ID serial primary key,
    Type varchar(50),
    Amount numeric(18, 2) not null,
    ReceiverID bigint not null
);

create table Modules_Notifications (
    id serial primary key,
    module_name varchar(100),
    subject varchar(200),
    body text,
    priority int,
    date varchar(17),
    isNotificationPopUp boolean,
    isRead boolean
);

-- One row an instance of the service; dates are yyyyMMddHHmmssfff.
create table Invitation_SrvDetails (
    id serial primary key,
    srv_name varchar(100) not null,
    srv_status varchar(3) not null,
    srv_dateCreated varchar(17),
    srv_dateProcessed varchar(17),
    srv_TreatedBy int,
    priority int not null
);

create table User_Inbox (
    id serial primary key,
    DateGenerated varchar(12),
    isViewed boolean,
    isRead boolean,
    isDeleted boolean,
    isArchived boolean,
    UserID numeric(18, 0),
    Subject varchar(200),
    Body text,
    Generator varchar(100)
);

insert into Invitation_Config (LastIDRead, srv_MsTimeDelay, DayToinviteBysameUser, DayToinviteByDifferentUser, LastNdays, InvitationURL, SendSMS, srv_autoSwitch, srv_minutesToNotifyMaintenance)
values (0, 60000, 7, 3, 30, 'http://localhost/Invitation', true, true, 10);

-- SMSPassword is the gateway password encrypted with the key SendSMS decrypts it with.
insert into SMS_Config (SMSSender, SMSSenderID, SMSUsername, SMSPassword)
values ('http://127.0.0.1:8731/ValsanoService.asmx', 'Invite', 'contactinvitation', 'vp0aRFA0x7i4tonmHyR8Xg==');

insert into SysConfig (CheckAllowList) values (false);

-- Local numbers 03 123456 and international 961 3 123456.
insert into MobilesConfig (InternationalCode, AreaCode, MobileLength) values (961, 3, 6);

insert into DynamicText (Functions, Event, CurrentText) values
('Generate Invitation -Results', 'send Push Notification', 'Your contact list: {Pending} pending, {Invalid} invalid, {Sent} invitation(s) sent; {Enrolled} already enrolled'),
('Generate Invitation -Reminder', 'send Push Notification', 'You have not invited anyone this week. Invite your friends!'),
('Generate Invitation -WinReminder', 'send Push Notification', 'You earned {Sum} from your invitations. Invite more friends!');

insert into Invitation_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority)
values ('ContactInvitation1', 'ON', to_char(now(), 'YYYYMMDDHH24MISSMS'), to_char(now(), 'YYYYMMDDHH24MISSMS'), 1);
