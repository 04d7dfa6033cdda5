-- Tables of the install database U341_Install that Data reads and writes.
CREATE TABLE Inst_InstallDest (ID_ID int NOT NULL, ID_NAME varchar(50));
CREATE TABLE Inst_DestServers (DS_ID_ID int NOT NULL, DS_SERVER_NAME char(50));
CREATE TABLE Inst_InstallRequest (IR_REQ_ID varchar(50), IR_341_NUM varchar(50), IR_DEST int);
