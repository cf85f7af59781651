create table YX_OrderForm (YX_ID int primary key, YX_userid int, YX_SumPrice decimal(18, 2), yx_dgoodsprice decimal(18, 2), YX_OrderFormID bigint, YX_Proid int, YX_OrderStart int);
create table YX_Product (YX_ID int primary key, YX_ProductName nvarchar(100), YX_yhdyf int);
create table YX_Onlinepayment (YX_ID int primary key, YX_userid int, YX_HankName nvarchar(50), YX_HankXX nvarchar(50), YX_CaiFuTongUser nvarchar(50), YX_CaiFuTongKey nvarchar(50));
