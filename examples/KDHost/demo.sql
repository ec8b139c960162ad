-- 示例宿主的演示数据：一个数据中心、两个用户、两个组织、一个应用密钥。
INSERT INTO T_BAS_DATACENTER (FID, FNUMBER, FNAME, FTENANTID) VALUES ('DC1', 'demo', '演示数据中心', 'T1');
INSERT INTO T_SEC_USER (FUSERID, FNAME, FPASSWORD) VALUES (100001, 'Administrator', '888888');
INSERT INTO T_SEC_USER (FUSERID, FNAME, FPASSWORD) VALUES (100002, 'demo', '123456');
INSERT INTO T_ORG_ORGANIZATIONS (FORGID, FNUMBER, FNAME, FACCTORGTYPE, FORGFUNCTIONS) VALUES (100, '100', '总部', '1', '101,102,103');
INSERT INTO T_ORG_ORGANIZATIONS (FORGID, FNUMBER, FNAME, FACCTORGTYPE, FORGFUNCTIONS) VALUES (101, '101', '工厂', '2', '101,103');
INSERT INTO T_SEC_USERORG (FUSERID, FORGID) VALUES (100001, 100);
INSERT INTO T_SEC_USERORG (FUSERID, FORGID) VALUES (100002, 100);
INSERT INTO T_SEC_USERORG (FUSERID, FORGID) VALUES (100002, 101);
INSERT INTO T_SEC_APPSECRET (FAPPID, FAPPSECRET, FDBID) VALUES ('demo-app', 'demo-secret', 'DC1');

-- 表单：计量单位、物料（基础资料，引用单位）、演示单据与演示入库单（带单据体），及其单据转换规则。
INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FNUMBER, FNAME, FBILLFORMID) VALUES ('BT01', 'DJLX01', '标准单据', 'DEMO_BILL');
CREATE TABLE T_DEMO_UNIT (FUNITID INT PRIMARY KEY, FNUMBER VARCHAR(50), FDOCUMENTSTATUS CHAR(1));
CREATE TABLE T_DEMO_UNIT_L (FPKID VARCHAR(36) PRIMARY KEY, FUNITID INT, FLOCALEID INT, FNAME NVARCHAR(100));
CREATE TABLE T_DEMO_MATERIAL (FMATERIALID INT PRIMARY KEY, FNUMBER VARCHAR(50), FUSEORGID INT, FUNITID INT, FDOCUMENTSTATUS CHAR(1));
CREATE TABLE T_DEMO_MATERIAL_L (FPKID VARCHAR(36) PRIMARY KEY, FMATERIALID INT, FLOCALEID INT, FNAME NVARCHAR(100));
CREATE TABLE T_DEMO_BILL (FID INT PRIMARY KEY, FBILLNO VARCHAR(50) NOT NULL DEFAULT '', FDATE DATETIME, FORGID INT, FBILLTYPEID VARCHAR(36),
    FTYPE CHAR(1), FREMARK NVARCHAR(255), FMAINMATERIALID INT, FUNITID INT, FDOCUMENTSTATUS CHAR(1) DEFAULT 'A');
CREATE TABLE T_DEMO_BILLENTRY (FENTRYID INT PRIMARY KEY, FID INT, FSEQ INT, FMATERIALID INT, FQTY DECIMAL(23,10), FNOTE NVARCHAR(255));
CREATE TABLE T_DEMO_IN (FID INT PRIMARY KEY, FBILLNO VARCHAR(50), FDATE DATETIME, FORGID INT, FREMARK NVARCHAR(255), FDOCUMENTSTATUS CHAR(1));
CREATE TABLE T_DEMO_INENTRY (FENTRYID INT PRIMARY KEY, FID INT, FSEQ INT, FMATERIALID INT, FQTY DECIMAL(23,10));

INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FSUBSYSID, FVERSION, FMODIFYDATE, FKERNELXML) VALUES ('DEMO_UNIT', 400, 'BD', '1', '2026-01-01 00:00:00',
'<Form Id="DEMO_UNIT" Name="计量单位" Pk="FUNITID" BillNo="FNumber"><Entity Key="FBillHead" Type="Head" Table="T_DEMO_UNIT" Pk="FUNITID">
  <Field Key="FNumber" Name="编码" Column="FNUMBER" Property="Number" Must="1"/><Field Key="FName" Name="名称" Type="MultiLangText" Column="FNAME" Property="Name"/>
  <Field Key="FDocumentStatus" Name="数据状态" Type="BillStatus" Column="FDOCUMENTSTATUS" Property="DocumentStatus"/></Entity></Form>');
INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FSUBSYSID, FVERSION, FMODIFYDATE, FKERNELXML) VALUES ('DEMO_MATERIAL', 400, 'BD', '1', '2026-01-01 00:00:00',
'<Form Id="DEMO_MATERIAL" Name="物料" Pk="FMATERIALID" BillNo="FNumber" MainOrg="FUseOrgId"><Entity Key="FBillHead" Type="Head" Table="T_DEMO_MATERIAL" Pk="FMATERIALID">
  <Field Key="FNumber" Name="编码" Column="FNUMBER" Property="Number" Must="1"/><Field Key="FName" Name="名称" Type="MultiLangText" Column="FNAME" Property="Name"/>
  <Field Key="FUseOrgId" Name="使用组织" Type="BaseData" Column="FUSEORGID" Property="UseOrgId" LookUp="ORG_Organizations"/>
  <Field Key="FUnitId" Name="基本单位" Type="BaseData" Column="FUNITID" Property="UnitId" LookUp="DEMO_UNIT"/>
  <Field Key="FDocumentStatus" Name="数据状态" Type="BillStatus" Column="FDOCUMENTSTATUS" Property="DocumentStatus"/></Entity></Form>');
INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FSUBSYSID, FVERSION, FMODIFYDATE, FKERNELXML) VALUES ('DEMO_BILL', 100, 'SCM', '1', '2026-01-01 00:00:00',
'<Form Id="DEMO_BILL" Name="演示单据" Pk="FID" BillNo="FBillNo" MainOrg="FOrgId" BillType="FBillTypeID" ElementType="100">
  <Operation Id="OP_SAVE" Key="Save"/><Operation Id="OP_AUDIT" Key="Audit"/>
  <Entity Key="FBillHead" Type="Head" Table="T_DEMO_BILL" Pk="FID">
    <Field Key="FBillNo" Name="单据编号" Column="FBILLNO" Property="BillNo" Must="1"/>
    <Field Key="FDate" Name="日期" Type="Date" Column="FDATE" Property="Date"/>
    <Field Key="FOrgId" Name="组织" Type="BaseData" Column="FORGID" Property="OrgId" LookUp="ORG_Organizations"/>
    <Field Key="FBillTypeID" Name="单据类型" Type="BaseData" Column="FBILLTYPEID" Property="BillTypeID" LookUp="BOS_BillType"/>
    <Field Key="FType" Name="业务类型" Type="Combo" Column="FTYPE" Property="Type"><Item Value="1" Name="普通"/><Item Value="2" Name="退货"/></Field>
    <Field Key="FRemark" Name="备注" Column="FREMARK" Property="Remark"/>
    <Field Key="FMainMaterialId" Name="主物料" Type="BaseData" Column="FMAINMATERIALID" Property="MainMaterialId" LookUp="DEMO_MATERIAL" Org="FOrgId"/>
    <Field Key="FUnitId" Name="单位" Type="BaseData" Column="FUNITID" Property="UnitId" LookUp="DEMO_UNIT"/>
    <Field Key="FDocumentStatus" Name="单据状态" Type="BillStatus" Column="FDOCUMENTSTATUS" Property="DocumentStatus">
      <Item Value="Z" Name="暂存"/><Item Value="A" Name="创建"/><Item Value="B" Name="审核中"/><Item Value="C" Name="已审核"/><Item Value="D" Name="重新审核"/></Field>
  </Entity>
  <Entity Key="FEntity" Type="Entry" Table="T_DEMO_BILLENTRY" Pk="FENTRYID">
    <Field Key="FMaterialId" Name="物料" Type="BaseData" Column="FMATERIALID" Property="MaterialId" LookUp="DEMO_MATERIAL" Org="FOrgId"/>
    <Field Key="FQty" Name="数量" Type="Decimal" Column="FQTY" Property="Qty"/>
    <Field Key="FNote" Name="说明" Column="FNOTE" Property="Note"/>
  </Entity></Form>');
INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FSUBSYSID, FVERSION, FMODIFYDATE, FKERNELXML) VALUES ('DEMO_IN', 100, 'SCM', '1', '2026-01-01 00:00:00',
'<Form Id="DEMO_IN" Name="演示入库单" Pk="FID" BillNo="FBillNo" MainOrg="FOrgId">
  <Entity Key="FBillHead" Type="Head" Table="T_DEMO_IN" Pk="FID">
    <Field Key="FBillNo" Name="单据编号" Column="FBILLNO" Property="BillNo"/>
    <Field Key="FDate" Name="日期" Type="Date" Column="FDATE" Property="Date"/>
    <Field Key="FOrgId" Name="组织" Type="BaseData" Column="FORGID" Property="OrgId" LookUp="ORG_Organizations"/>
    <Field Key="FRemark" Name="备注" Column="FREMARK" Property="Remark"/>
    <Field Key="FDocumentStatus" Name="单据状态" Type="BillStatus" Column="FDOCUMENTSTATUS" Property="DocumentStatus"/>
  </Entity>
  <Entity Key="FInEntity" Type="Entry" Table="T_DEMO_INENTRY" Pk="FENTRYID">
    <Field Key="FMaterialId" Name="物料" Type="BaseData" Column="FMATERIALID" Property="MaterialId" LookUp="DEMO_MATERIAL"/>
    <Field Key="FQty" Name="数量" Type="Decimal" Column="FQTY" Property="Qty"/>
  </Entity></Form>');
INSERT INTO T_META_OBJECTTYPE_L (FPKID, FID, FLOCALEID, FNAME) VALUES ('L1', 'DEMO_BILL', 2052, '演示单据');
INSERT INTO T_META_CONVERTRULE (FID, FKEY, FNAME, FSOURCEFORMID, FTARGETFORMID, FISDEFAULT) VALUES ('R1', 'DEMO_BILL-DEMO_IN', '演示单据至入库单', 'DEMO_BILL', 'DEMO_IN', '1');

INSERT INTO T_DEMO_UNIT (FUNITID, FNUMBER, FDOCUMENTSTATUS) VALUES (1, 'Pcs', 'C'), (2, 'kg', 'C');
INSERT INTO T_DEMO_UNIT_L (FPKID, FUNITID, FLOCALEID, FNAME) VALUES ('U1', 1, 2052, '个'), ('U2', 2, 2052, '千克');
INSERT INTO T_DEMO_MATERIAL (FMATERIALID, FNUMBER, FUSEORGID, FUNITID, FDOCUMENTSTATUS) VALUES (11, 'M001', 100, 1, 'C'), (12, 'M002', 100, 2, 'C'), (13, 'M001', 101, 1, 'C');
INSERT INTO T_DEMO_MATERIAL_L (FPKID, FMATERIALID, FLOCALEID, FNAME) VALUES ('M1', 11, 2052, '螺丝'), ('M2', 12, 2052, '钢板'), ('M3', 13, 2052, '工厂螺丝');
INSERT INTO T_DEMO_BILL (FID, FBILLNO, FDATE, FORGID, FBILLTYPEID, FTYPE, FREMARK, FDOCUMENTSTATUS) VALUES (1001, 'DB001', '2026-03-01 00:00:00', 100, 'BT01', '2', '首单', 'C');
INSERT INTO T_DEMO_BILLENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FQTY, FNOTE) VALUES (2001, 1001, 1, 11, 5, '一'), (2002, 1001, 2, 12, 2.5, '二');
