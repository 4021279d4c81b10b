-- SQL Server schema for 005_TruyenNhanTVAN (TruyenNhanBusiness): every table and column its
-- queries read or write, the message-type rows and the two stored procedures it calls.
-- Run once in an empty database:  sqlcmd -S <server> -d <database> -i TruyenNhan.sql
-- IDs are numeric(18,0) because the code carries them as decimal. Times are datetime2: the code
-- writes them as 'yyyy-MM-dd HH:mm:ss' text, which datetime2 reads alike under every DATEFORMAT.

-- Unit (MA_DV = tax code) and tax authority
CREATE TABLE SDONVI (
    MA_DV nvarchar(20) NOT NULL PRIMARY KEY,
    TEN_DV nvarchar(400) NULL,
    DIA_CHI nvarchar(400) NULL,
    EMAIL nvarchar(200) NULL,
    DIEN_THOAI nvarchar(50) NULL,
    NGUOI_LIEN_HE nvarchar(200) NULL,
    MA_CO_QUAN_THUE nvarchar(10) NULL
);
GO
CREATE TABLE SCO_QUAN_THUE (
    MA_CO_QUAN_THUE nvarchar(10) NOT NULL PRIMARY KEY,
    TEN_CO_QUAN_THUE nvarchar(200) NULL
);
GO
CREATE TABLE DPHATHANH_KHOITAO (
    DPHATHANH_KHOITAOID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    TEN_DV nvarchar(400) NULL,
    DIA_CHI nvarchar(400) NULL,
    DIEN_THOAI nvarchar(50) NULL
);
GO
-- Code the tax authority issues to a unit for cash-register (206) invoices
CREATE TABLE SDONVI_MA_CQT_MTT (
    SDONVI_MA_CQT_MTTID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    NAM_PHAT_HANH nvarchar(4) NULL,
    MA_CQT nvarchar(50) NULL
);
GO

-- Settings: the T-VAN connection per unit (PROXY_*, IS_GUI_TUNG_HD, SL_BAN_GHI_GUI_BANG_TH and
-- THONG_BAO_GUI_THU_MUC are optional in older databases) and the per-unit options in SYSPARA
CREATE TABLE DCONFIG_TRUYEN_NHAN (
    MA_DV nvarchar(20) NOT NULL PRIMARY KEY,
    ETVAN_URL nvarchar(500) NULL,
    ETVAN_USERNAME nvarchar(100) NULL,
    ETVAN_PASSWORD nvarchar(200) NULL,
    SL_BAN_GHI_GUI int NULL,
    IS_GUI_TUNG_HD int NULL,
    SL_BAN_GHI_GUI_BANG_TH int NULL,
    PROXY_LOAI int NULL,
    PROXY_IP nvarchar(100) NULL,
    PROXY_PORT int NULL,
    PROXY_DOMAIN nvarchar(100) NULL,
    PROXY_USERNAME nvarchar(100) NULL,
    PROXY_PASSWORD nvarchar(200) NULL,
    THONG_BAO_GUI_THU_MUC nvarchar(400) NULL
);
GO
-- Code SU_DUNG_BARQR_CODE or XU_LY_SAU_LAY_MCQT; ECUSString 1 turns the option on for the unit
CREATE TABLE SYSPARA (
    MA_DV nvarchar(20) NOT NULL,
    Code nvarchar(50) NOT NULL,
    ECUSString nvarchar(500) NULL,
    PRIMARY KEY (MA_DV, Code)
);
GO

-- Message types; a non-empty PHIEN_BAN_XML is the envelope version (PBan) sent for the type
CREATE TABLE TRUYEN_NHAN_LOAI_THONG_DIEP (
    LOAI_THONG_DIEP int NOT NULL PRIMARY KEY,
    PHIEN_BAN_XML nvarchar(20) NULL
);
GO
INSERT INTO TRUYEN_NHAN_LOAI_THONG_DIEP (LOAI_THONG_DIEP, PHIEN_BAN_XML) VALUES
    (100, '2.0.0'),  -- registration / change declaration
    (200, '2.0.0'),  -- invoice sent for a tax-authority code
    (203, '2.0.0'),  -- invoices without code
    (206, '2.0.1'),  -- cash-register invoices
    (300, '2.0.0'),  -- error notice
    (303, '2.0.0'),  -- error notice, cash-register invoices
    (400, '2.0.0');  -- summary table
GO

-- Lock per unit and message type while a send runs
CREATE TABLE TRUYEN_NHAN_TRANSACTION (
    TRUYEN_NHAN_TRANSACTIONID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    MA_LOAI_THONG_DIEP int NOT NULL,
    NGUOI_XU_LY nvarchar(100) NULL,
    NGAY_XU_LY datetime2 NULL,
    TRANG_THAI int NULL
);
GO

-- Messages sent (NOI_DUNG_* hold LZ4-compressed XML) and the records each one carries
CREATE TABLE TRUYEN_NHAN_THONG_BAO_GUI (
    TRUYEN_NHAN_THONG_BAO_GUIID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    MA_LOAI int NOT NULL,
    MA_THONG_DIEP nvarchar(50) NOT NULL,
    MA_THONG_DIEP_THAM_CHIEU nvarchar(50) NULL,
    SO_LUONG int NULL,
    DUNG_LUONG decimal(18,3) NULL,
    THOI_GIAN_GUI datetime2 NULL,
    TRANG_THAI_GUI int NULL,
    TRANG_THAI_PHAN_HOI int NULL,
    THONG_BAO_PHAN_HOI nvarchar(max) NULL,
    PHIEN_BAN_TD nvarchar(20) NULL,
    PHIEN_BAN_NOI_DUNG nvarchar(max) NULL,
    NOI_DUNG_GUI_THUE varbinary(max) NULL,
    THOI_GIAN_PH_THUE_KT datetime2 NULL,
    NOI_DUNG_PH_THUE_KT varbinary(max) NULL,
    THOI_GIAN_PH_THUE_TIEP_NHAN datetime2 NULL,
    NOI_DUNG_PH_THUE_TIEP_NHAN varbinary(max) NULL,
    THOI_GIAN_PH_THUE_CHAP_NHAN datetime2 NULL,
    NOI_DUNG_PH_THUE_CHAP_NHAN varbinary(max) NULL
);
GO
-- NGHIEP_VUID is the invoice, declaration, summary table (NGHIEP_VU_GUID '450') or error
-- notice (NGHIEP_VU_GUID '350') the row stands for
CREATE TABLE TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET (
    TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIETID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TRUYEN_NHAN_THONG_BAO_GUIID numeric(18,0) NOT NULL,
    NGHIEP_VUID numeric(18,0) NULL,
    NGHIEP_VU_GUID nvarchar(50) NULL,
    MA_LOAI int NULL,
    GUI_LAI int NULL
);
GO

-- Invoices
CREATE TABLE DHOADON (
    DHOADONID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GUID_DHOADON nvarchar(50) NULL,
    BEN_BAN_MA_DV nvarchar(20) NOT NULL,
    LOAI_HOA_DON int NULL,
    MAU_SO nvarchar(20) NULL,
    KY_HIEU nvarchar(20) NULL,
    SO_HOA_DON int NULL,
    NGAY_HOA_DON datetime2 NULL,
    TRANG_THAI int NULL,
    TRANG_THAI_HOA_DON int NULL,
    TRANG_THAI_DIEU_CHINH int NULL,
    SELLER_IS_SIGN int NULL,
    IS_BEN_BAN_KY_SO int NULL,
    IS_ZIP int NULL,
    IS_TT68 int NULL,
    GUID_FILE nvarchar(50) NULL,
    SO_XAC_THUC nvarchar(50) NULL,
    LY_DO_XU_LY nvarchar(500) NULL,
    DHOADONID_GOC numeric(18,0) NULL,
    MAU_SO_GOC nvarchar(20) NULL,
    KY_HIEU_GOC nvarchar(20) NULL,
    SO_HOA_DON_GOC nvarchar(20) NULL,
    NGAY_HOA_DON_GOC datetime2 NULL,
    TRANG_THAI_TRUYEN_NHAN int NULL,
    THONG_BAO_TRUYEN_NHAN nvarchar(max) NULL,
    THOI_GIAN_TRUYEN_NHAN datetime2 NULL,
    XAC_NHAN_GUI_LAI int NULL,
    TRANG_THAI_TRUYEN_NHAN_SAI_SOT int NULL,
    THONG_BAO_TRUYEN_NHAN_SAI_SOT nvarchar(max) NULL,
    THOI_GIAN_TRUYEN_NHAN_SAI_SOT datetime2 NULL,
    SO_THONG_BAO_TRUYEN_NHAN_SAI_SOT nvarchar(50) NULL,
    NGAY_THONG_BAO_TRUYEN_NHAN_SAI_SOT datetime2 NULL,
    -- summary-table lines (XmlBangTongHop reads them from SP_TaoBangDuLieuTH_GuiThue's rows)
    BEN_MUA_TEN_DV nvarchar(400) NULL,
    BEN_MUA_MA_DV nvarchar(20) NULL,
    TEN_HANG_HOA nvarchar(500) NULL,
    DON_VI_TINH nvarchar(50) NULL,
    SO_LUONG decimal(21,6) NULL,
    TONG_TIEN_CHUA_THUE decimal(21,6) NULL,
    THUE_SUAT nvarchar(10) NULL,
    TONG_TIEN_THUE decimal(21,6) NULL,
    TONG_TIEN_THANH_TOAN decimal(21,6) NULL,
    GHI_CHU nvarchar(500) NULL
);
GO
-- Invoice XML, format 1: NOI_DUNG as text, or NOI_DUNG_ZIP compressed when DHOADON.IS_ZIP > 0
CREATE TABLE DHOADON_DIEN_TU (
    DHOADONID numeric(18,0) NOT NULL PRIMARY KEY,
    NOI_DUNG nvarchar(max) NULL,
    NOI_DUNG_ZIP varbinary(max) NULL,
    SO_XAC_THUC nvarchar(50) NULL,
    TRANG_THAI_DIEU_CHINH int NULL,
    DHOADONID_GOC numeric(18,0) NULL,
    MAU_SO_GOC nvarchar(20) NULL,
    KY_HIEU_GOC nvarchar(20) NULL,
    SO_HOA_DON_GOC nvarchar(20) NULL,
    NGAY_HOA_DON_GOC datetime2 NULL
);
GO
-- Invoice XML, format 2: NOI_DUNG compressed
CREATE TABLE DHOADON_DIENTU_FILE (
    DHOADONID numeric(18,0) NOT NULL PRIMARY KEY,
    NOI_DUNG varbinary(max) NULL
);
GO
-- Invoices refused a code (204 reply)
CREATE TABLE DHOADON_CAPMA_LOI (
    DHOADON_CAPMA_LOIID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DHOADONID numeric(18,0) NOT NULL,
    MAU_SO nvarchar(20) NULL,
    KY_HIEU nvarchar(20) NULL,
    BEN_BAN_MA_DV nvarchar(20) NULL,
    SO_HOA_DON int NULL,
    NGAY_HOA_DON datetime2 NULL,
    NGAY_LOI datetime2 NULL,
    TRANG_THAI_TRUYEN_NHAN int NULL
);
GO
-- Adjustment / replacement minutes (LOAI_BIEN_BAN 'DC' or 'TT') and the invoices they list
CREATE TABLE DHOADON_BIENBAN (
    DHOADON_BIENBANID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DHOADONID numeric(18,0) NULL,
    BEN_BAN_MA_DV nvarchar(20) NOT NULL,
    LOAI_BIEN_BAN nvarchar(10) NULL,
    LOAI_DIEU_CHINH int NULL,
    LI_DO_DIEU_CHINH nvarchar(500) NULL
);
GO
CREATE TABLE DHOADON_BIENBAN_CHITIET (
    DHOADON_BIEN_BAN_CHI_TIETID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DHOADON_BIEN_BANID numeric(18,0) NOT NULL,
    DHOADONID numeric(18,0) NULL
);
GO

-- Registration declarations (100) and the tax authority's replies (102, 103)
CREATE TABLE DDKSD_VOI_CQTHUE (
    DDKSD_VOI_CQTHUEID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    NOI_DUNG_XML nvarchar(max) NULL,
    TEN_NNT nvarchar(400) NULL,
    DIA_CHI_LIEN_HE nvarchar(400) NULL,
    DIA_CHI_THU_DIEN_TU nvarchar(200) NULL,
    NGUOI_LIEN_HE nvarchar(200) NULL,
    DIEN_THOAI_LIEN_HE nvarchar(50) NULL,
    DIA_DANH nvarchar(100) NULL,
    MA_CQT_QUANLY nvarchar(10) NULL,
    CQT_QUANLY nvarchar(200) NULL,
    TRANG_THAI_TRUYEN_NHAN int NULL,
    THONG_BAO_TRUYEN_NHAN nvarchar(max) NULL,
    NOI_DUNG_XML_THUE_TIEP_NHAN nvarchar(max) NULL,
    SO_THONG_BAO_THUE_TIEP_NHAN nvarchar(50) NULL,
    NGAY_THONG_BAO_THUE_TIEP_NHAN datetime2 NULL,
    NOI_DUNG_XML_THUE_CHAP_NHAN nvarchar(max) NULL,
    SO_THONG_BAO_THUE_CHAP_NHAN nvarchar(50) NULL,
    NGAY_THONG_BAO_THUE_CHAP_NHAN datetime2 NULL
);
GO

-- Error notices (300, 303) sent as one combined document, and the invoices each covers
CREATE TABLE DTHONG_BAO_SAI_SOT (
    DTHONG_BAO_SAI_SOTID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    TRANG_THAI_TRUYEN_NHAN int NULL,
    THOI_GIAN_TRUYEN_NHAN datetime2 NULL,
    THONG_BAO_TRUYEN_NHAN nvarchar(max) NULL,
    SO_THONG_BAO nvarchar(50) NULL,
    NGAY_THONG_BAO datetime2 NULL,
    MA_GIAO_DICH_DIEN_TU nvarchar(50) NULL
);
GO
CREATE TABLE DTHONG_BAO_SAI_SOT_CHI_TIET (
    DTHONG_BAO_SAI_SOT_CHI_TIETID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DTHONG_BAO_SAI_SOTID numeric(18,0) NOT NULL,
    DHOADONID numeric(18,0) NOT NULL
);
GO
-- The tax authority's notices asking for invoices to be reviewed, and the invoices they name
CREATE TABLE DTHONGBAO_HOADON_RASOAT (
    DTHONGBAO_HOADON_RASOATID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SO_THONG_BAO nvarchar(50) NULL,
    NGAY_THONG_BAO datetime2 NULL
);
GO
CREATE TABLE DTHONGBAO_HOADON_RASOAT_CHITIET (
    DTHONGBAO_HOADON_RASOAT_CHITIETID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DTHONGBAO_HOADON_RASOATID numeric(18,0) NOT NULL,
    DHOADONID numeric(18,0) NOT NULL
);
GO

-- Summary tables (400): the unit's invoices dated TU_NGAY..DEN_NGAY. SO_THU_TU counts the sends;
-- SO_BANG_TONG_HOP..LOAI_HANG_HOA are the table's header, read by XmlBangTongHop.
CREATE TABLE TRUYEN_NHAN_BANG_TONG_HOP (
    TRUYEN_NHAN_BANG_TONG_HOPID numeric(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MA_DV nvarchar(20) NOT NULL,
    TU_NGAY date NOT NULL,
    DEN_NGAY date NOT NULL,
    SO_BANG_TONG_HOP int NULL,
    LOAI_KY_DU_LIEU nvarchar(1) NULL,
    KY_DU_LIEU nvarchar(10) NULL,
    LAN_DAU int NULL,
    BO_SUNG_LAN_THU int NULL,
    NGAY_LAP datetime2 NULL,
    LOAI_HANG_HOA int NULL,
    SO_THU_TU int NULL,
    TRANG_THAI_XAC_NHAN_GUI int NULL,
    TRANG_THAI_TRUYEN_NHAN int NULL
);
GO

-- Invoices of summary table @IDBangTH still to be sent: the unit's signed invoices dated in the
-- table's period, of type @LoaiHD (0: every type), not sent yet or marked for resending.
-- Returns at most @SoLuong of them, oldest first; @SoLuongTT is how many there are in all.
CREATE PROCEDURE SP_TaoBangDuLieuTH_GuiThue
    @SoLuong int,
    @IDBangTH numeric(18,0),
    @MST nvarchar(20),
    @LoaiHD int,
    @SoLuongTT int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT hd.DHOADONID INTO #DS
    FROM DHOADON hd
    INNER JOIN TRUYEN_NHAN_BANG_TONG_HOP th ON th.MA_DV = hd.BEN_BAN_MA_DV
    WHERE th.TRUYEN_NHAN_BANG_TONG_HOPID = @IDBangTH AND th.MA_DV = @MST
        AND hd.NGAY_HOA_DON >= th.TU_NGAY AND hd.NGAY_HOA_DON < DATEADD(day, 1, th.DEN_NGAY)
        AND (ISNULL(@LoaiHD, 0) = 0 OR hd.LOAI_HOA_DON = @LoaiHD)
        AND (hd.TRANG_THAI_HOA_DON = 3 OR hd.SELLER_IS_SIGN = 1)
        AND (ISNULL(hd.TRANG_THAI_TRUYEN_NHAN, 0) = 0 OR hd.XAC_NHAN_GUI_LAI = 1);
    SET @SoLuongTT = @@ROWCOUNT;
    SELECT TOP (@SoLuong) hd.*
    FROM DHOADON hd
    INNER JOIN #DS ds ON ds.DHOADONID = hd.DHOADONID
    ORDER BY hd.NGAY_HOA_DON, hd.DHOADONID;
END
GO

-- Saves the message content to @File_Path on the database server (the folder is
-- DCONFIG_TRUYEN_NHAN.THONG_BAO_GUI_THU_MUC and must be writable by the SQL Server service).
CREATE PROCEDURE SP_TRUYEN_NHAN_LUU_FILE
    @File_NoiDung varbinary(max),
    @File_Path nvarchar(500)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Stream int, @hr int;
    EXEC @hr = sp_OACreate 'ADODB.Stream', @Stream OUT;
    IF @hr = 0 EXEC @hr = sp_OASetProperty @Stream, 'Type', 1;
    IF @hr = 0 EXEC @hr = sp_OAMethod @Stream, 'Open';
    IF @hr = 0 EXEC @hr = sp_OAMethod @Stream, 'Write', NULL, @File_NoiDung;
    IF @hr = 0 EXEC @hr = sp_OAMethod @Stream, 'SaveToFile', NULL, @File_Path, 2;
    IF @Stream IS NOT NULL
    BEGIN
        EXEC sp_OAMethod @Stream, 'Close';
        EXEC sp_OADestroy @Stream;
    END
    IF @hr <> 0
        RAISERROR(N'SP_TRUYEN_NHAN_LUU_FILE: cannot save %s (0x%08X)', 16, 1, @File_Path, @hr);
END
GO

-- SP_TRUYEN_NHAN_LUU_FILE needs OLE Automation (server-wide; needs a sysadmin)
EXEC sp_configure 'show advanced options', 1;
RECONFIGURE;
EXEC sp_configure 'Ole Automation Procedures', 1;
RECONFIGURE;
GO
