create table T_PageVisitNum (PvUrl nvarchar(400), PvNum int, PvDateTime nvarchar(20));
create table T_SearchWord (SwName nvarchar(200), SwNum int, SwDateTime nvarchar(20));
create table T_AdViewNum (AdID int, AdNum int, AdDateTime nvarchar(20));
create table T_Advertisement (AdID int, AdTransferUrl nvarchar(400));
