-- Every table and column that the project's SQL names, typed as the code reads them. Plain DDL
-- that SQL Server and the SQL Server stand-in (stubs/SqlServer) both accept.

CREATE TABLE customer (
    cusid int NOT NULL PRIMARY KEY,
    company nvarchar(30), fname nvarchar(10), lname nvarchar(20), street nvarchar(40),
    city nvarchar(20), province nvarchar(5), postal nvarchar(10), email nvarchar(50),
    ahtel nvarchar(4), htel nvarchar(8), abtel nvarchar(4), btel nvarchar(8),
    aftel nvarchar(4), ftel nvarchar(8), apager nvarchar(4), pager nvarchar(8), acell nvarchar(4), cell nvarchar(8),
    custType nvarchar(20), TStamp int, active bit,
    openbal float, creditlimit float, chkterms bit, termspercent float, netdays int,
    chklatepayment bit, latepaymentpercent float, latepaymentafterdays int, chkCompounded bit,
    chkRepeatCust bit, discparts float, disclabour float, lastinvoicedate datetime,
    tx1exempt nvarchar(20), tx2exempt nvarchar(20), chkCustReminder bit, reminderdate datetime,
    busx nvarchar(20), nuseui nvarchar(20), nuseti datetime, nuseda datetime, LabRate float,
    notes nvarchar(4000), TakePaymentMethod nvarchar(20), TakePaymentMethodAR nvarchar(20),
    adddate datetime, chkdealer bit, misc nvarchar(50), baddebt bit, nsfchkcount int,
    arnote nvarchar(4000), DefaultDiscountLevel int,
    HN1 nvarchar(50), HN2 nvarchar(50), HN3 nvarchar(50), HN4 nvarchar(50), HN5 nvarchar(50),
    HN6 nvarchar(50), HN7 nvarchar(50), HN8 nvarchar(50), HN9 nvarchar(50), HN10 nvarchar(50),
    optHOME bit, optBUS bit, optFAX bit, optCELL bit, optPager bit, optEmail bit, TF bit, chkSolicit bit,
    LSIsupportEndInternal datetime, txtLSIInternalVersionNum nvarchar(20), txtLastOnlineRequest datetime,
    cmbLSIInternalPaymentType nvarchar(20), LSIinternalCCNumber nvarchar(20), LSIinternalCCEXPIREdate datetime,
    LSIinternalCCPurchAmt float, chkUseLastPaymnt bit,
    TX1Name nvarchar(10), TX2Name nvarchar(10), TX1Amnt float, TX2Amnt float
);

CREATE TABLE vehicle (
    vehid int NOT NULL PRIMARY KEY,
    cusid int, plate nvarchar(10), unitno nvarchar(20), year smallint, make nvarchar(15),
    model nvarchar(15), vin nvarchar(25), odometer int, doors nvarchar(10), colour nvarchar(10),
    transmission nvarchar(15), driver nvarchar(25), chkKM smallint, chkMiles smallint,
    ac nvarchar(15), AAIAcarID nvarchar(50), engsize nvarchar(25), StateProv nvarchar(5),
    alldatacarid nvarchar(50), TStamp int,
    lastserviced datetime, chkVehRem smallint, vehremdate datetime, chkCYCrem smallint,
    cycremlstserve int, cycremdaysprior int, cycremnote nvarchar(4000), chkenvrem smallint,
    envlasttest datetime, envremdayslasttest int, envremnote nvarchar(4000), misc nvarchar(50),
    vehlabrate float, RegMailMSG nvarchar(4000), vehremnote nvarchar(4000),
    CycMailMSG nvarchar(4000), EnvMailMSG nvarchar(4000),
    HN1 nvarchar(50), HN2 nvarchar(50), HN3 nvarchar(50), HN4 nvarchar(50), HN5 nvarchar(50),
    HN6 nvarchar(50), HN7 nvarchar(50), HN8 nvarchar(50), HN9 nvarchar(50), HN10 nvarchar(50),
    VehMitchellId int, pmid int, avgyearval int, emailpmrem bit, DrivingCondition int
);

-- Counters for new ids: one row each, so the first new id is 1.
CREATE TABLE cusid (cusid int);
INSERT INTO cusid (cusid) VALUES (0);
CREATE TABLE vehid (vehid int);
INSERT INTO vehid (vehid) VALUES (0);

-- Sign-in: a user, an active mechanic (enddate ahead) and the user's permissions.
CREATE TABLE userprofile (userid nvarchar(20) NOT NULL PRIMARY KEY, userpassword nvarchar(50));
CREATE TABLE mechanic (userid nvarchar(20), enddate datetime);
CREATE TABLE userpriv (userid nvarchar(20), priv nvarchar(10), perm nvarchar(10));

-- Policies (enf_ymm, enf_email, enf_cType), each True or False.
CREATE TABLE miscdict ([key] nvarchar(50), keyvalue nvarchar(50));

-- The lists of values behind /api/attributes.
CREATE TABLE customerType (customerType nvarchar(20));
CREATE TABLE city (city nvarchar(20));
CREATE TABLE province (province nvarchar(5));

-- Company information and the defaults new customers take.
CREATE TABLE machine (companyname nvarchar(50), printkey nvarchar(50));
CREATE TABLE GlobalVars2 (COMPstreet nvarchar(40), COMPcity nvarchar(20), COMPpostal nvarchar(10));
CREATE TABLE globalvars (
    COMPcountry nvarchar(30), archkterms bit, artxttermspercent float, artxtnetdays int,
    archklatepayment bit, artxtlatepercent float, artxtlatedays int, archkcompound bit,
    CUSTrepeat bit, WOlabrate float, defaultINVpaymentType nvarchar(20),
    COMPtx1name nvarchar(10), COMPtx2name nvarchar(10), COMPtx1per float, COMPtx2per float
);
CREATE TABLE LLUSettings (REC nvarchar(4000));
CREATE TABLE InventoryDiscountLevels (defaultdiscountlevel int);
CREATE TABLE SalesClassInventoryIndexPricing (salesclass nvarchar(20));
CREATE TABLE customerinventorydiscountLevels (salesclass nvarchar(20), discountlevel int, cusid int);

-- Flags and qualifiers that updates clear, and the maintenance plan settings new vehicles take.
CREATE TABLE lnflag (Type int, id int);
CREATE TABLE VehQualifiers (vehid int);
CREATE TABLE pmsettings (sname nvarchar(50), svalue nvarchar(50));
CREATE TABLE pmheader (id int, isdefault bit, DrivingCondition int);
