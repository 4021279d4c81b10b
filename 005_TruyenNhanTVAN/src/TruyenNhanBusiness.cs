/*
 * Sends invoice, declaration, summary-table and error-notice messages to a TVAN web service and
 * applies its responses to SQL Server tables. GuiThongDiep reads configuration, takes a lock row
 * and prunes already-sent records. On each pass it then builds the XML, wraps it in a TDiep
 * header, limits its size, LZ4-compresses it, records it, sends it and marks it 1 or -1.
 * LayKetQuaThongDiep lists waiting codes, fetches their responses and applies each code's results
 * in one transaction. URL, credentials, proxy, batch sizes, cached configuration and the last
 * notice and summary results are static and shared by every call, so LayCauHinh_TVAN must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using EinvoiceSignLib;
using EVTARO.ValidXML;
using EINVOICENET.SERVICE.SIGNING;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// Every member is static, so one process holds one URL, one set of credentials, one proxy, one
    /// cached configuration and one set of last-response results. Calls for different tax codes in
    /// the same process read and overwrite each other's values.
    /// </summary>
    public static class TruyenNhanBusiness
    {
        /// <summary>
        /// When set to 1, the user name in the EnvelopeAuthorize built for registration, sending,
        /// resending and fetching is the unit's tax code instead of TVANT_Username.
        /// GuiThongDiep_TVAN_FAKE always uses TVANT_Username. Nothing in this class changes the
        /// value from 0.
        /// </summary>
        public static int TaiKhoan_MST = 0;
        /// <summary>
        /// Starting TOP N batch size for ChuyenDuLieuDHKhongMa and GuiHoaDon_MayTinhTien messages.
        /// LayCauHinh_TVAN replaces it with SL_BAN_GHI_GUI only when that value is above 0.
        /// TaoThongDiepGui works on a local copy, lowering it by 30 per oversize attempt, so this
        /// field itself never shrinks.
        /// </summary>
        public static int SoLuongGui203 = 1500;
        /// <summary>
        /// Taken from IS_GUI_TUNG_HD only when the column exists and holds a value above 0, so a 0
        /// in the table never lowers a value read earlier in the process.
        /// </summary>
        public static int GuiTungHD_203 = 0;
        public static int SoLuongGui_400 = 1500;
        /// <summary>
        /// Becomes 1 when SYSPARA has any SU_DUNG_BARQR_CODE row, for any unit and with any value.
        /// It only opens the gate: the 202 response handler still asks KiemTra_CauHinh_XuLy for
        /// this unit's own value before building barcode or QR images.
        /// </summary>
        public static int SuDungBarcode = 0;
        /// <summary>
        /// Receiver tax code for DongGoiThongDiep. The envelope's MNNhan becomes "V" followed by
        /// this value with hyphens removed.
        /// </summary>
        public static string TVANT_MST = "0101300842";       
        /// <summary>
        /// TVAN password, filled from DCONFIG_TRUYEN_NHAN by LayCauHinh_TVAN or from the
        /// PasswordTVAN of a send, fetch or resend input. sUrl, user name and password must all be
        /// non-empty before any send or fetch goes ahead.
        /// </summary>
        public static string TVANT_Password = "";
        /// <summary>
        /// TVAN user name, filled the same way as the password. It is ignored in the envelope when
        /// TaiKhoan_MST is 1, although the emptiness check still applies.
        /// </summary>
        public static string TVANT_Username = "";       
        /// <summary>
        /// Provider account, password and application code below are copied into every
        /// EnvelopeAuthorize along with the unit's own credentials.
        /// </summary>
        public static string NhaCungCap = "PROVIDER_USERNAME";
        public static string NhaCungCap_Pas = "PROVIDER_PASSWORD";
        public static string TenPhanMem = "EIV";
        /// <summary>
        /// Base address handed to each new Service object. It comes from configuration or from the
        /// caller's UrlTVAN, and any non-empty caller value replaces it for later calls as well.
        /// </summary>
        public static string sUrl = "";
        /// <summary>
        /// Set to true on the first DocCauHinhFile_Gui call even when the query fails or finds no
        /// row, so the file-saving settings are read once per process.
        /// </summary>
        private static bool bDocconfig = false;
        /// <summary>
        /// 1 when a save folder is configured. CapNhatDuLieuGuiThongDiep then hands the compressed
        /// message to SP_TRUYEN_NHAN_LUU_FILE instead of writing NOI_DUNG_GUI_THUE.
        /// GuiLai_ThongDiep, which reads that column, finds nothing to resend for such messages.
        /// The flag is never set back to 0.
        /// </summary>
        public static int LuiFile_Gui = 0;
        /// <summary>
        /// Folder for saved messages. Each file is named with the message code plus ".txt", joined
        /// with a backslash.
        /// </summary>
        public static string LuiFile_DuongDan = "";
        /// <summary>
        /// After one successful DangKyTaiKhoan_TVAN call this stays 1, so later registrations
        /// return true without contacting the service, for any tax code.
        /// </summary>
        private static int isKhoiTaoTK = 0;
        /// <summary>
        /// Copied from the send input's KhongSDTransaction. When it is 1, TaoTransactionTruyenNhan
        /// takes no lock. A send made without an input keeps the value left by the previous send.
        /// </summary>
        private static int _KhongSDTransaction = 0;
        /// <summary>
        /// LayCauHinh_TVAN's early exit needs this to be 1 together with URL, user name and
        /// password. It is also set to 1 when loading throws, so a failing configuration is not
        /// retried.
        /// </summary>
        private static int _DocConfigTN = 0; //0 chua, 1-da doc
        /// <summary>
        /// SYSPARA rows for the codes SU_DUNG_BARQR_CODE and XU_LY_SAU_LAY_MCQT across all units.
        /// KiemTra_CauHinh_XuLy filters it by MA_DV and Code. It stays empty until LayCauHinh_TVAN
        /// reaches the SYSPARA query.
        /// </summary>
        private static DataTable glbDtConfig = new DataTable();
        /// <summary>
        /// Set like SuDungBarcode, from the presence of any XU_LY_SAU_LAY_MCQT row.
        /// LayKetQuaThongDiep then checks the unit's own value before calling
        /// EventChangeAfter_GetMCQT.
        /// </summary>
        public static int XuLySauCapMa = 0;
        /// <summary>
        /// Proxy choice used by each Service built here. A value of 1 means a WebProxy at Proxy_IP
        /// and Proxy_Port, with a NetworkCredential only when Proxy_Username is non-empty. Any
        /// other positive value uses the system proxy with default credentials, and 0 or less sets
        /// no proxy.
        /// </summary>
        public static int Proxy_Loai = 0;
        /// <summary>
        /// The IP, port, domain, user name and password below are read only when PROXY_IP is
        /// non-empty. Each empty column keeps the value held before.
        /// </summary>
        public static string Proxy_IP = "";
        public static int Proxy_Port = 0;
        public static string Proxy_Domain = "";
        public static string Proxy_Username = "";
        public static string Proxy_Pasword = "";
        /// <summary>
        /// Number, date, electronic transaction code and text of the last error-notice response.
        /// Its result code is kept in _iKetQuaThongBaoSS and the summary-table result in
        /// _iKetQuaThongBaoBangTH. LayVaCapNhatThongDiep writes these while handling 204 and 301
        /// responses, and LayKetQuaThongDiep reads them right after each call. They keep values
        /// from an earlier message until a later response overwrites them.
        /// </summary>
        static string _sSoThongBaoSS = "";
        static string _sNgayThongBaoSS = "";
        static string _sMaGDDTThongBaoSS = "";
        static string _sKQThongBaoSS = "";
        static int _iKetQuaThongBaoSS = 0;
        static int _iKetQuaThongBaoBangTH = 0;
        /// <summary>
        /// Rows of TRUYEN_NHAN_LOAI_THONG_DIEP loaded by LayCauHinh_TVAN. DongGoiThongDiep reads
        /// PHIEN_BAN_XML from it, and the summary-table and notice XML builders receive the whole
        /// table.
        /// </summary>
        static DataTable glbDtLOAI_TD = new DataTable();
        /// <summary>
        /// Nhân đôi dấu nháy đơn để đưa giá trị vào chuỗi SQL
        /// </summary>
        /// <param name="sGiaTri"></param>
        /// <returns></returns>
        private static string ChuanHoaChuoiSQL(string sGiaTri)
        {
            // Returns an empty string for null and doubles every single quote, e.g. O'Neil becomes
            // O''Neil. The result fits both SQL literals and DataTable.Select filters, since both
            // read '' as one quote.
            return sGiaTri == null ? "" : sGiaTri.Replace("'", "''");
        }
        /// <summary>
        /// Ki?m tra xem c?u hình s? d?ng Barcode hay không s? d?ng Barcode
        /// </summary>
        /// <param name="MaSoThue"></param>
        /// <param name="sError"></param>
        /// <returns></returns>
        public static int KiemTra_CauHinh_XuLy(EnumLoai_CauHinh iLoaiCH, string MaSoThue, ref string sError)
        {
            // Returns the integer in ECUSString of this unit's SYSPARA row for the requested
            // setting. It returns 0 when the cache is empty, no row matches or anything throws; in
            // the last case the text goes to sError.
            try
            {
                // An empty cache means LayCauHinh_TVAN has not reached the SYSPARA query or found
                // no rows, so the setting counts as off.
                if (glbDtConfig.Rows.Count == 0)
                    return 0;
                // Any enum value other than these two leaves sCode empty, which matches no row and
                // gives 0.
                string sCode = "";
                if (iLoaiCH == EnumLoai_CauHinh.BarCode) sCode = "SU_DUNG_BARQR_CODE";
                else if (iLoaiCH == EnumLoai_CauHinh.XuLySauCapMa) sCode = "XU_LY_SAU_LAY_MCQT";
                // The tax code is quote-doubled because Select parses the filter as an expression
                // with string literals.
                DataRow[] dr = glbDtConfig.Select("MA_DV = '" + ChuanHoaChuoiSQL(MaSoThue) + "' and Code='"+sCode+"'");
                if (dr.Length == 0) return 0;
                // With several matching rows only the first is read. A null or non-numeric value
                // is turned into an integer by Common.CheckNullInt.
                return Common.CheckNullInt(dr[0]["ECUSString"]);
            }
            catch (Exception ex)
            { sError = ex.Message + "_KiemTra_CauHinh_XuLy"; }
            return 0;
        }
        /// <summary>
        /// L?y c?u hình
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="MaSoThue"></param>
        public static void LayCauHinh_TVAN(string MaSoThue, SqlConnection connection)
        {
            // Loads the unit's TVAN address, credentials, batch sizes and proxy from
            // DCONFIG_TRUYEN_NHAN, then the shared SYSPARA settings and message-type table, and
            // adds the GUI_LAI column when missing. Errors are swallowed: whatever was assigned
            // before the failure stays.
            try
            {
                // The early exit needs all three values and the read flag. On the first call the
                // flag is still 0, so table values replace any URL or credentials a caller set
                // just before. Once the flag is 1 and all three are present, caller overrides
                // stick.
                if (!String.IsNullOrEmpty(sUrl) && !String.IsNullOrEmpty(TVANT_Username) && !String.IsNullOrEmpty(TVANT_Password) && _DocConfigTN == 1)
                    return;
                // The connection is opened here and left open; the helpers called later also
                // expect it open.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // Only the first row for the unit is used below.
                String sSQL = String.Format("SELECT * FROM DCONFIG_TRUYEN_NHAN where MA_DV='{0}'", ChuanHoaChuoiSQL(MaSoThue));
                DataTable dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                // With no row the method returns before setting _DocConfigTN, so the next call
                // queries again.
                if (dt.Rows.Count == 0)
                    return;
                sUrl = dt.Rows[0]["ETVAN_URL"].ToString();
                TVANT_Username = dt.Rows[0]["ETVAN_USERNAME"].ToString();
                TVANT_Password = dt.Rows[0]["ETVAN_PASSWORD"].ToString();
                // Only positive values replace the default of 1500, so an empty or zero setting
                // keeps the previous size.
                if (Common.CheckNullInt(dt.Rows[0]["SL_BAN_GHI_GUI"]) > 0)
                    SoLuongGui203 = Common.CheckNullInt(dt.Rows[0]["SL_BAN_GHI_GUI"]);
                // Newer columns are read only when present, so older databases without them still
                // load.
                if (dt.Columns.Contains("IS_GUI_TUNG_HD") && Common.CheckNullInt(dt.Rows[0]["IS_GUI_TUNG_HD"]) > 0)
                    GuiTungHD_203 = Common.CheckNullInt(dt.Rows[0]["IS_GUI_TUNG_HD"]);
                if (dt.Columns.Contains("SL_BAN_GHI_GUI_BANG_TH") && Common.CheckNullInt(dt.Rows[0]["SL_BAN_GHI_GUI_BANG_TH"]) > 0)
                    SoLuongGui_400 = Common.CheckNullInt(dt.Rows[0]["SL_BAN_GHI_GUI_BANG_TH"]);

                //Lay cau hinh chuyeu giup giam tai cho sistem
                sSQL = String.Format("SELECT * FROM SYSPARA  where  Code in('SU_DUNG_BARQR_CODE','XU_LY_SAU_LAY_MCQT') ");
                // The flag is set before the SYSPARA query, so any failure from here on still
                // counts as a completed read.
                _DocConfigTN = 1;
                glbDtConfig = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                // Both flags follow the mere presence of a row for any unit; the per-unit value is
                // checked later through KiemTra_CauHinh_XuLy.
                if (glbDtConfig.Select("Code='SU_DUNG_BARQR_CODE'").Length != 0)
                    SuDungBarcode = 1;
                else
                    SuDungBarcode = 0;
                if (glbDtConfig.Select("Code='XU_LY_SAU_LAY_MCQT'").Length != 0)
                    XuLySauCapMa = 1;
                else
                    XuLySauCapMa = 0;
                 // An empty value leaves the proxy type unchanged, so a proxy configured earlier
                 // in the process is not cleared by a unit without one.
                 if(dt.Columns.Contains("PROXY_LOAI") && dt.Rows[0]["PROXY_LOAI"].ToString() != "")
                    Proxy_Loai = Common.CheckNullInt(dt.Rows[0]["PROXY_LOAI"]);
                if (dt.Columns.Contains("PROXY_IP") && dt.Rows[0]["PROXY_IP"].ToString() != "")
                {
                    Proxy_IP = dt.Rows[0]["PROXY_IP"].ToString();
                    // Port, domain, user name and password are read only when an IP is configured,
                    // and each empty value keeps the previous one.
                    if (dt.Rows[0]["PROXY_PORT"].ToString() != "")
                        Proxy_Port = Common.CheckNullInt(dt.Rows[0]["PROXY_PORT"].ToString());
                    if (dt.Rows[0]["PROXY_DOMAIN"].ToString()  != "")
                        Proxy_Domain = dt.Rows[0]["PROXY_DOMAIN"].ToString();
                    if (dt.Rows[0]["PROXY_USERNAME"].ToString()  != "")
                        Proxy_Username = dt.Rows[0]["PROXY_USERNAME"].ToString();
                    if (dt.Rows[0]["PROXY_PASSWORD"].ToString() != "")
                        Proxy_Pasword = dt.Rows[0]["PROXY_PASSWORD"].ToString();
                }
                //Them cot GUI_LAI trong bang TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET
                sSQL = String.Format(@"if not exists (select *  from sys.all_columns where name='GUI_LAI' and object_id= OBJECT_ID('TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET')) 
                    alter table [dbo].[TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET]
                        add [GUI_LAI] int NULL");
                // KiemTra_GuiThongDiep_DaGui filters on isnull(a.GUI_LAI,0), so this column must
                // exist before the first send. The sys.all_columns guard turns the statement into
                // a no-op once it does.
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                 // Message-type rows are reloaded each time the full read runs, so
                 // DongGoiThongDiep sees the current PHIEN_BAN_XML values.
                 glbDtLOAI_TD = SqlHelper.ExecuteDataset(connection, CommandType.Text, "SELECT * FROM TRUYEN_NHAN_LOAI_THONG_DIEP").Tables[0];
            }
            catch (Exception)
            { _DocConfigTN = 1; }
        }
        /// <summary>
        /// H?m ???c s? d?ng ?? ??ng k? t?i kho?n t?i T-VAN
        /// </summary>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool DangKyTaiKhoan_TVAN(string MaSoThue, SqlConnection connection, ref string error)
        {
            // Registers the unit with TVAN using its name, email and phone from SDONVI. Returns
            // true on success or when an earlier call in the process already succeeded, and false
            // with error text otherwise.
            try
            {
                // Once registered, the service is not called again, whatever tax code is passed.
                if (isKhoiTaoTK > 0) return true;
                Service objSrv = new Service(sUrl);
                // Same proxy rules as every other service call in this class.
                if (Proxy_Loai > 0)
                {
                    if (Proxy_Loai == 1)
                    {
                        // An explicit proxy at the configured address; credentials are attached
                        // only when a proxy user name exists.
                        WebProxy objProxy = new WebProxy(Proxy_IP, Proxy_Port);
                        if (Proxy_Username != "")
                        {
                            objProxy.Credentials = new NetworkCredential(Proxy_Username, Proxy_Pasword, Proxy_Domain);
                        }
                        objSrv.Proxy = objProxy;
                    }
                    else
                    {
                        // The system proxy is used with the process's default network credentials.
                        IWebProxy objProxy = WebRequest.GetSystemWebProxy();
                        objProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        objSrv.Proxy = objProxy;
                    }
                }
                // The handler accepts a server certificate only when the TLS check reported no SSL
                // policy errors.
                ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                EnvelopeAuthorize objSTT = new EnvelopeAuthorize();
                // With TaiKhoan_MST set to 1 the login name is the tax code instead of the
                // configured user name.
                if (TaiKhoan_MST == 1)
                    objSTT.UserName = MaSoThue;
                else
                    objSTT.UserName = TVANT_Username;
                objSTT.Password = TVANT_Password;
                // The provider account and application code go with every call so the service can
                // identify the sending software.
                objSTT.UserNameNCC = NhaCungCap;
                objSTT.PasswordNCC = NhaCungCap_Pas;
                objSTT.AppSendCode = TenPhanMem;
                objSrv.EnvelopeAuthorizeValue = objSTT;
                SDoanhNghiepKhoiTaoDto rSDoanhNghiepKhoiTao_Put = new SDoanhNghiepKhoiTaoDto();
                String sSQL = String.Format("SELECT * FROM SDONVI where MA_DV='{0}'", ChuanHoaChuoiSQL(MaSoThue));
                // The unit row supplies the name, email and phone sent for registration.
                DataTable dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                rSDoanhNghiepKhoiTao_Put.MaSoThue = MaSoThue;
                // The unit must have an SDONVI row. Without one, Rows[0] throws and the catch
                // returns false with the exception text.
                rSDoanhNghiepKhoiTao_Put.TenNNT = dt.Rows[0]["TEN_DV"].ToString();
                rSDoanhNghiepKhoiTao_Put.Email = dt.Rows[0]["EMAIL"].ToString();
                rSDoanhNghiepKhoiTao_Put.DienThoaiLienHe = dt.Rows[0]["DIEN_THOAI"].ToString();
                rSDoanhNghiepKhoiTao_Put.IsDBDoanhNghiep = 0;
                // The result's Success flag alone decides the outcome; on failure MsgText is kept
                // in the error.
                MsgResult result = objSrv.DangKyTaiKhoan(rSDoanhNghiepKhoiTao_Put);
                if (result.Success == true)
                {
                    // Later calls skip registration for the rest of the process.
                    isKhoiTaoTK = 1;
                    return true;
                }
                else
                    error = "Lỗi khởi tạo TVAN " + result.MsgText;
            }
            catch (Exception ex)
            { error = ex.Message + "_DangKyTaiKhoan_TVAN"; }
            return false;
        }
        /// <summary>
        /// Reads the save folder for outgoing messages, once per process. It must run before
        /// CapNhatDuLieuGuiThongDiep, which reads LuiFile_Gui and LuiFile_DuongDan.
        /// </summary>
        public static void DocCauHinhFile_Gui(string MaSoThue, SqlConnection connection)
        {
            try
            {
                if (bDocconfig == true)
                    return;
                // Opens the connection when needed; it stays open for the send that follows.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                String sSQL = String.Format("SELECT * FROM DCONFIG_TRUYEN_NHAN where MA_DV ='{0}'", ChuanHoaChuoiSQL(MaSoThue));
                DataSet ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                // The flag is set before the row check, so a unit without configuration is not
                // queried again.
                bDocconfig = true;
                if (ds.Tables[0].Rows.Count == 0)
                    return;
                // THONG_BAO_GUI_THU_MUC holds the folder; ToString on a null column gives an empty
                // string.
                LuiFile_DuongDan = ds.Tables[0].Rows[0]["THONG_BAO_GUI_THU_MUC"].ToString();
                // Only a non-empty path turns file saving on.
                if (LuiFile_DuongDan != "")
                    LuiFile_Gui = 1;
            }
            catch (Exception)
            { bDocconfig = true; }
        }
        /// <summary>
        /// G?i th?ng b?ng 
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="DanhSachID"></param>
        /// <param name="GuiTDOutput"></param>
        /// <param name="GuiTDInput"></param>
        /// <returns></returns>
        public static int GuiThongDiep(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, List<decimal> DanhSachID, ref clsGuiThongDiepOutput GuiTDOutput, clsGuiThongDiepInput GuiTDInput = null)
        {
            // Entry point for sending. Returns 1 when every pass succeeded or nothing new was left
            // to send, and 0 on any failure. Text goes to GuiTDOutput.error and the codes of built
            // messages to GuiTDOutput.MaThongDiep.
            GuiTDOutput = new clsGuiThongDiepOutput();
            // Helpers write into this local, and it is copied to GuiTDOutput.error only where a
            // step fails.
            string error = GuiTDOutput.error;    
            try
            {
                // Caller values replace the static ones for this and later calls. They can still
                // be replaced by the table on the first configuration read.
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.UrlTVAN))
                    sUrl = GuiTDInput.UrlTVAN;
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.PasswordTVAN))
                    TVANT_Password = GuiTDInput.PasswordTVAN;
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.UsernameTVAN))
                    TVANT_Username = GuiTDInput.UsernameTVAN;
                // Without an input an empty one is created so that later member reads work;
                // _KhongSDTransaction then keeps its previous value.
                if (GuiTDInput != null)
                    _KhongSDTransaction = GuiTDInput.KhongSDTransaction;
                else
                    GuiTDInput = new clsGuiThongDiepInput();
                //Ki?m tra dang nh?p
                LayCauHinh_TVAN(MaSoThue, connection);                
                // Checked after configuration is read, so either the caller or the table may
                // supply each value.
                if (String.IsNullOrEmpty(sUrl))
                {
                    GuiTDOutput.error = "Bạn phải nhập địa chỉ  gửi dữ liệu eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Username))
                {
                    GuiTDOutput.error = "Bạn phải nhập tên đăng nhập gửi dữ liệu eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Password))
                {
                    GuiTDOutput.error = "Bạn phải nhập mật khẩu gửi dữ liệu eTVAN";
                    return 0;
                }
                // Only the declaration type registers the account before sending.
                if (LoaiThongDiep == EnumLoaiThongDiep.GuiToKhaiDangKy)/* tr??ng h?p kh?i t?o l?n ??u ti?n*/
                {
                    if (!DangKyTaiKhoan_TVAN(MaSoThue, connection, ref error))
                    {
                        GuiTDOutput.error = error;
                        return 0;
                    }
                }
                // Must run before the first CapNhatDuLieuGuiThongDiep so file saving is known when
                // the message is recorded.
                DocCauHinhFile_Gui(MaSoThue, connection);
                // Both are replaced on every pass by TaoThongDiepGui and then describe the message
                // just built.
                List<clsChiTietThongDiep> DanhSachOut = null;
                clsThongTinThongDiep objThongDiep = null;
                // The lock row must be released by DongTransactionTruyenNhan on every exit from
                // here on; each return below does so first.
                if (!TaoTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error, GuiTDInput.NguoiXuLy))
                {
                    GuiTDOutput.error = error;
                    return 0;
                }
                //Kiem tra truoc khi gui thong diep
                if (KiemTra_GuiThongDiep_DaGui(LoaiThongDiep, MaSoThue, connection, ref DanhSachID, ref error, ref GuiTDInput) <= 0)
                {
                    GuiTDOutput.error = error;
                    DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                    return 0;
                }
                // && binds tighter than ||, so this reads: the ID list is empty, or there is no ID
                // list and the XML list is empty. Either way pruning left nothing new, and the
                // call succeeds so the caller can go on to fetch statuses.
                if ((DanhSachID != null && DanhSachID.Count == 0) || DanhSachID == null && GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count == 0)
                {
                    DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                    return 1;   /*Tr??ng h?p ?? ?? ng b? h?t h?a ??n v?n th?c hi?n g?i ?? l?y lai trang th?i*/
                }
                // Counts messages built in this call; only whether it is still 0 matters.
                int iLanTaoXMLGui = 0;
                // Each pass builds and sends one message. Batch types keep looping because each
                // pass takes records not yet taken; single-record types break at the end of the
                // first pass.
                while (true)
                {
                    string sXMLDuLieu = "";
                    // sXMLDuLieu receives the uncompressed text so it can be stored with the
                    // message record.
                    byte[] bThongDiep = TaoThongDiepGui((int)LoaiThongDiep, MaSoThue, connection, ref objThongDiep, ref DanhSachOut, ref error, ref sXMLDuLieu,ref GuiTDInput, DanhSachID);
                    // A null on the first pass is an error. On a later pass, null for any reason
                    // ends the loop, and the call still returns 1.
                    if (bThongDiep == null)
                    {
                        if (iLanTaoXMLGui == 0)
                        {
                            if (string.IsNullOrEmpty(error))
                                error = "Không tạo được thông điệp";
                            // The pass number in the text is always 0 here, since this branch runs
                            // only on the first pass.
                            GuiTDOutput.error = error + " Lần tạo " + iLanTaoXMLGui.ToString();
                            DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                            return 0;
                        }
                        break;
                    }
                    iLanTaoXMLGui = iLanTaoXMLGui + 1;
                    if (GuiTDOutput.MaThongDiep == null)
                        GuiTDOutput.MaThongDiep = new List<string>();
                    // The code is collected before recording and sending, so the caller also sees
                    // the code of a message that then failed.
                    GuiTDOutput.MaThongDiep.Add(objThongDiep.MTDiep);
                    // The message is stored with status 0 before sending, so
                    // CapNhatTrangThaiPhanHoi_ThongDiep ignores any callback that arrives before
                    // the send is confirmed below.
                    int ret = CapNhatDuLieuGuiThongDiep((int)LoaiThongDiep, DanhSachOut, objThongDiep, connection, sXMLDuLieu, ref error);
                    if (ret <= 0)
                    {
                        GuiTDOutput.error = error;
                        DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                        return 0;
                    }
                    //??y th?ng ?i?p l?n thu?
                    int iRetSend = GuiThongDiep_Tvan(bThongDiep, MaSoThue, objThongDiep, ref error);
                    // After a failed send the lock is released first. Then the message and its
                    // records are set to -1 with the error text; -1 is what
                    // KiemTra_GuiThongDiep_DaGui and GuiThongDiep_GuiLai look for to resend.
                    if (iRetSend <= 0)
                    {
                        GuiTDOutput.error = error;
                        DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                        CapNhatTrangThaiGuiThongDiep(objThongDiep.MTDiep, -1, GuiTDOutput.error, connection, ref error);
                        CapNhatGuiDuLieuNghiepVu_GuiLoi((int)LoaiThongDiep, DanhSachOut, GuiTDOutput.error, connection, ref error, -1);
                        return 0;
                    }
                    // Summary tables count their sends in SO_THU_TU; only DanhSachID[0] is used.
                    if(LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop)
                    {
                        if(CapNhatLanGuiBang_TH(DanhSachID[0],connection,ref error) <= 0) // DanhSachID lu?n có 1 ptu
                        {
                            GuiTDOutput.error = error;
                            DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                            return 0;
                        }
                    }
                    //c?p nh?t tr?ng th?i d? li?u truy?n
                    if (CapNhatTrangThaiGuiThongDiep(objThongDiep.MTDiep, 1, "", connection, ref error) <= 0)
                    {
                        GuiTDOutput.error = error;
                        DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                        return 0;
                    }
                    // c?p nh?t nhu nghi?p v?
                    if (CapNhatGuiDuLieuNghiepVu((int)LoaiThongDiep, DanhSachOut, connection, ref error) <= 0)
                    {
                        GuiTDOutput.error = error;
                        DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                        return 0; 
                    }
                    // These types carry one record or one notice per message, so one pass ends the
                    // loop. Other types loop: records just marked 1 drop out of the next query, or
                    // are flagged through DaGui, until TaoXMLGui finds nothing.
                    if (LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDonCapMa || LoaiThongDiep == EnumLoaiThongDiep.GuiToKhaiDangKy 
                            || (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot && GuiTDInput.IsTongHopSaiSot > 0)
                            || (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien && GuiTDInput.IsTongHopSaiSot > 0))
                    {
                        ///Truong hop gui 1 hoa don thi dua ra khoi vong lap gui
                        break;
                    }
                }
                // The summary table itself is marked 1 once all passes are done.
                if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop)
                {
                    // Reopened in case a helper left the connection closed.
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    // Keyed by unit and DanhSachID[0], the single summary-table ID.
                    string sSQL = String.Format("Update TRUYEN_NHAN_BANG_TONG_HOP set TRANG_THAI_TRUYEN_NHAN =1 WHERE MA_DV ='{0}' and TRUYEN_NHAN_BANG_TONG_HOPID={1}",ChuanHoaChuoiSQL(MaSoThue),DanhSachID[0]);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                }
                // For a summary of error notices, the notice row is marked 1 with the current
                // server time, keyed by DanhSachID[0].
                if ((LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot && GuiTDInput.IsTongHopSaiSot > 0)
                    || (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien && GuiTDInput.IsTongHopSaiSot > 0))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    string sSQL = String.Format("Update DTHONG_BAO_SAI_SOT set TRANG_THAI_TRUYEN_NHAN =1,THOI_GIAN_TRUYEN_NHAN = getdate() WHERE MA_DV ='{0}' and DTHONG_BAO_SAI_SOTID={1}", ChuanHoaChuoiSQL(MaSoThue), DanhSachID[0]);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                }
                // The success path releases the lock too.
                DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                return 1;
            }
            catch (Exception ex)
            {
                // The lock is released before the error text is set, so an exception leaves the
                // unit unlocked unless the release itself fails.
                DongTransactionTruyenNhan((int)LoaiThongDiep, MaSoThue, connection, ref  error);
                GuiTDOutput.error = ex.Message + "_GuiThongDiep"; }
            return 0;
        }
        /// <summary>
        /// Ki?m tra gui th?ng di?p dã g?i ch?a ?? lo?i b? kh?i DanhSachID
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="DanhSachID"></param>
        /// <param name="error"></param>
        /// <param name="GuiTDInput"></param>
        /// <returns></returns>
        static int KiemTra_GuiThongDiep_DaGui(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, ref List<decimal> DanhSachID, ref string error, ref clsGuiThongDiepInput GuiTDInput)
        {
            // Applies only to GuiHoaDonCapMa, ChuyenDuLieuDHKhongMa and ThongBaoSaiSot; other
            // types pass with 1. Returns 1 to continue, 0 to stop with a message and -1 on error.
            try
            {
                if (LoaiThongDiep != EnumLoaiThongDiep.GuiHoaDonCapMa && LoaiThongDiep != EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa
                    && LoaiThongDiep != EnumLoaiThongDiep.ThongBaoSaiSot)
                {
                    return 1;
                }
                // Neither an ID list nor an XML list has items, so there is nothing to check or
                // send.
                if ((GuiTDInput.DanhSachXML == null || (GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count == 0))
                    && (DanhSachID == null || (DanhSachID != null && DanhSachID.Count == 0)))
                {
                    error = "Không có thông tin hóa đơn cần gửi đi";
                    return -1;
                }
                string sDanhSachID = "";
                int iChonDS = 0;
                // iChonDS records which list the IDs came from so removals go back to that list: 1
                // for DanhSachID, 2 for DanhSachXML.
                if (DanhSachID != null && DanhSachID.Count > 0)
                {
                    iChonDS = 1;
                    for (int i = 0; i < DanhSachID.Count; i++)
                        sDanhSachID = sDanhSachID + DanhSachID[i].ToString() + ",";
                }
                else
                {
                    iChonDS = 2;
                    for (int i = 0; i < GuiTDInput.DanhSachXML.Count; i++)
                        sDanhSachID = sDanhSachID + GuiTDInput.DanhSachXML[i].DHOADONID.ToString() + ",";
                }
                // Drops the trailing comma: IDs 5 and 6 give "5,6". A non-empty list is guaranteed
                // by the check above.
                sDanhSachID = sDanhSachID.Substring(0, sDanhSachID.Length - 1);
                // Finds earlier detail rows for these IDs and this type that are not flagged
                // GUI_LAI, with each message's response status and code.
                string sSQL = String.Format(@"SELECT distinct a.NGHIEP_VUID,b.TRANG_THAI_PHAN_HOI,b.MA_THONG_DIEP from  TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET a inner join  TRUYEN_NHAN_THONG_BAO_GUI b   on a.TRUYEN_NHAN_THONG_BAO_GUIID=b.TRUYEN_NHAN_THONG_BAO_GUIID
                        where  a.NGHIEP_VUID in({0}) and a.MA_LOAI={1} and isnull(a.GUI_LAI,0)=0 ", sDanhSachID, (int)LoaiThongDiep);
                // For notices only messages with status -1, 0, 1 or 3 count as already sent, so a
                // notice whose earlier message ended in any other status can be sent again.
                if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot)
                    sSQL = String.Format(@"SELECT distinct a.NGHIEP_VUID,b.TRANG_THAI_PHAN_HOI,b.MA_THONG_DIEP from  TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET a inner join  TRUYEN_NHAN_THONG_BAO_GUI b   on a.TRUYEN_NHAN_THONG_BAO_GUIID=b.TRUYEN_NHAN_THONG_BAO_GUIID
                        where  a.NGHIEP_VUID in({0}) and a.MA_LOAI={1} and isnull(a.GUI_LAI,0)=0 and isnull(b.TRANG_THAI_PHAN_HOI,0) in (-1,0,1,3)", sDanhSachID, (int)LoaiThongDiep);
                DataSet ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                if (ds.Tables[0].Rows.Count == 0)
                    return 1;
                // Codes of earlier messages that should be sent again.
                List<string> DSMTD = new List<string>();
                string[] DSNVU = sDanhSachID.Split(',');
                sDanhSachID = "";
                string sChuoiDaTonTai = "";
                // For each requested ID the first matching row decides. Status -1 or 0 queues that
                // message code for resending, and the same code is added once for each ID it
                // carries.
                for (int j = 0; j < DSNVU.Length; j++)
                {
                    bool bDaTonTai = false;
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        if (DSNVU[j] == ds.Tables[0].Rows[i]["NGHIEP_VUID"].ToString())
                        {
                            bDaTonTai = true;
                            if (Common.CheckNullInt(ds.Tables[0].Rows[i]["TRANG_THAI_PHAN_HOI"]) == -1 ||
                                Common.CheckNullInt(ds.Tables[0].Rows[i]["TRANG_THAI_PHAN_HOI"]) == 0)
                                DSMTD.Add(ds.Tables[0].Rows[i]["MA_THONG_DIEP"].ToString());
                            break;
                        }
                    }
                    // An ID with any earlier message is removed from whichever list supplied it.
                    // Comparison is by decimal value, so the string "5" matches 5m.
                    if (bDaTonTai == true)
                    {
                        sChuoiDaTonTai = sChuoiDaTonTai + DSNVU[j] + ",";
                        if (iChonDS == 1)
                        {
                            for (int i = DanhSachID.Count - 1; i >= 0; i--)
                            {
                                if (DanhSachID[i] == Convert.ToDecimal(DSNVU[j]))
                                {
                                    DanhSachID.RemoveAt(i);
                                }
                            }
                        }
                        else
                        {
                             for (int i = GuiTDInput.DanhSachXML.Count - 1; i >= 0; i--)
                            {
                                if (GuiTDInput.DanhSachXML[i].DHOADONID == Convert.ToDecimal(DSNVU[j]))
                                {
                                    GuiTDInput.DanhSachXML.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
                // The removed IDs get the earlier message's response status copied onto the
                // invoice: into the error-notice column for notices and the normal column
                // otherwise.
                if (sChuoiDaTonTai != "")
                {
                    // Trims the trailing comma before the list goes into the IN clauses.
                    sChuoiDaTonTai = sChuoiDaTonTai.Substring(0, sChuoiDaTonTai.Length - 1);
                    if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot)
                        sSQL = String.Format(@"update DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT =th.TRANG_THAI_PHAN_HOI from 
                                ( select  a.NGHIEP_VUID,b.TRANG_THAI_PHAN_HOI from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET a inner join TRUYEN_NHAN_THONG_BAO_GUI b on a.TRUYEN_NHAN_THONG_BAO_GUIID=b.TRUYEN_NHAN_THONG_BAO_GUIID where a.NGHIEP_VUID in({0}) and a.MA_LOAI={1} ) th
                                  where DHOADON.DHOADONID=th.NGHIEP_VUID and DHOADON.DHOADONID in({0}) ", sChuoiDaTonTai, (int)LoaiThongDiep);
                    else
                        sSQL = String.Format(@"update DHOADON set TRANG_THAI_TRUYEN_NHAN =th.TRANG_THAI_PHAN_HOI from 
                                ( select  a.NGHIEP_VUID,b.TRANG_THAI_PHAN_HOI from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET a inner join TRUYEN_NHAN_THONG_BAO_GUI b on a.TRUYEN_NHAN_THONG_BAO_GUIID=b.TRUYEN_NHAN_THONG_BAO_GUIID where a.NGHIEP_VUID in({0}) and a.MA_LOAI={1} ) th
                                  where DHOADON.DHOADONID=th.NGHIEP_VUID and DHOADON.DHOADONID in({0}) ", sChuoiDaTonTai, (int)LoaiThongDiep);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                }
                // Resends the queued messages under their original codes; a failure stops this
                // send with the resend's error.
                if (DSMTD.Count > 0)
                {
                    clsGuiThongDiepOutput objOut = new clsGuiThongDiepOutput();
                    if (GuiThongDiep_GuiLai(MaSoThue, connection, DSMTD, ref objOut, GuiTDInput) <= 0)
                    {
                        error = objOut.error;
                        return 0;
                    }
                }
                // When every record was removed and nothing was resent, the result is 0 with a
                // message, so GuiThongDiep stops. With resends it is 1, and GuiThongDiep then sees
                // the empty list and returns 1. Example: IDs 5 and 6 both found at status 1 are
                // removed with no resend, giving 0.
                if ((iChonDS == 1 && DanhSachID.Count == 0) || (iChonDS == 2 && GuiTDInput.DanhSachXML.Count == 0))
                {
                    if (DSMTD.Count == 0)
                    {
                        error = "Đã đồng bộ hết hóa đơn, đã cập nhật trong truyền nhận";
                        return 0;
                    }
                    else
                    {
                        error = "Đã đồng bộ hết hóa đơn, gửi lại thông điệp truyền nhận ";
                        return 1;
                    }

                }
                // Some records remain, so the send goes on with the reduced list.
                return 1;
            }
            catch (Exception ex)
            { error =  ex.Message + "_KiemTra_GuiThongDiep"; }
            // Reached only through the catch.
            return -1;
        }
        /// <summary>
        /// T?o th?ng di?p g?i            
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="objThongDiep"></param>
        /// <param name="DanhSachOut"></param>
        /// <param name="error"></param>
        /// <param name="DanhSachID"></param>
        /// <returns></returns>
        static byte[] TaoThongDiepGui(int LoaiThongDiep, string MaSoThue, SqlConnection connection, ref clsThongTinThongDiep objThongDiep, ref List<clsChiTietThongDiep> DanhSachOut, ref string error, ref string sThongDiep, ref clsGuiThongDiepInput GuiTDInput, List<decimal> DanhSachID = null)
        {
            // Produces the compressed bytes of one message. It fills objThongDiep with header
            // values and size, DanhSachOut with the records it holds and sThongDiep with the
            // uncompressed XML. Returns null on failure with error set, or when the type matches
            // no branch.
            try
            {
                string sXmlDuLieu = "";
                // iSoLuong is the batch limit handed to TaoXMLGui; iSoHoaDonTrongXML receives the
                // record count written into SLuong.
                int iSoLuong = 1;
                int iSoHoaDonTrongXML = 1;
                byte[] nBThongDiep = null;
                List<clsPhienBan> lstPhienBan = null;
                // Batch types keep rebuilding until the message fits the size limit.
                if (LoaiThongDiep == (int)EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa || LoaiThongDiep == (int)EnumLoaiThongDiep.BangDuLieuTongHop)
                {
                    // The builder recounts; 0 is only a starting value.
                    iSoHoaDonTrongXML = 0;
                    if (LoaiThongDiep == (int)EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa)
                        iSoLuong = SoLuongGui203;
                    else
                        iSoLuong = SoLuongGui_400;
                    bool boTimXML = false;
                    // Pass numbers go on from the highest DaGui in the list, so a discarded pass
                    // clears only its own records, not those of an earlier message of the call.
                    int iLanTaoXml = GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count > 0 ? GuiTDInput.DanhSachXML.Max(x => x.DaGui) : 0;
                    while (boTimXML == false)
                    {
                        iLanTaoXml = iLanTaoXml + 1;
                        // Each attempt tags the XML-list items it takes with iLanTaoXml, so a
                        // discarded attempt can release exactly those.
                        sXmlDuLieu = TaoXMLGui(LoaiThongDiep, iSoLuong, MaSoThue, connection, ref error, ref DanhSachOut, ref iSoHoaDonTrongXML, ref GuiTDInput, ref DanhSachID, ref lstPhienBan, iLanTaoXml);
                        // An empty body means nothing more to send or an error; the caller tells
                        // the two apart by its pass count.
                        if (string.IsNullOrEmpty(sXmlDuLieu)) return null;
                        sXmlDuLieu = DongGoiThongDiep(LoaiThongDiep, iSoHoaDonTrongXML, MaSoThue, TVANT_MST, sXmlDuLieu, ref objThongDiep, ref error);
                        // Content versions travel as JSON in the envelope's PhienBanHoaDon and are
                        // stored with the message.
                        if (lstPhienBan != null && lstPhienBan.Count > 0)
                            objThongDiep.PBanNoiDung = JsonConvert.SerializeObject(lstPhienBan);
                        sThongDiep = sXmlDuLieu;
                        if (string.IsNullOrEmpty(sXmlDuLieu)) return null;
                        nBThongDiep = Encoding.UTF8.GetBytes(sXmlDuLieu);
                        if (nBThongDiep == null) return null;
                        // Size in units of 1026 bytes of the uncompressed UTF-8 text. Example:
                        // 1,000,000 bytes give 974.659, over the limit, so the batch shrinks;
                        // 995,220 bytes give exactly 970 and are accepted.
                        objThongDiep.DungLuong = Math.Round(nBThongDiep.Length / 1026m, 3);
                        if (objThongDiep.DungLuong <= 970m)
                        {
                            boTimXML = true;
                            // Compression happens only once the size is accepted. For batch types
                            // DungLuong keeps the uncompressed figure.
                            nBThongDiep = NenThongDiepLZ4(nBThongDiep, ref error);
                        }
                        else if (iSoLuong <= 1)
                        {
                            error = "Có hóa đơn dung lượng lơn hơn 1MB";
                            return null;
                        }
                        else
                        {
                            // Shrinks by 30 records and tries again, never below 1: 1500 becomes
                            // 1470, then 1440. Items tagged by the discarded attempt go back to
                            // DaGui 0. Records read from the database were never marked, so the
                            // smaller TOP query picks them again.
                            iSoLuong -= 30;
                            if (iSoLuong <= 0)
                                iSoLuong = 1;
                            if (GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count > 0)
                            {
                                for (int j = 0; j < GuiTDInput.DanhSachXML.Count; j++)
                                {
                                    if (GuiTDInput.DanhSachXML[j].DaGui == iLanTaoXml)
                                        GuiTDInput.DanhSachXML[j].DaGui = 0;
                                }
                            }
                        }
                    }
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDonCapMa || LoaiThongDiep == (int)EnumLoaiThongDiep.GuiToKhaiDangKy || LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                {
                    /*L?y n?i dung theo t?ng lo?i giao d?ch*/
                    sXmlDuLieu = TaoXMLGui(LoaiThongDiep, iSoLuong, MaSoThue, connection, ref error, ref DanhSachOut, ref iSoHoaDonTrongXML, ref GuiTDInput, ref DanhSachID, ref lstPhienBan);
                    if (string.IsNullOrEmpty(sXmlDuLieu)) return null;
                    /*Đóng gói theo từng loại giao dịch*/
                    sXmlDuLieu = DongGoiThongDiep(LoaiThongDiep, iSoHoaDonTrongXML, MaSoThue, TVANT_MST, sXmlDuLieu, ref objThongDiep, ref error);
                    if (lstPhienBan != null && lstPhienBan.Count > 0)
                        objThongDiep.PBanNoiDung = JsonConvert.SerializeObject(lstPhienBan);
                    sThongDiep = sXmlDuLieu;
                    // Compressed straight from the string. Unlike the batch branches, DungLuong
                    // here is measured on the compressed bytes.
                    nBThongDiep = NenThongDiepLZ4(sXmlDuLieu, ref error);
                    if (nBThongDiep == null) return null;
                    objThongDiep.DungLuong = Math.Round(nBThongDiep.Length / 1026m, 3);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                {
                    iSoHoaDonTrongXML = 0;
                    iSoLuong = SoLuongGui203;
                    bool boTimXML = false;
                    // Pass numbers start at 0 here, because this type always reads from the
                    // database and never tags XML-list items.
                    int iLanTaoXml = 0;
                    while (boTimXML == false)
                    {
                        iLanTaoXml = iLanTaoXml + 1;
                        ///  lstPhienBan: se lay phien ban cua 1 XML
                        sXmlDuLieu = TaoXMLGui(LoaiThongDiep, iSoLuong, MaSoThue, connection, ref error, ref DanhSachOut, ref iSoHoaDonTrongXML, ref GuiTDInput, ref DanhSachID, ref lstPhienBan, iLanTaoXml);
                        if (string.IsNullOrEmpty(sXmlDuLieu)) return null;
                        sXmlDuLieu = DongGoiThongDiep(LoaiThongDiep, iSoHoaDonTrongXML, MaSoThue, TVANT_MST, sXmlDuLieu, ref objThongDiep, ref error);
                        if (lstPhienBan != null && lstPhienBan.Count > 0)
                            objThongDiep.PBanNoiDung = JsonConvert.SerializeObject(lstPhienBan);
                        sThongDiep = sXmlDuLieu;
                        /*Kiểm tra file ký số gửi lên API*/
                        if (string.IsNullOrEmpty(sXmlDuLieu)) return null;
                        // Without a signing API URL the message is signed locally with
                        // certDefault, on the element whose Id is dataMTT that TaoXMLGui wrote for
                        // this type.
                        if (string.IsNullOrEmpty(GuiTDInput.UrlAPI_KySo))
                        {
                            if (GuiTDInput.certDefault == null)
                            {
                                error = "Không có thông tin chữ ký số";
                                return null;
                            }
                            // The wrapped message is loaded into an XmlDocument so the signing
                            // helper can work on it.
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(sXmlDuLieu);
                            sXmlDuLieu = SignatureHelper92.Sign123_MayTinhTien(GuiTDInput.certDefault, xDoc, "dataMTT", "");
                        }
                        else
                        {
                            // With an API URL the signing service returns the signed XML. A null
                            // result is reported as a wrong password, and an empty XMLResult comes
                            // with the service's error text.
                            EinvoiceServiceAPI objAPI = new EinvoiceServiceAPI(GuiTDInput.UrlAPI_KySo);
                            KySoResult returnKySo = objAPI.KySoHoaDon(sXmlDuLieu, MaSoThue, GuiTDInput.PasswordAPI_KySo);
                            if(returnKySo == null)
                            {
                                error = "Sai mật khẩu API ký sô";
                                return null;
                            }
                            if (string.IsNullOrEmpty(returnKySo.XMLResult))
                            {
                                error = "Có lỗi ký số qua API: " + returnKySo.sError;
                                return null;
                            }
                            sXmlDuLieu = returnKySo.XMLResult;
                        }
                        // Either signing path may leave nothing; a default message is used only
                        // when no error text was set.
                        if (string.IsNullOrEmpty(sXmlDuLieu))
                        {
                            if (error == "")
                                error = "Không ký số được file dữ liệu hóa đơn từ máy tính tiền";
                            return null;
                        }
                        // The signed text replaces the unsigned one, so the stored content and the
                        // sent content match.
                        sThongDiep = sXmlDuLieu;
                        nBThongDiep = Encoding.UTF8.GetBytes(sXmlDuLieu);
                        if (nBThongDiep == null) return null;
                        objThongDiep.DungLuong = Math.Round(nBThongDiep.Length / 1026m, 3);
                        // Same limit as the batch branch, measured after signing. No DaGui reset
                        // is needed because these records always come from the database.
                        if (objThongDiep.DungLuong <= 970m)
                        {
                            boTimXML = true;
                            nBThongDiep = NenThongDiepLZ4(nBThongDiep, ref error);
                        }
                        else if (iSoLuong <= 1)
                        {
                            error = "Có hóa đơn dung lượng lơn hơn 1MB";
                            return null;
                        }
                        else
                        {
                            iSoLuong -= 30;
                            if (iSoLuong <= 0)
                                iSoLuong = 1;
                        }
                    }
                }
                // Stays null when the type matches no branch, with error left as it was.
                return nBThongDiep;
            }
            catch (Exception ex) { error = ex.Message + "_TaoThongDiepGui"; }
            return null;
        }
        /// <summary>
        /// T?o xml theo t?ng lo?i giao d?ch
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <param name="DanhSachID"></param>
        /// <returns></returns>
        static string TaoXMLGui(int LoaiThongDiep, int SoLuong, string MaSoThue, SqlConnection connection
                                , ref string error, ref List<clsChiTietThongDiep> DanhSachOut
                                , ref int SoLuongBG, ref clsGuiThongDiepInput GuiTDInput, ref List<decimal> DanhSachID
                                , ref List<clsPhienBan> lstPhienBan, int iLanTaoXMLGui = 1)
        {
            // Builds the <DLieu> body for one message and returns it, or "" with error set when
            // nothing is found or a step fails. SoLuongBG returns the record count, DanhSachOut
            // the detail rows to record and lstPhienBan the distinct content versions.
            try
            {
                // Every single-record branch leaves SoLuongBG at 1; the batch branches recount.
                SoLuongBG = 1;
                string sSQL = "", sSQL1 = "";
                DanhSachOut = new List<clsChiTietThongDiep>();
                DataSet ds = null;
                StringBuilder builder = new StringBuilder("");
                // The 206 body carries the Id "dataMTT" that the 206 signing step in TaoThongDiepGui
                // signs.
                if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                    builder.Append("<DLieu Id='dataMTT'>");
                else
                    builder.Append("<DLieu>");
                // The queries below need an open connection.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // The IDs become a comma-separated string for the IN clauses. An empty but
                // non-null list makes Substring throw, and the catch turns that into an empty
                // result.
                string sDanhSachID = "";
                if (DanhSachID != null)
                {
                    for (int i = 0; i < DanhSachID.Count; i++)
                        sDanhSachID = sDanhSachID + DanhSachID[i].ToString() + ",";
                    sDanhSachID = sDanhSachID.Substring(0, sDanhSachID.Length - 1);
                }
                // Versions are collected fresh per attempt, one entry per distinct pair of
                // MaLoaiHoaDon and PhienBan.
                lstPhienBan = new List<clsPhienBan>();
                if (LoaiThongDiep == (int)EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa)
                {
                    /*TH gửi từng hóa đơn*/
                    if (GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count > 0)
                    {
                        // Caller-supplied XML list: up to SoLuong items not yet taken are used, in
                        // list order.
                        int iDem = 0;
                        SoLuongBG = 0;
                        for (int i = 0; i < GuiTDInput.DanhSachXML.Count; i++)
                        {
                            // Items with DaGui above 0 belong to an earlier attempt or an earlier
                            // message of this call.
                            if (GuiTDInput.DanhSachXML[i].DaGui > 0) continue;
                            string sNoiDung = GuiTDInput.DanhSachXML[i].NoiDungXML;
                            // Drops everything up to the end of the XML declaration, since each
                            // invoice is embedded inside <DLieu>.
                            int iPos = sNoiDung.IndexOf("?>");
                            if (iPos > 0)
                                sNoiDung = sNoiDung.Remove(0, iPos + 2);
                            // Removes the QRBARCODE_IMAGE element that the 202 response handler
                            // appends to stored invoices; 18 is the length of its closing tag.
                            // Example: an opening tag at 100 and a closing tag at 150 remove 68
                            // characters, positions 100 through 167.
                            int iPos1 = sNoiDung.IndexOf("<QRBARCODE_IMAGE>");
                            if (iPos1 > 0)
                            {
                                int iPos2 = sNoiDung.IndexOf("</QRBARCODE_IMAGE>");
                                sNoiDung = sNoiDung.Remove(iPos1, iPos2 - iPos1 + 18);
                            }
                            builder.Append(sNoiDung);
                            clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                            // Only the ID is recorded for list items; no GUID is available here.
                            ChiTietTN.IDNghiepVu = GuiTDInput.DanhSachXML[i].DHOADONID;
                            DanhSachOut.Add(ChiTietTN);
                            iDem++;
                            SoLuongBG = SoLuongBG + 1;                            
                            // Tagging with the attempt number lets TaoThongDiepGui release these
                            // items if the message turns out too large.
                            GuiTDInput.DanhSachXML[i].DaGui = iLanTaoXMLGui;
                            // The version is read from the stripped content.
                            clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, sNoiDung);
                            if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                                lstPhienBan.Add(objPB);
                            // Stops at the batch limit; untaken items wait for the next pass.
                            if (iDem >= SoLuong)
                            {
                                break;
                            }
                        }
                        // Every item was already taken, so this attempt has nothing to send.
                        if (iDem == 0)
                        {
                            error = "Không tạo được thông điệp " + GuiTDInput.DanhSachXML.Count.ToString() + "-" + iDem.ToString();
                            return "";
                        }
                    }/* End TH gửi từng hóa đơn*/
                    else
                    {
                        // Database source. Version 1 reads DHOADON_DIEN_TU rows signed by the
                        // seller; other versions read DHOADON_DIENTU_FILE rows with
                        // TRANG_THAI_HOA_DON 3. Either way only records whose transmission status
                        // is null or 0 qualify.
                        if (GuiTDInput != null && GuiTDInput.PhienBanXML == 1)
                            sSQL1 = String.Format(" Where BEN_BAN_MA_DV ='{0}' and SELLER_IS_SIGN=1 and  isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 ", ChuanHoaChuoiSQL(MaSoThue));
                        else
                            sSQL1 = String.Format(" Where BEN_BAN_MA_DV ='{0}' and TRANG_THAI_HOA_DON=3 and  isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 ", ChuanHoaChuoiSQL(MaSoThue));
                        // With IDs the batch is limited to them; without, any qualifying invoice
                        // of the unit is taken.
                        if (DanhSachID != null)
                            sSQL1 += String.Format(" and hd.DHOADONID in ({0})", sDanhSachID);
                        // TOP SoLuong limits the batch, so an oversize retry reruns the same query
                        // with a smaller limit.
                        if (GuiTDInput != null && GuiTDInput.PhienBanXML == 1)
                            sSQL = String.Format("SELECT top {0} hd.DHOADONID,hd.GUID_DHOADON,NOI_DUNG,hd.IS_ZIP,fe.NOI_DUNG_ZIP  from DHOADON_DIEN_TU fe inner join DHOADON hd on fe.DHOADONID =hd.DHOADONID {1}", SoLuong, sSQL1);
                        else
                            sSQL = String.Format("SELECT top {0} hd.DHOADONID,hd.GUID_DHOADON,NOI_DUNG  from DHOADON_DIENTU_FILE fe inner join DHOADON hd on fe.DHOADONID =hd.DHOADONID {1}", SoLuong, sSQL1);
                        ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                        // No qualifying rows means everything has been sent, which ends the send
                        // loop.
                        if (ds.Tables[0].Rows.Count == 0)
                        {
                            error = "Đã đồng bộ hết hóa đơn";
                            return "";
                        }
                        // The join can return several rows per invoice. Duplicates and rows with
                        // empty content are skipped and taken off the count.
                        SoLuongBG = ds.Tables[0].Rows.Count;
                        List<decimal> LstCheck = new List<decimal>();
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            // LstCheck holds IDs already added to this body.
                            if (LstCheck.Contains(Common.CheckNullNumberD(ds.Tables[0].Rows[i]["DHOADONID"])))
                            {
                                SoLuongBG = SoLuongBG - 1;
                                continue;
                            }
                            string sNoiDung = "";
                            if (GuiTDInput != null && GuiTDInput.PhienBanXML == 1)
                            {
                                // Version 1 content may be compressed (IS_ZIP above 0) or plain;
                                // the other source is always compressed.
                                if (Common.CheckNullInt(ds.Tables[0].Rows[i]["IS_ZIP"]) > 0)
                                    sNoiDung = CommonFunction.ConvertDecompress((byte[])ds.Tables[0].Rows[i]["NOI_DUNG_ZIP"]);
                                else
                                    sNoiDung = ds.Tables[0].Rows[i]["NOI_DUNG"].ToString();
                            }
                            else
                                sNoiDung = CommonFunction.ConvertDecompress((byte[])ds.Tables[0].Rows[i]["NOI_DUNG"]);

                            // Empty content is skipped without failing the batch.
                            if (string.IsNullOrEmpty(sNoiDung))
                            {
                                SoLuongBG = SoLuongBG - 1;
                                continue;
                            }
                            // The ID is added only after the content check, so a later row of the
                            // same invoice with content is still used.
                            LstCheck.Add(Common.CheckNullNumberD(ds.Tables[0].Rows[i]["DHOADONID"]));
                            int iPos = sNoiDung.IndexOf("?>");
                            if (iPos > 0)
                                sNoiDung = sNoiDung.Remove(0, iPos + 2);
                            int iPos1 = sNoiDung.IndexOf("<QRBARCODE_IMAGE>");
                            if (iPos1 > 0)
                            {
                                int iPos2 = sNoiDung.IndexOf("</QRBARCODE_IMAGE>");
                                sNoiDung = sNoiDung.Remove(iPos1, iPos2 - iPos1 + 18);
                            }
                            builder.Append(sNoiDung);
                            clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, sNoiDung);
                            if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                                lstPhienBan.Add(objPB);
                            clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                            ChiTietTN.IDNghiepVu = Convert.ToDecimal(ds.Tables[0].Rows[i]["DHOADONID"]);
                            // The invoice GUID is stored with the detail row.
                            ChiTietTN.GuidNghiepVu = ds.Tables[0].Rows[i]["GUID_DHOADON"].ToString();
                            DanhSachOut.Add(ChiTietTN);
                        }
                        // All selected rows were duplicates or empty.
                        if (SoLuongBG == 0)
                        {
                            error = "Đã đồng bộ hết hóa đơn không co bản ghi nào";
                            return "";
                        }
                    }
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiToKhaiDangKy)/*N?u là au ??ng k?*/
                {
                    // Only unsent declarations with XML content qualify. DanhSachID supplies the
                    // IN list, and only the first matching row is sent.
                    sSQL = string.Format("Select NOI_DUNG_XML,DDKSD_VOI_CQTHUEID From DDKSD_VOI_CQTHUE Where MA_DV ='{0}' And isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 And NOI_DUNG_XML is not null And DDKSD_VOI_CQTHUEID in ({1}) ", ChuanHoaChuoiSQL(MaSoThue), sDanhSachID);
                    ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        error = "Chưa có tờ khai đăng ký sử dụng";
                        return "";
                    }
                    // The declaration XML is appended as stored, without stripping a declaration
                    // line.
                    builder.Append(ds.Tables[0].Rows[0]["NOI_DUNG_XML"].ToString());
                    clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, ds.Tables[0].Rows[0]["NOI_DUNG_XML"].ToString());
                    if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                        lstPhienBan.Add(objPB);
                    clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                    // Its ID becomes the only detail row, which CapNhatGuiDuLieuNghiepVu later
                    // uses to mark the declaration.
                    ChiTietTN.IDNghiepVu = Convert.ToDecimal(ds.Tables[0].Rows[0]["DDKSD_VOI_CQTHUEID"]);
                    DanhSachOut.Add(ChiTietTN);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.BangDuLieuTongHop)
                {
                    // A summary table must be signed, so a certificate or a signing API URL is
                    // required before any query runs.
                    if (GuiTDInput == null || (GuiTDInput != null && GuiTDInput.certDefault == null && string.IsNullOrEmpty(GuiTDInput.UrlAPI_KySo)))
                    {
                        error = "Không có thông tin chữ ký số";
                        return "";
                    }
                    //Load bang TH
                    sSQL = String.Format("SELECT * FROM TRUYEN_NHAN_BANG_TONG_HOP where TRUYEN_NHAN_BANG_TONG_HOPID ={0}",sDanhSachID);
                    DataTable dtTH = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                    SqlParameter iSoLuongParam = new SqlParameter("@SoLuong", SqlDbType.Int);
                    SqlParameter IDBangTHParam = new SqlParameter("@IDBangTH", SqlDbType.Decimal);
                    SqlParameter MSTParam = new SqlParameter("@MST", SqlDbType.NVarChar);
                    SqlParameter LoaiHDParam = new SqlParameter("@LoaiHD", SqlDbType.Int);
                    SqlParameter SoLuongTTParam = new SqlParameter("@SoLuongTT", SqlDbType.Int);
                    // The output count parameter is registered with the call.
                    SoLuongTTParam.Direction = ParameterDirection.Output;
                    iSoLuongParam.Value = SoLuong;
                    // sDanhSachID must hold exactly one ID here. It is passed as the decimal table ID, and
                    // Convert.ToDecimal below relies on it too.
                    IDBangTHParam.Value = sDanhSachID;
                    MSTParam.Value = MaSoThue;
                    // The invoice type to include comes from the caller.
                    LoaiHDParam.Value = GuiTDInput.LoaiHoaDonGui;
                    SqlParameter[] Params = {iSoLuongParam,IDBangTHParam, MSTParam, LoaiHDParam, SoLuongTTParam };
                    // The stored procedure selects the invoices for this summary table, limited by
                    // SoLuong, for the unit and invoice type.
                    DataSet dsHDinBT = SqlHelper.ExecuteDataset(connection, CommandType.StoredProcedure, "SP_TaoBangDuLieuTH_GuiThue", Params);
                    // One summary table per message, whatever the number of invoices it lists.
                    SoLuongBG = 1;
                    // The unit row supplies seller details for the XML.
                    DataTable dtBT = SqlHelper.ExecuteDataset(connection, CommandType.Text, "SELECT * FROM sDONVI where MA_DV='"+ChuanHoaChuoiSQL(MaSoThue)+"'").Tables[0];
                    // An empty selection means nothing to report.
                    if (dsHDinBT.Tables[0].Rows.Count == 0)
                    {
                        if (error == "")
                            error = "Không tạo được file dữ liệu bảng tổng hợp";
                        return "";
                    }
                    string sXmlBangTongHop = "";
                    // The helper builds the summary XML from the invoice rows, the table header
                    // and the unit row.
                    sXmlBangTongHop = XmlBangTongHop.TaoBangTongHop(dsHDinBT.Tables[0], dtTH.Rows[0], dtBT.Rows[0], MaSoThue,ref error, glbDtLOAI_TD);
                    if (string.IsNullOrEmpty(sXmlBangTongHop))
                    {
                        if (error == "")
                            error = "Không tạo được file dữ liệu bảng tổng hợp";
                        return "";
                    }
                    // Loading and re-serialising gives one normalised string that validation,
                    // versioning and signing all see.
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(sXmlBangTongHop);
                    sXmlBangTongHop = xDoc.OuterXml;
                    
                    // Special-character checks run unless IsKhongValidKyTuDacBiet is set; a failed
                    // validation leaves its text in error.
                    if (clsValidXML.ValidationXML( sXmlBangTongHop, ref error, GuiTDInput.IsKhongValidKyTuDacBiet == 0 ? true : false) == false)
                        return "";
                    clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, sXmlBangTongHop);
                    if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                        lstPhienBan.Add(objPB);
                    // The marker row with GUID "450" carries the summary-table ID, and the invoice
                    // rows follow, so later status updates can tell the two apart.
                    clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                    ChiTietTN.IDNghiepVu = Convert.ToDecimal(sDanhSachID);
                    ChiTietTN.GuidNghiepVu = "450";
                    DanhSachOut.Add(ChiTietTN);
                    // Every invoice of the table becomes a detail row without a GUID.
                    for (int i = 0; i < dsHDinBT.Tables[0].Rows.Count; i++)
                    {
                        clsChiTietThongDiep ChiTietTNBT = new clsChiTietThongDiep();
                        ChiTietTNBT.IDNghiepVu = Convert.ToDecimal(dsHDinBT.Tables[0].Rows[i]["DHOADONID"]);
                        DanhSachOut.Add(ChiTietTNBT);
                    }
                    ///KY bang Tong Hop
                    string sXmlBangTongHopDaKy = "";
                    // Signed locally on the element with Id "data" when no API URL is given,
                    // otherwise through the signing service.
                    if (string.IsNullOrEmpty(GuiTDInput.UrlAPI_KySo))
                    {
                        XmlDocument xDocBTH = new XmlDocument();
                        xDocBTH.LoadXml(sXmlBangTongHop);
                        sXmlBangTongHopDaKy = SignatureHelper92.Sign123_ThongBao(GuiTDInput.certDefault, xDocBTH, "data");
                    }
                    else
                    {
                        EinvoiceServiceAPI objAPI = new EinvoiceServiceAPI(GuiTDInput.UrlAPI_KySo);
                        KySoResult returnKySo = objAPI.KySoHoaDon(sXmlBangTongHop, MaSoThue, GuiTDInput.PasswordAPI_KySo);
                        // Same result checks as the cash-register signing in TaoThongDiepGui.
                        if (returnKySo == null)
                        {
                            error = "Sai mật khẩu API ký sô";
                            return "";
                        }
                        if (string.IsNullOrEmpty(returnKySo.XMLResult))
                            {
                                error = "Có lỗi ký số qua API: " + returnKySo.sError;
                                return "";
                            }
                        sXmlBangTongHopDaKy = returnKySo.XMLResult;
                    }
                    if (string.IsNullOrEmpty(sXmlBangTongHopDaKy))
                    {
                        if (error == "")
                            error = "Không ký số được file dữ liệu bảng tổng hợp";
                        return "";
                    }
                    // Only the signed text goes into the body.
                    builder.Append(sXmlBangTongHopDaKy);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDonCapMa) /*Ch? dùng có 1 h?a ??n*/
                {
                    /*Chi nhan thong diep theo kieu nay*/
                    if (GuiTDInput == null || (GuiTDInput != null && string.IsNullOrEmpty(GuiTDInput.XmlDuLieu)))
                    {
                        error = "Không có nội dung hóa đơn";
                        return "";
                    }
                    // The IDs go straight into the IN clause, so DanhSachID must hold at least
                    // one.
                    sSQL = String.Format(@"SELECT top 1 DHOADONID from DHOADON WHERE isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 and DHOADONID in({0})   ", sDanhSachID);
                    ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        error = "Đã đồng bộ hết hóa đơn";
                        return "";
                    }
                    // For version 1 a symbol starting with "K" is refused for this message type.
                    if (GuiTDInput.PhienBanXML == 1)/*Kiểm tra phần tử TKHDon khi gửi*/
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(GuiTDInput.XmlDuLieu);
                        // The symbol is read from HDon/DLHDon/TTChung/KHHDon; a missing node
                        // throws and the catch returns "".
                        string sKyHieu = xDoc.SelectSingleNode("HDon/DLHDon/TTChung/KHHDon").InnerText;
                        if (sKyHieu.Substring(0, 1) == "K")
                        {
                            error = "Ký hiệu không phù hợp với loại thông điệp (thông điệp cấp mã, hóa đơn không mã)";
                            return "";
                        }
                    }
                    clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, GuiTDInput.XmlDuLieu);
                    if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                        lstPhienBan.Add(objPB);
                    clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                    // The message carries exactly one record, the first ID.
                    ChiTietTN.IDNghiepVu = DanhSachID[0];
                    DanhSachOut.Add(ChiTietTN);
                    // The caller's XML is appended as given.
                    builder.Append(GuiTDInput.XmlDuLieu);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                {
                    // IsTongHopSaiSot above 0 sends a notice prepared by the caller; otherwise the
                    // notice XML is built here from the invoices.
                    if (GuiTDInput.IsTongHopSaiSot > 0)
                    {
                        /*Th gửi bảng tổng hợp thông báo sai sót*/
                        if (GuiTDInput == null || (GuiTDInput != null && string.IsNullOrEmpty(GuiTDInput.XmlDuLieu)))
                        {
                            error = "Không có nội dung thông báo sai sót";
                            return "";
                        }
                        // Every invoice listed in the not-yet-sent notice becomes a detail row.
                        sSQL = String.Format(@"SELECT  DHOADONID from DTHONG_BAO_SAI_SOT_CHI_TIET a inner join DTHONG_BAO_SAI_SOT b on a.DTHONG_BAO_SAI_SOTID=b.DTHONG_BAO_SAI_SOTID WHERE isnull(b.TRANG_THAI_TRUYEN_NHAN,0)=0 and b.DTHONG_BAO_SAI_SOTID in({0})   ", sDanhSachID);
                        ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                        if (ds.Tables[0].Rows.Count == 0)
                        {
                            error = "Đã đồng bộ hết thông báo sai sót";
                            return "";
                        }
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                            ChiTietTN.IDNghiepVu = Common.CheckNullNumberD(ds.Tables[0].Rows[i]["DHOADONID"]);
                            DanhSachOut.Add(ChiTietTN);
                        }
                        clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, GuiTDInput.XmlDuLieu);
                        if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                            lstPhienBan.Add(objPB);
                        // The "350" marker carries the notice ID, which must be a single value for
                        // Convert.ToDecimal to succeed.
                        clsChiTietThongDiep ChiTietTNBT = new clsChiTietThongDiep();
                        ChiTietTNBT.IDNghiepVu = Convert.ToDecimal(sDanhSachID);
                        ChiTietTNBT.GuidNghiepVu = "350";
                        DanhSachOut.Add(ChiTietTNBT);
                        // The caller's notice XML loses its declaration line before it goes inside
                        // <DLieu>.
                        string sXMLTongHop = GuiTDInput.XmlDuLieu;
                        int iPos = sXMLTongHop.IndexOf("?>");
                        if (iPos > 0)
                            sXMLTongHop = sXMLTongHop.Remove(0, iPos + 2);
                        builder.Append(sXMLTongHop);
                    }
                    else
                    {
                        /// chọn DS tất cả các bản ghi đủ điều kiên gửi ưu tiên bản ghi gốc
                        if (string.IsNullOrEmpty(sDanhSachID))
                        {
                            error = "Đã đồng bộ hết thông báo sai sót";
                            return "";
                        }
                        // Invoices whose error-notice status is null, 0 or 100 qualify.
                        sSQL1 = String.Format(" Where BEN_BAN_MA_DV ='{0}' and isnull(hd.TRANG_THAI_TRUYEN_NHAN_SAI_SOT,0) in(0,100) and hd.DHOADONID in({1}) ", ChuanHoaChuoiSQL(MaSoThue), sDanhSachID);
                        // Version 2 reads adjustment fields from DHOADON; other versions read them
                        // from DHOADON_DIEN_TU. Both add a GIAI_TRINH column starting at 0.
                        if (GuiTDInput.PhienBanXML == 2)
                            sSQL = String.Format(@"SELECT hd.DHOADONID,hd.GUID_DHOADON,hd.MAU_SO,hd.KY_HIEU,hd.SO_HOA_DON,hd.NGAY_HOA_DON,hd.TRANG_THAI_DIEU_CHINH,hd.TRANG_THAI,SO_XAC_THUC,isnull(c.SO_THONG_BAO,'')SO_THONG_BAO,c.NGAY_THONG_BAO,hd.IS_TT68,0 as GIAI_TRINH,hd.LY_DO_XU_LY,hd.SO_HOA_DON_GOC, hd.MAU_SO_GOC,hd.KY_HIEU_GOC,hd.NGAY_HOA_DON_GOC,hd.DHOADONID_GOC FROM DHOADON hd left join DTHONGBAO_HOADON_RASOAT_CHITIET b
                                                on hd.DHOADONID=b.DHOADONID left join DTHONGBAO_HOADON_RASOAT c on b.DTHONGBAO_HOADON_RASOATID=c.DTHONGBAO_HOADON_RASOATID {0}", sSQL1);
                        else
                            sSQL = String.Format(@"SELECT hd.DHOADONID,hd.GUID_DHOADON,hd.MAU_SO,hd.KY_HIEU,hd.SO_HOA_DON,hd.NGAY_HOA_DON,dt.TRANG_THAI_DIEU_CHINH,hd.TRANG_THAI,dt.SO_XAC_THUC,isnull(c.SO_THONG_BAO,'')SO_THONG_BAO,c.NGAY_THONG_BAO,hd.IS_TT68,0 as GIAI_TRINH,hd.LY_DO_XU_LY,dt.SO_HOA_DON_GOC,dt.MAU_SO_GOC,dt.KY_HIEU_GOC,dt.NGAY_HOA_DON_GOC,dt.DHOADONID_GOC  FROM DHOADON hd inner join DHOADON_DIEN_TU dt on hd.DHOADONID=dt.DHOADONID left join DTHONGBAO_HOADON_RASOAT_CHITIET b
                                                on hd.DHOADONID=b.DHOADONID left join DTHONGBAO_HOADON_RASOAT c on b.DTHONGBAO_HOADON_RASOATID=c.DTHONGBAO_HOADON_RASOATID {0}", sSQL1);
                        DataTable dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                        if (dt.Rows.Count == 0)
                        {
                            if (error == "")
                                error = "không có dữ liệu tạo thông báo sai sót";
                            return "";
                        }
                        string sSQLGiaiTrinh = "";
                        // Record rows per invoice. Versions other than 2 also add type-3
                        // adjustments labelled DC.
                        if(GuiTDInput.PhienBanXML == 2)
                             sSQLGiaiTrinh = String.Format(@"select hd.DHOADONID,hd.LI_DO_DIEU_CHINH,hd.LOAI_BIEN_BAN,b.DHOADON_BIEN_BAN_CHI_TIETID from  DHOADON_BIENBAN hd left join DHOADON_BIENBAN_CHITIET b on hd.DHOADON_BIENBANID = b.DHOADON_BIEN_BANID  where BEN_BAN_MA_DV = '{0}' and hd.DHOADONID in({1}) ", ChuanHoaChuoiSQL(MaSoThue), sDanhSachID);
                        else
                             sSQLGiaiTrinh = String.Format(@"select hd.DHOADONID,hd.LI_DO_DIEU_CHINH,hd.LOAI_BIEN_BAN,b.DHOADON_BIEN_BAN_CHI_TIETID from  DHOADON_BIENBAN hd left join DHOADON_BIENBAN_CHITIET b on hd.DHOADON_BIENBANID = b.DHOADON_BIEN_BANID  where   BEN_BAN_MA_DV = '{0}' and hd.DHOADONID in({1})  
                                    union select a.DHOADONID,b.LI_DO_DIEU_CHINH,'DC' as LOAI_BIEN_BAN, null as DHOADON_BIEN_BAN_CHI_TIETID from DHOADON_BIENBAN_CHITIET a  inner join  DHOADON_BIENBAN b on  a.DHOADON_BIEN_BANID =b.DHOADON_BIENBANID  where b.LOAI_DIEU_CHINH=3 and b.BEN_BAN_MA_DV = '{0}' and  a.DHOADONID in({1})  ", ChuanHoaChuoiSQL(MaSoThue), sDanhSachID);
                        DataTable dtGiaiTrinh = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQLGiaiTrinh).Tables[0];
                        // For each invoice the last matching record row decides. It supplies
                        // LY_DO_XU_LY when that is empty, and a DC or TT record without a detail
                        // ID sets GIAI_TRINH to 1.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            DataRow[] drGiaiTrinh = dtGiaiTrinh.Select("DHOADONID=" + dt.Rows[i]["DHOADONID"].ToString());
                            if (drGiaiTrinh.Length != 0)
                            {
                                if (string.IsNullOrEmpty(dt.Rows[i]["LY_DO_XU_LY"].ToString()))
                                    dt.Rows[i]["LY_DO_XU_LY"] =  drGiaiTrinh[drGiaiTrinh.Length - 1]["LI_DO_DIEU_CHINH"];
                                if ((drGiaiTrinh[drGiaiTrinh.Length - 1]["LOAI_BIEN_BAN"].ToString().ToUpper() == "DC" || drGiaiTrinh[drGiaiTrinh.Length - 1]["LOAI_BIEN_BAN"].ToString().ToUpper() == "TT") && string.IsNullOrEmpty(drGiaiTrinh[drGiaiTrinh.Length - 1]["DHOADON_BIEN_BAN_CHI_TIETID"].ToString()))
                                    dt.Rows[i]["GIAI_TRINH"] = 1;
                            }
                        }
                        string sXMLChiTiet = "";
                        // Rows with GIAI_TRINH 0 are taken first; only when there are none are the
                        // GIAI_TRINH 1 rows used. Either set goes to the mode-1 builder below.
                        DataRow[] drNew = dt.Select("GIAI_TRINH=0");
                        /// có giải trình hay không có giải trình: mặc định là có giải trình
                        if (drNew.Length == 0)
                            drNew = dt.Select("GIAI_TRINH=1");
                        // The unit row joined with its tax office name feeds the notice header.
                        DataTable dtBenBan = SqlHelper.ExecuteDataset(connection, CommandType.Text, "SELECT a.*,b.TEN_CO_QUAN_THUE FROM sDONVI a left join SCO_QUAN_THUE b on a.MA_CO_QUAN_THUE=b.MA_CO_QUAN_THUE where MA_DV='" + ChuanHoaChuoiSQL(MaSoThue) + "'").Tables[0];
                        // The most recent accepted declaration (status 9) supplies place name and
                        // tax office; without one no notice can be built.
                        string sSQLK = String.Format("SELECT top 1 DIA_DANH,MA_CQT_QUANLY,CQT_QUANLY FROM DDKSD_VOI_CQTHUE where MA_DV='{0}' and TRANG_THAI_TRUYEN_NHAN =9 order by NGAY_THONG_BAO_THUE_CHAP_NHAN desc ", ChuanHoaChuoiSQL(MaSoThue));
                        DataTable dtKyHieu = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQLK).Tables[0];
                        if (dtKyHieu.Rows.Count == 0)
                        {
                            if (error == "")
                                error = "Chưa có tờ khai đăng ký";
                            return "";
                        }
                        if (drNew.Length != 0) /// neu co giai trinh<- khong tu dong tao, tu dong tao thi tao luon
                        {
                            // Mode 1 builds one notice from all selected rows.
                            sXMLChiTiet = Xml_ThongBaoHDDTCoSaiSot.TaoXML_ThongBaoHoaDonDienTuCoSaiSot(1, MaSoThue, drNew, dtBenBan.Rows[0], dtKyHieu.Rows[0], LoaiThongDiep,glbDtLOAI_TD);
                            for (int i = 0; i < drNew.Length; i++)
                            {
                                clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                                // For an adjustment or replacement (status 5 or 3) whose original
                                // form code has one character and a positive original ID, the
                                // detail row points at the original invoice. Both IDs also leave
                                // DanhSachID, so the next pass of the send loop does not take them
                                // again.
                                if ((Common.CheckNullInt(drNew[i]["TRANG_THAI_DIEU_CHINH"]) == 5 || Common.CheckNullInt(drNew[i]["TRANG_THAI_DIEU_CHINH"]) == 3)
                                    && drNew[i]["MAU_SO_GOC"].ToString().Length == 1
                                    && Common.CheckNullNumberD(drNew[i]["DHOADONID_GOC"]) > 0)
                                {
                                    ChiTietTN.IDNghiepVu = Common.CheckNullNumberD(drNew[i]["DHOADONID_GOC"]);
                                    DanhSachID.Remove(Common.CheckNullNumberD(drNew[i]["DHOADONID"]));
                                    DanhSachID.Remove(Common.CheckNullNumberD(drNew[i]["DHOADONID_GOC"]));
                                }
                                else
                                    ChiTietTN.IDNghiepVu = Common.CheckNullNumberD(drNew[i]["DHOADONID"]);
                                DanhSachOut.Add(ChiTietTN);
                            }
                        }
                        else
                        {
                            /// ghép nhiều thông điệp, nhiều xml trong 1 file tương đương bảng tổng hợp
                            drNew = dt.Select("GIAI_TRINH=1");
                            if (drNew.Length != 0)
                            {
                                IEnumerable<string> DSSoThongBao = drNew.Select(x => x.Field<string>("SO_THONG_BAO")).Distinct();
                                foreach (string sSoThongBao in DSSoThongBao)
                                {
                                    DataRow[] drNew2 = dt.Select("GIAI_TRINH=1 and SO_THONG_BAO='" + sSoThongBao + "'");
                                    sXMLChiTiet = Xml_ThongBaoHDDTCoSaiSot.TaoXML_ThongBaoHoaDonDienTuCoSaiSot(2,MaSoThue, drNew2, dtBenBan.Rows[0], dtKyHieu.Rows[0], LoaiThongDiep,glbDtLOAI_TD);
                                    for (int i = 0; i < drNew2.Length; i++)
                                    {
                                        clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                                        ChiTietTN.IDNghiepVu = Convert.ToDecimal(drNew2[i]["DHOADONID"]);
                                        DanhSachOut.Add(ChiTietTN);
                                    }
                                    break;
                                }
                            }
                        }
                        // Neither builder produced XML.
                        if (string.IsNullOrEmpty(sXMLChiTiet))
                        {
                            if (error == "")
                                error = "Không tạo được file dữ liệu thông báo sai xót";
                            return "";
                        }
                        // Same normalise, validate, version and sign sequence as the summary
                        // table.
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(sXMLChiTiet);
                        sXMLChiTiet = xDoc.OuterXml;
                        if (clsValidXML.ValidationXML(sXMLChiTiet, ref error, GuiTDInput.IsKhongValidKyTuDacBiet == 0 ? true : false) == false)
                            return "";
                        clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, sXMLChiTiet);
                        if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                            lstPhienBan.Add(objPB);
                        /// ky thong diep
                        string sXMLChiTietKySo = "";
                        if (string.IsNullOrEmpty(GuiTDInput.UrlAPI_KySo))
                        {
                            XmlDocument xDocCT = new XmlDocument();
                            xDocCT.LoadXml(sXMLChiTiet);
                            // Local signing uses the element with Id "data".
                            sXMLChiTietKySo = SignatureHelper92.Sign123_ThongBao(GuiTDInput.certDefault, xDocCT, "data");
                        }
                        else
                        {
                            EinvoiceServiceAPI objAPI = new EinvoiceServiceAPI(GuiTDInput.UrlAPI_KySo);
                            KySoResult returnKySo = objAPI.KySoHoaDon(sXMLChiTiet, MaSoThue, GuiTDInput.PasswordAPI_KySo);
                            if (returnKySo == null)
                            {
                                error = "Sai mật khẩu API ký sô";
                                return "";
                            }
                            if (string.IsNullOrEmpty(returnKySo.XMLResult))
                            {
                                error = "Có lỗi ký số qua API: " + returnKySo.sError;
                                return "";
                            }
                            sXMLChiTietKySo = returnKySo.XMLResult;
                        }
                        if (string.IsNullOrEmpty(sXMLChiTietKySo))
                        {
                            if (error == "")
                                error = "Không ký số được file dữ liệu bảng thông báo sai sót";
                            return "";
                        }
                        // Only the signed notice goes into the body.
                        builder.Append(sXMLChiTietKySo);
                    }
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                {
                    // Cash-register invoices: version 1 needs a positive invoice number, other
                    // versions need TRANG_THAI_HOA_DON 2 or more. Only untransmitted rows qualify,
                    // limited by TOP SoLuong.
                    if(GuiTDInput != null && GuiTDInput.PhienBanXML == 1)
                           sSQL1 = String.Format(" Where BEN_BAN_MA_DV ='{0}' and isnull(SO_HOA_DON,0)>0 and  isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 ", ChuanHoaChuoiSQL(MaSoThue));
                    else
                        sSQL1 = String.Format(" Where BEN_BAN_MA_DV ='{0}' and TRANG_THAI_HOA_DON>=2 and  isnull(TRANG_THAI_TRUYEN_NHAN,0)=0 ", ChuanHoaChuoiSQL(MaSoThue));
                    if (DanhSachID != null)
                        sSQL1 += String.Format(" and hd.DHOADONID in ({0})", sDanhSachID);
                    if (GuiTDInput != null && GuiTDInput.PhienBanXML == 1)
                        sSQL = String.Format("SELECT top {0} hd.DHOADONID,hd.GUID_DHOADON,NOI_DUNG,hd.IS_ZIP,fe.NOI_DUNG_ZIP  from DHOADON_DIEN_TU fe inner join DHOADON hd on fe.DHOADONID =hd.DHOADONID {1}", SoLuong, sSQL1);
                    else
                        sSQL = String.Format("SELECT top {0} hd.DHOADONID,hd.GUID_DHOADON,NOI_DUNG  from DHOADON_DIENTU_FILE fe inner join DHOADON hd on fe.DHOADONID =hd.DHOADONID {1}", SoLuong, sSQL1);
                    ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        error = "Đã đồng bộ hết hóa đơn";
                        return "";
                    }
                    SoLuongBG = ds.Tables[0].Rows.Count;
                    List<decimal> LstCheck = new List<decimal>();
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // Duplicate rows from the join are skipped and taken off the count, as in
                        // the batch branch.
                        if (LstCheck.Contains(Common.CheckNullNumberD(ds.Tables[0].Rows[i]["DHOADONID"])))
                        {
                            SoLuongBG = SoLuongBG - 1;
                            continue;
                        }
                        string sNoiDung = "";
                        if (GuiTDInput !=null && GuiTDInput.PhienBanXML == 1)
                        {
                            if (Common.CheckNullInt(ds.Tables[0].Rows[i]["IS_ZIP"]) > 0)
                                sNoiDung = CommonFunction.ConvertDecompress((byte[])ds.Tables[0].Rows[i]["NOI_DUNG_ZIP"]);
                            else
                                sNoiDung = ds.Tables[0].Rows[i]["NOI_DUNG"].ToString();
                        }
                        else if (ds.Tables[0].Rows[i]["NOI_DUNG"] != DBNull.Value )
                            sNoiDung = CommonFunction.ConvertDecompress((byte[])ds.Tables[0].Rows[i]["NOI_DUNG"]);
                        if (string.IsNullOrEmpty(sNoiDung))
                        {
                            SoLuongBG = SoLuongBG - 1;
                            continue;
                        }
                       // The version is read before the declaration is stripped, unlike the batch
                       // branch above.
                       clsPhienBan objPB = CommonFunction.Get_PhienBanXML(LoaiThongDiep, sNoiDung);
                        if (lstPhienBan.Count(x => x.MaLoaiHoaDon == objPB.MaLoaiHoaDon && x.PhienBan == objPB.PhienBan) == 0)
                            lstPhienBan.Add(objPB);
                        LstCheck.Add(Common.CheckNullNumberD(ds.Tables[0].Rows[i]["DHOADONID"]));
                        // Declaration and image element are removed, as for the other batch type.
                        int iPos = sNoiDung.IndexOf("?>");
                        if (iPos > 0)
                            sNoiDung = sNoiDung.Remove(0, iPos + 2);
                        int iPos1 = sNoiDung.IndexOf("<QRBARCODE_IMAGE>");
                        if (iPos1 > 0)
                        {
                            int iPos2 = sNoiDung.IndexOf("</QRBARCODE_IMAGE>");
                            sNoiDung = sNoiDung.Remove(iPos1, iPos2 - iPos1 + 18);
                        }
                        builder.Append(sNoiDung);
                        clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                        ChiTietTN.IDNghiepVu = Convert.ToDecimal(ds.Tables[0].Rows[i]["DHOADONID"]);
                        ChiTietTN.GuidNghiepVu = ds.Tables[0].Rows[i]["GUID_DHOADON"].ToString();
                        DanhSachOut.Add(ChiTietTN);
                    }
                    // Every selected row was a duplicate or empty.
                    if (SoLuongBG == 0)
                    {
                        error = "Đã đồng bộ hết hóa đơn không co bản ghi nào";
                        return "";
                    }

                }
                // Every successful branch reaches here and closes the element opened at the start.
                builder.Append("</DLieu>");
                return builder.ToString();
            }
            catch (Exception ex) { error = ex.Message + "_TaoXMLGui"; }
            return "";
        }
        /// <summary>
        /// ??o gói thông ?i?p
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="SoLuongBG"></param>
        /// <param name="MaSoThueGui"></param>
        /// <param name="MaSoThueNhan"></param>
        /// <param name="XmlDuLieu"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string DongGoiThongDiep(int LoaiThongDiep, int SoLuongBG, string MaSoThueGui,
                                string MaSoThueNhan, string XmlDuLieu, ref clsThongTinThongDiep objThongDiep,
                                ref string error, string sMaTDThamChieu = "")
        {
            // Wraps a <DLieu> body in a TDiep with a TTChung header and fills a new objThongDiep
            // with the same header values. Returns "" with error on exception.
            try
            {
                objThongDiep = new clsThongTinThongDiep();
                objThongDiep.MST = MaSoThueGui;
                // A new code is made on each call: "P", the sender tax code without hyphens, then
                // 32 upper-case hex digits of a GUID. Example: 1234-5 gives P12345 followed by
                // those digits.
                objThongDiep.MTDiep = "P" + MaSoThueGui.Replace("-", "") + Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                objThongDiep.SLuong = SoLuongBG;
                // The reference code is empty for all sends from this class; the parameter
                // defaults to "".
                objThongDiep.MTDTChieu = sMaTDThamChieu;
                objThongDiep.MLTDiep = LoaiThongDiep;
                objThongDiep.MNGui = "P" + MaSoThueGui.Replace("-", "");
                // The receiver name is "V" plus the receiver tax code without hyphens.
                objThongDiep.MNNhan = "V" + MaSoThueNhan.Replace("-", "");
                StringBuilder builder = new StringBuilder("");
                builder.Append("<TDiep><TTChung>");
                // The default header version depends on the type. A non-empty PHIEN_BAN_XML for
                // this type in TRUYEN_NHAN_LOAI_THONG_DIEP overrides it.
                if(LoaiThongDiep == (int)EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                      objThongDiep.PBan = "2.0.1";
                else
                     objThongDiep.PBan = "2.0.0";
                if(glbDtLOAI_TD.Columns.Contains("PHIEN_BAN_XML"))
                {
                    DataRow[] drLoai = glbDtLOAI_TD.Select("LOAI_THONG_DIEP=" + LoaiThongDiep.ToString());
                    if(drLoai.Length > 0 && drLoai[0]["PHIEN_BAN_XML"].ToString() != "")
                      objThongDiep.PBan=  drLoai[0]["PHIEN_BAN_XML"].ToString();
                }
                builder.Append("<PBan>" + objThongDiep.PBan + "</PBan>");
                builder.Append("<MNGui>" + objThongDiep.MNGui + "</MNGui>");
                builder.Append("<MNNhan>" + objThongDiep.MNNhan + "</MNNhan>");
                builder.Append("<MLTDiep>" + LoaiThongDiep.ToString() + "</MLTDiep>");
                builder.Append("<MTDiep>" + objThongDiep.MTDiep + "</MTDiep>");
                builder.Append("<MTDTChieu>" + objThongDiep.MTDTChieu + "</MTDTChieu>");
                builder.Append("<MST>" + objThongDiep.MST + "</MST>");
                builder.Append("<SLuong>" + SoLuongBG.ToString() + "</SLuong>");
                builder.Append("</TTChung>");
                // The body goes in unchanged, so it must already be a complete <DLieu> element.
                builder.Append(XmlDuLieu);
                builder.Append("</TDiep>");
                return builder.ToString();
            }
            catch (Exception ex) { error = ex.Message + "_DongGoiThongDiep"; }
            return "";
        }
        /// <summary>
        /// H?m nén thông ?i?p nh? b? nh? ??m
        /// </summary>
        /// <param name="XmlThongDiep"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static byte[] NenThongDiepLZ4(string XmlThongDiep, ref string error)
        {
            // Encodes the text as UTF-8 and LZ4-compresses it; returns null with error on
            // exception.
            try
            {
                byte[] bThongDiep = Encoding.UTF8.GetBytes(XmlThongDiep);
                return clsLZ4.NenDuLieu(bThongDiep);
            }
            catch (Exception ex) { error = ex.Message + "_NenThongDiepLZ4"; }
            return null;
        }
        /// <summary>
        /// Byte overload, used after the size check where the UTF-8 bytes already exist.
        /// </summary>
        static byte[] NenThongDiepLZ4(byte[] bThongDiep, ref string error)
        {
            try
            {
                return clsLZ4.NenDuLieu(bThongDiep);
            }
            catch (Exception ex) { error = ex.Message + "_NenThongDiepLZ4"; }
            return null;
        }
        /// <summary>
        /// H?m c?p nh?t d? li?u ?? g?i th?ng ?i?p
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="DanhSachChiTiet"></param>
        /// <param name="objThongDiep"></param>
        /// <param name="connection"></param>
        /// <param name="sThongDiep"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int CapNhatDuLieuGuiThongDiep(int LoaiThongDiep, List<clsChiTietThongDiep> DanhSachChiTiet, clsThongTinThongDiep objThongDiep, SqlConnection connection, string sThongDiep, ref string error)
        {
            // Records a message before it is sent: one header row and one detail row per record,
            // in one transaction. Returns 1, or 0 after rolling back.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            // RepeatableRead holds the rows read inside this transaction unchanged until commit;
            // the name lets the catch roll back by name.
            using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.RepeatableRead, "TaoThongDiep"))
            {
                try
                {
                    // "1=0" returns no rows but gives the table's columns, so a new row can be
                    // added and written back.
                    string sSQL = String.Format("SELECT * FROM TRUYEN_NHAN_THONG_BAO_GUI where 1=0");
                    DataSet ds = SqlHelper.ExecuteDataset(transaction, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI");
                    DataRow dr = ds.Tables[0].Rows.Add();
                    dr["MA_DV"] = objThongDiep.MST;
                    dr["MA_LOAI"] = LoaiThongDiep;
                    dr["MA_THONG_DIEP"] = objThongDiep.MTDiep;
                    dr["MA_THONG_DIEP_THAM_CHIEU"] = objThongDiep.MTDTChieu;
                    dr["SO_LUONG"] = objThongDiep.SLuong;
                    dr["DUNG_LUONG"] = objThongDiep.DungLuong;
                    dr["THOI_GIAN_GUI"] = DateTime.Now;
                    // Status 0 means recorded but not yet confirmed as sent.
                    dr["TRANG_THAI_GUI"] = 0;
                    dr["PHIEN_BAN_TD"] = objThongDiep.PBan;
                    // Versions are stored so GuiLai_ThongDiep can send them again with a resend.
                    dr["PHIEN_BAN_NOI_DUNG"] = objThongDiep.PBanNoiDung;
                    // Without file saving, the compressed message goes into NOI_DUNG_GUI_THUE,
                    // which GuiLai_ThongDiep needs in order to resend.
                    if (LuiFile_Gui == 0)
                        dr["NOI_DUNG_GUI_THUE"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(sThongDiep));
                    SqlHelper.UpdateDataSetGetID(sSQL, "TRUYEN_NHAN_THONG_BAO_GUI", ds, transaction);
                    // The new header ID is read back from the row after the update; the detail
                    // rows depend on it.
                    decimal DThongBaoGuiID = Common.CheckNullNumberD(ds.Tables[0].Rows[0]["TRUYEN_NHAN_THONG_BAO_GUIID"]);
                    sSQL = String.Format("SELECT * FROM TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where 1=0");
                    ds = SqlHelper.ExecuteDataset(transaction, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET");
                    // Marker rows ("450", "350") are stored like any other record.
                    for (int i = 0; i < DanhSachChiTiet.Count; i++)
                    {
                        dr = ds.Tables[0].Rows.Add();
                        dr["TRUYEN_NHAN_THONG_BAO_GUIID"] = DThongBaoGuiID;
                        dr["NGHIEP_VUID"] = DanhSachChiTiet[i].IDNghiepVu;
                        dr["NGHIEP_VU_GUID"] = DanhSachChiTiet[i].GuidNghiepVu;
                        dr["MA_LOAI"] = LoaiThongDiep;
                    }
                    SqlHelper.UpdateDataSet(sSQL, "TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET", ds, transaction);
                    // With file saving on, the compressed message goes to the stored procedure
                    // with the path folder\code.txt, inside the same transaction.
                    if (LuiFile_Gui == 1)
                    {
                        SqlParameter Parnoidung = new SqlParameter("@File_NoiDung", SqlDbType.VarBinary);
                        SqlParameter ParPath = new SqlParameter("@File_Path", SqlDbType.NVarChar);
                        Parnoidung.Value = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(sThongDiep));
                        ParPath.Value = LuiFile_DuongDan + "\\" + objThongDiep.MTDiep + ".txt";
                        SqlParameter[] Params = { Parnoidung, ParPath };
                        SqlHelper.ExecuteNonQuery(transaction, CommandType.StoredProcedure, "SP_TRUYEN_NHAN_LUU_FILE", Params);
                    }
                    // Commit makes header, details and file write visible together.
                    transaction.Commit();
                    return 1;
                }
                catch (Exception ex) { transaction.Rollback("TaoThongDiep"); error = ex.Message + "_CapNhatDuLieuGuiThongDiep"; }
            }
            return 0;
        }
        /// <summary>
        /// H?m c?p nh?t tr?ng thái g?i th?ng ?i?p gi?a dung trung gian và t-van
        /// </summary>
        /// <param name="sMaThongDiep"></param>
        /// <param name="iTrangThaiGui"></param>
        /// <param name="sThongBao"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int CapNhatTrangThaiGuiThongDiep(string sMaThongDiep, int iTrangThaiGui, string sThongBao, SqlConnection connection, ref string error)
        {
            // Sets both TRANG_THAI_GUI and TRANG_THAI_PHAN_HOI to the same value, with the text as
            // the response note. One retry after 500 ms; returns 1 on success, 0 otherwise.
            string sSQL = "";
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // Both quoted values are quote-doubled; the N prefix keeps Vietnamese text intact.
                sSQL = String.Format("UPDATE TRUYEN_NHAN_THONG_BAO_GUI set TRANG_THAI_GUI={0},TRANG_THAI_PHAN_HOI={0}, THONG_BAO_PHAN_HOI=N'{1}' where MA_THONG_DIEP='{2}'", iTrangThaiGui, ChuanHoaChuoiSQL(sThongBao), ChuanHoaChuoiSQL(sMaThongDiep));
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                return 1;
            }
            catch (Exception)
            {
                // The retry reruns the same statement after a short pause.
                try
                {
                    System.Threading.Thread.Sleep(500);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                    return 1;
                }
                catch (Exception ex) { error = ex.Message + "_CapNhatTrangThaiGuiThongDiep"; }
            }
            return 0;
        }
        /// <summary>
        /// Adds 1 to SO_THU_TU, treating null as 0: null becomes 1 and 1 becomes 2. Returns 1, or 0
        /// with error.
        /// </summary>
        public static int CapNhatLanGuiBang_TH(decimal idBangTH, SqlConnection connection,ref string error)
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                string sSQL = String.Format("UPDATE TRUYEN_NHAN_BANG_TONG_HOP set SO_THU_TU= isnull(SO_THU_TU,0) +1  where TRUYEN_NHAN_BANG_TONG_HOPID='{0}'", idBangTH);
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                return 1;
            }
            catch (Exception ex) { error = ex.Message + "_CapNhatLanGuiBang_TH"; }
            return 0;
        }
        /// <summary>
        /// H?m c?p nh?t d? li?u nghi?p v? ?? API tr? v?
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="sMaThongDiep"></param>
        /// <param name="iTrangThaiGui"></param>
        /// <param name="sThongBao"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int CapNhatTrangThaiPhanHoi_ThongDiep(EnumLoaiThongDiep LoaiThongDiep, string sMaThongDiep, int iTrangThaiGui, string sThongBao, SqlConnection connection, ref string error)
        {
            // Applies a callback status to a message and its business records. Returns 1 on
            // success or when the callback is ignored, and 0 on error.
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                String sSQL = String.Format("SELECT TRANG_THAI_GUI from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP='{0}'", ChuanHoaChuoiSQL(sMaThongDiep));
                DataSet ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL);
                // A message that is not found, or is still at TRANG_THAI_GUI 0, is left alone,
                // since GuiThongDiep has not yet marked it sent.
                if (ds.Tables[0].Rows.Count == 0 || (ds.Tables[0].Rows.Count > 0 && Common.CheckNullInt(ds.Tables[0].Rows[0]["TRANG_THAI_GUI"]) == 0))
                    return 1;// tránh trường hợp callback xảy ra trước
                // sThongBao must not be null: Replace on null throws and the method returns 0.
                sSQL = String.Format("UPDATE TRUYEN_NHAN_THONG_BAO_GUI set TRANG_THAI_PHAN_HOI={0}, THONG_BAO_PHAN_HOI=N'{1}' where MA_THONG_DIEP='{2}'", iTrangThaiGui, sThongBao.Replace("'", "''"), ChuanHoaChuoiSQL(sMaThongDiep));
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                /// Thông diệp gửi: thông báo số lượng/bảng tổng hợp dữ liệu
                /// TN1
                if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop || LoaiThongDiep == EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa
                    || LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDonCapMa)
                {
                    sSQL = String.Format(@"update DHOADON set TRANG_THAI_TRUYEN_NHAN = {0},THONG_BAO_TRUYEN_NHAN=N'{1}' where DHOADONID in (select NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where TRUYEN_NHAN_THONG_BAO_GUIID in
                    (select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP = '{2}') and  isnull(NGHIEP_VU_GUID,'')<>'450' )", iTrangThaiGui, sThongBao.Replace("'", "''"), ChuanHoaChuoiSQL(sMaThongDiep));
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                }
                // TN3
                else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot)
                {
                    // Notices update the error-notice columns and skip the "350" marker.
                    sSQL = String.Format(@"update DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT = {0},THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{1}' where DHOADONID in (select NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where TRUYEN_NHAN_THONG_BAO_GUIID in
                    (select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP = '{2}') and  isnull(NGHIEP_VU_GUID,'')<>'350' )", iTrangThaiGui, sThongBao.Replace("'", "''"), ChuanHoaChuoiSQL(sMaThongDiep));
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                }
               
                return 1;
            }
            catch (Exception ex) { error = ex.Message + "_CapNhatTrangThaiPhanHoi_ThongDiep"; }
            return 0;
        }
        /// <summary>
        /// C?p nh?t h?a ??n ho?c biên b?n ho?c thông báo sai sót ?? g?i
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="DanhSachChiTiet"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int CapNhatGuiDuLieuNghiepVu(int LoaiThongDiep, List<clsChiTietThongDiep> DanhSachChiTiet, SqlConnection connection, ref string error, int iTrangThaiGui = 1)
        {   
            // Sets the transmission status of the business records in a sent message:
            // declarations, or invoices in their normal or error-notice columns. One retry after
            // 500 ms.
            string sSQL = "";
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                string sDanhSachID = "";
                // The "450" and "350" marker rows hold the summary-table or notice ID, not an
                // invoice, so they are left out of the ID list.
                for (int i = 0; i < DanhSachChiTiet.Count; i++)
                    if (DanhSachChiTiet[i].GuidNghiepVu != "450" && DanhSachChiTiet[i].GuidNghiepVu != "350")
                        sDanhSachID = sDanhSachID + DanhSachChiTiet[i].IDNghiepVu.ToString() + ",";
                // When only markers or no records are present the list is empty and Substring
                // throws. The retry then runs the still-empty statement and the method returns 0.
                sDanhSachID = sDanhSachID.Substring(0, sDanhSachID.Length - 1);
                if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiToKhaiDangKy)/*Kh?p nh?n t? khai*/
                {
                    // Declarations are keyed by their own table's ID.
                    sSQL = String.Format("UPDATE DDKSD_VOI_CQTHUE set TRANG_THAI_TRUYEN_NHAN ={1}  where DDKSD_VOI_CQTHUEID in ({0})", sDanhSachID, iTrangThaiGui);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)/*Thông báo sai sót*/
                {
                    // Timestamps are written as yyyy-MM-dd HH:mm:ss literals from the local clock.
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={2},THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{0}' where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.BangDuLieuTongHop)/*Bang TH*/
                {
                    // Summary tables also clear XAC_NHAN_GUI_LAI.
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={2},XAC_NHAN_GUI_LAI=0,THOI_GIAN_TRUYEN_NHAN ='{0}' where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui);
                }
                else
                {
                    // All other types update the normal invoice status and time.
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={2},THOI_GIAN_TRUYEN_NHAN ='{0}' where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui);
                }
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                return 1;
            }
            catch (Exception)
            {
                // One retry of the same statement after 500 ms.
                try
                {
                    System.Threading.Thread.Sleep(500);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                    return 1;
                }
                catch (Exception ex) { error = ex.Message + "_CapNhatGuiDuLieuNghiepVu"; }
            }
            return 0;
        }
        /// <summary>
        /// C?p nh?t h?a ??n ho?c biên b?n ho?c thông báo sai sót ?? g?i Lá»—i
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="DanhSachChiTiet"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int CapNhatGuiDuLieuNghiepVu_GuiLoi(int LoaiThongDiep, List<clsChiTietThongDiep> DanhSachChiTiet, string sThongBaoLoi, SqlConnection connection, ref string error, int iTrangThaiGui = 1)
        {
            // Same updates as CapNhatGuiDuLieuNghiepVu, plus the error text. GuiThongDiep calls it
            // with -1 after a failed send.
            string sSQL = "";
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                string sDanhSachID = "";
                for (int i = 0; i < DanhSachChiTiet.Count; i++)
                    if (DanhSachChiTiet[i].GuidNghiepVu != "450" && DanhSachChiTiet[i].GuidNghiepVu != "350")
                        sDanhSachID = sDanhSachID + DanhSachChiTiet[i].IDNghiepVu.ToString() + ",";
                sDanhSachID = sDanhSachID.Substring(0, sDanhSachID.Length - 1);
                // Quotes are doubled once, and the result is reused in every branch.
                string sThongBaoLoiSQL = ChuanHoaChuoiSQL(sThongBaoLoi);
                if (LoaiThongDiep == (int)EnumLoaiThongDiep.GuiToKhaiDangKy)/*Kh?p nh?n t? khai*/
                {
                    sSQL = String.Format("UPDATE DDKSD_VOI_CQTHUE set TRANG_THAI_TRUYEN_NHAN ={1},THONG_BAO_TRUYEN_NHAN=N'{2}'  where DDKSD_VOI_CQTHUEID in ({0})", sDanhSachID, iTrangThaiGui, sThongBaoLoiSQL);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == (int)EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)/*Thông báo sai sót*/
                {
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={2},THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{0}',THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{3}' where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui, sThongBaoLoiSQL);
                }
                else if (LoaiThongDiep == (int)EnumLoaiThongDiep.BangDuLieuTongHop)/*Bang TH*/
                {
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={2},XAC_NHAN_GUI_LAI=0,THOI_GIAN_TRUYEN_NHAN ='{0}',THONG_BAO_TRUYEN_NHAN=N'{3}'  where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui, sThongBaoLoiSQL);
                }
                else
                {
                    sSQL = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={2},THOI_GIAN_TRUYEN_NHAN ='{0}',THONG_BAO_TRUYEN_NHAN=N'{3}' where DHOADONID in ({1})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, iTrangThaiGui, sThongBaoLoiSQL);
                }
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                return 1;
            }
            catch (Exception)
            {
                try
                {
                    System.Threading.Thread.Sleep(500);
                    SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                    return 1;
                }
                catch (Exception ex) { error = ex.Message + "_CapNhatGuiDuLieuNghiepVu"; }
            }
            return 0;
        }
        /// <summary>
        /// Accepts a certificate only when validation found no SSL policy errors.
        /// </summary>
        static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// ??y th?ng ?i?p lên T-VAN
        /// </summary>
        /// <param name="ThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <returns></returns>
        public static int GuiThongDiep_Tvan(byte[] ThongDiep, string MaSoThue, clsThongTinThongDiep objThongDiep, ref string error)
        {
            // Sends one compressed message with its header values to TVAN. Returns 1 when the
            // service reports success, or -1 with error text.
            try
            {
                Service objSrv = new Service(sUrl);
                //Xu ly proxy
                if (Proxy_Loai > 0)
                {
                    // Same proxy rules as registration.
                    if (Proxy_Loai == 1)
                    {
                        WebProxy objProxy = new WebProxy(Proxy_IP, Proxy_Port);
                        if (Proxy_Username != "")
                        {
                            objProxy.Credentials = new NetworkCredential(Proxy_Username, Proxy_Pasword, Proxy_Domain);
                        }
                        objSrv.Proxy = objProxy;
                    }
                    else
                    {
                        IWebProxy objProxy = WebRequest.GetSystemWebProxy();
                        objProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        objSrv.Proxy = objProxy;
                    }
                }
               
                // Replaces any existing validation callback with one that accepts only
                // certificates with no policy errors; it applies process-wide.
                ServicePointManager.ServerCertificateValidationCallback = ((sender, cert, chain, sslErrors) => { return sslErrors == System.Net.Security.SslPolicyErrors.None; });
                EnvelopeAuthorize objSTT = new EnvelopeAuthorize();
                // Login name chosen as in registration.
                if (TaiKhoan_MST == 1)
                    objSTT.UserName = MaSoThue;
                else
                    objSTT.UserName = TVANT_Username;
                objSTT.Password = TVANT_Password;
                objSTT.UserNameNCC = NhaCungCap;
                objSTT.PasswordNCC = NhaCungCap_Pas;
                objSTT.AppSendCode = TenPhanMem;
                // Content versions (JSON) are sent only when present.
                if (!string.IsNullOrEmpty(objThongDiep.PBanNoiDung))
                    objSTT.PhienBanHoaDon = objThongDiep.PBanNoiDung;
                objSrv.EnvelopeAuthorizeValue = objSTT;
                Envelope objEnvelope = new Envelope();
                objEnvelope.Info = new EnvelopeInfo();
                // The envelope header is built from objThongDiep rather than parsed from the XML,
                // so both must agree.
                objEnvelope.Info.MLTDiep = objThongDiep.MLTDiep;
                objEnvelope.Info.MNGui = objThongDiep.MNGui;
                objEnvelope.Info.MNNhan = objThongDiep.MNNhan;
                objEnvelope.Info.MST = objThongDiep.MST;
                objEnvelope.Info.MTDiep = objThongDiep.MTDiep;
                objEnvelope.Info.MTDTChieu = objThongDiep.MTDTChieu;
                objEnvelope.Info.PBan = objThongDiep.PBan;
                objEnvelope.Info.SLuong = objThongDiep.SLuong;
                // Data is the LZ4 bytes from TaoThongDiepGui.
                objEnvelope.Data = ThongDiep;
                // The error text on failure adds the sender name to the service's message.
                MsgResult rMsgReceive = objSrv.SendMessage(objEnvelope);
                if (rMsgReceive.Success == true)
                    return 1;
                else
                    error = "Lỗi gửi dữ liệu TVAN " + rMsgReceive.MsgText + " _ " + objEnvelope.Info.MNGui;
            }
            catch (Exception ex) { error = ex.Message + "_GuiThongDiep_Tvan"; }
            return -1;
        }
        /// <summary>
        /// G?i l?i th?ng ?i?p lên T-VAN
        /// </summary>
        /// <param name="ThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="objThongDiep"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int GuiThongDiep_Tvan_GuiLai(byte[] ThongDiep, string MaSoThue, clsThongTinThongDiep objThongDiep, ref string error)
        {
            // Same as GuiThongDiep_Tvan, except that a failure with MsgCode -999 is also reported
            // as 1.
            try
            {
                Service objSrv = new Service(sUrl);
                //Xu ly proxy
                if (Proxy_Loai > 0)
                {
                    if (Proxy_Loai == 1)
                    {
                        WebProxy objProxy = new WebProxy(Proxy_IP, Proxy_Port);
                        if(Proxy_Username != "")
                        {
                            objProxy.Credentials = new NetworkCredential(Proxy_Username, Proxy_Pasword, Proxy_Domain);
                        }
                        objSrv.Proxy = objProxy;
                    }
                    else
                    {
                        IWebProxy objProxy = WebRequest.GetSystemWebProxy();
                        objProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        objSrv.Proxy = objProxy;
                    }
                }

                // Same process-wide certificate callback as the first send.
                ServicePointManager.ServerCertificateValidationCallback = ((sender, cert, chain, sslErrors) => { return sslErrors == System.Net.Security.SslPolicyErrors.None; });
                EnvelopeAuthorize objSTT = new EnvelopeAuthorize();
                if (TaiKhoan_MST == 1)
                    objSTT.UserName = MaSoThue;
                else
                    objSTT.UserName = TVANT_Username;
                objSTT.Password = TVANT_Password;
                objSTT.UserNameNCC = NhaCungCap;
                objSTT.PasswordNCC = NhaCungCap_Pas;
                objSTT.AppSendCode = TenPhanMem;
                if (!string.IsNullOrEmpty(objThongDiep.PBanNoiDung))
                    objSTT.PhienBanHoaDon = objThongDiep.PBanNoiDung;
                objSrv.EnvelopeAuthorizeValue = objSTT;
                Envelope objEnvelope = new Envelope();
                objEnvelope.Info = new EnvelopeInfo();
                objEnvelope.Info.MLTDiep = objThongDiep.MLTDiep;
                objEnvelope.Info.MNGui = objThongDiep.MNGui;
                objEnvelope.Info.MNNhan = objThongDiep.MNNhan;
                objEnvelope.Info.MST = objThongDiep.MST;
                objEnvelope.Info.MTDiep = objThongDiep.MTDiep;
                objEnvelope.Info.MTDTChieu = objThongDiep.MTDTChieu;
                objEnvelope.Info.PBan = objThongDiep.PBan;
                objEnvelope.Info.SLuong = objThongDiep.SLuong;
                objEnvelope.Data = ThongDiep;
                MsgResult rMsgReceive = objSrv.SendMessage(objEnvelope);
                if (rMsgReceive.Success == true)
                    return 1;
                if (rMsgReceive.MsgCode == -999)
                    return 1; 
                else
                    error = "Lỗi gửi dữ liệu TVAN " + rMsgReceive.MsgText;
            }
            catch (Exception ex) { error = ex.Message + "_GuiThongDiep_Tvan"; }
            return -1;
        }
        /// <summary>
        /// Hàm ki?m tra tr??c khi g?i d? li?u
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="DanhSachID"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int KiemTra_GuiDuLieu(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, List<decimal> DanhSachID, ref string error, ref List<clsThongTinHoaDon> DanhSachLoi)
        {
            try
            {
                // Selects the unit's invoices with transmission status 1, limited to DanhSachID
                // when given. The method returns 0 on every path and leaves DanhSachLoi as passed.
                if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot)
                {
                    //ki?m tra hóa ??n ?? g?i cho s? sót thành công ch?a
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    string sWhere = string.Format(" Where BEN_BAN_MA_DV ='{0}' and  isnull(TRANG_THAI_TRUYEN_NHAN,0)=1 ", ChuanHoaChuoiSQL(MaSoThue));
                    if (DanhSachID != null)
                    {
                        string sDanhSachID = "";
                        for (int i = 0; i < DanhSachID.Count; i++)
                            sDanhSachID = sDanhSachID + DanhSachID[i].ToString() + ",";
                        sWhere += String.Format(" and hd.DHOADONID in ({0})", sDanhSachID.Substring(0, sDanhSachID.Length - 1));
                    }
                    string sSQL = string.Format("SELECT DHOADONID FROM DHOADON hd {0} ", sWhere);
                    DataTable dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                }
                 
            }
            catch (Exception ex) { error = ex.Message + "_KiemTra_GuiDuLieu"; }
            return 0;
        }
        public static List<string>  LayDanhSachMaThongDiep(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, List<decimal> DanhSachID, ref string error)
        {
            // Lists codes of sent messages still waiting for a final response: TRANG_THAI_GUI of 1
            // or more and a status from 1 to iKetQua minus 1, oldest first. Returns null when none
            // match or on error.
            try
            {
                string sDanhSachID = "", sSQL = "";
                List<string> DSMTD = null;
                int iKetQua = 9; /// neu la 121,103 tro len chi so lan goi phan hoi
                if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop || LoaiThongDiep == EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa)
                    iKetQua = 7;/// bang TH va chuyen du lieu tu 121=> lay MTD chi gui
                else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot)
                    iKetQua = 10;
                // With IDs, messages are found through their detail rows for this type; without,
                // all of the unit's messages of this type are taken. Example: for ThongBaoSaiSot
                // the bound is 10, so a message at status 9 is listed, but LayVaCapNhatThongDiep
                // skips fetching at 9 and above.
                if (DanhSachID != null && DanhSachID.Count > 0)
                {
                    for (int i = 0; i < DanhSachID.Count; i++)
                        sDanhSachID = sDanhSachID + DanhSachID[i].ToString() + ",";
                    sSQL = String.Format(" select MA_THONG_DIEP from TRUYEN_NHAN_THONG_BAO_GUI where TRUYEN_NHAN_THONG_BAO_GUIID in( SELECT  distinct TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where NGHIEP_VUID in ({0}) and MA_LOAI = {1}) and TRANG_THAI_GUI>=1 and TRANG_THAI_PHAN_HOI<{2} and TRANG_THAI_PHAN_HOI>0  order by THOI_GIAN_GUI ", sDanhSachID.Substring(0, sDanhSachID.Length - 1), (int)LoaiThongDiep, iKetQua);
                }
                else
                {
                    sSQL = String.Format(" select MA_THONG_DIEP from TRUYEN_NHAN_THONG_BAO_GUI where MA_LOAI = {0} and TRANG_THAI_GUI>=1 and  MA_DV='{1}' and TRANG_THAI_PHAN_HOI<{2} and TRANG_THAI_PHAN_HOI>0  order by THOI_GIAN_GUI ", (int)LoaiThongDiep, ChuanHoaChuoiSQL(MaSoThue), iKetQua);
                }
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                DataTable dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // The list is created only when rows exist, so an empty result stays null.
                    DSMTD = new List<string>();
                    int j = 0;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        j = j + 1;
                        DSMTD.Add(dt.Rows[i]["MA_THONG_DIEP"].ToString()); 
                    }

                }
                return DSMTD;
            }
            catch (Exception ex) { error = ex.Message + "_LayDanhSachMaThongDiep"; }
            return null;
        }
        /// <summary>
        /// tao Transaction gui du lieu
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool TaoTransactionTruyenNhan(int LoaiThongDiep, string MaSoThue, SqlConnection connection, ref string error,string sNguoiXuLy = "")
        {
            // Takes a per-unit, per-type lock row in TRUYEN_NHAN_TRANSACTION. Fails while the
            // latest active row is under 2 minutes old; older active rows are treated as stale.
            // Returns true when the lock is taken or skipped.
            string sSQL = "";
            try
            {
                // Callers that opt out of locking go straight on.
                if (_KhongSDTransaction == 1) return true;
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                // Only the most recent active row is checked.
                sSQL = String.Format("SELECT top 1* FROM TRUYEN_NHAN_TRANSACTION WHERE MA_DV ='{0}' and MA_LOAI_THONG_DIEP={1} and TRANG_THAI=1 order by NGAY_XU_LY desc", ChuanHoaChuoiSQL(MaSoThue), LoaiThongDiep);
                DataTable dtCheck = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
                //Kiem tra transaction xem có không MaSoThue, LoaiThongDiep
                if (dtCheck.Rows.Count > 0)
                {
                    DateTime dtNow = DateTime.Now;
                    DateTime dtOld = Convert.ToDateTime( dtCheck.Rows[0]["NGAY_XU_LY"]);
                    TimeSpan Different = dtNow - dtOld;
                    // A row written 90 seconds ago blocks the call, while one written 150 seconds
                    // ago does not and is simply left active.
                    if (Different.TotalMinutes < 2 )
                    {
                        // The error names the user recorded in the blocking row.
                        error = "Tài khoản "+dtCheck.Rows[0]["NGUOI_XU_LY"].ToString()+" đang thực hiện đồng bộ thông báo lên thuế. Bạn cần đợi đến phiên đồng bộ!";
                        return false;
                    }
                    
                }
                sSQL = String.Format("SELECT * FROM TRUYEN_NHAN_TRANSACTION WHERE 1=0");
                DataSet ds = SqlHelper.ExecuteDataset(connection, sSQL, "TRUYEN_NHAN_TRANSACTION");
                DataRow dr = ds.Tables[0].Rows.Add();
                dr["MA_DV"] = MaSoThue;
                dr["MA_LOAI_THONG_DIEP"] = LoaiThongDiep;
                dr["NGUOI_XU_LY"] = sNguoiXuLy;
                dr["NGAY_XU_LY"] = DateTime.Now;
                dr["TRANG_THAI"] = 1;
                // The new row is active (TRANG_THAI 1) and carries the caller's name for the
                // message other callers see.
                SqlHelper.UpdateDataSet(sSQL, ds, connection);
                return true;
            }
            catch (Exception ex)
            { error = ex.Message + "_TaoTransactionTruyenNhan"; }

            return false;
        }
        /// <summary>
        /// ?óng transation ?? ??ng b? h? t? do
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool DongTransactionTruyenNhan(int LoaiThongDiep, string MaSoThue, SqlConnection connection, ref string error)
        {
            // Clears every active lock row of the unit and type, whoever wrote it. Returns false
            // with error on exception.
            string sSQL = "";
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                sSQL = String.Format("Update TRUYEN_NHAN_TRANSACTION set TRANG_THAI =0 WHERE MA_DV ='{0}' and MA_LOAI_THONG_DIEP={1} and TRANG_THAI=1", ChuanHoaChuoiSQL(MaSoThue), LoaiThongDiep);
                SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
                return true;
            }
            catch (Exception ex)
            { error = ex.Message + "_DongTransactionTruyenNhan"; }

            return false;
        }
        /// <summary>
        /// L?y k?t qu? th?ng ?i?p t? T-VAN
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static int LayKetQuaThongDiep(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, clsNhanThongDiepInput NhanTDInput, ref clsNhanThongDiepOutput NhanTDOutput)
        {
            // Entry point for polling. It returns the result of the last message handled (1, 7 or
            // 9 from LayVaCapNhatThongDiep, or 1 after the summary-table step), 1 when nothing is
            // waiting and 0 on failure. Errors go to NhanTDOutput.error.
            NhanTDOutput = new clsNhanThongDiepOutput();
            string error = NhanTDOutput.error;
            int iTrangThai = 0;
            try
            {
                // Caller values override the static ones, as in the send path.
                if (NhanTDInput != null && !string.IsNullOrEmpty(NhanTDInput.UrlTVAN))
                    sUrl = NhanTDInput.UrlTVAN;
                if (NhanTDInput != null && !string.IsNullOrEmpty(NhanTDInput.PasswordTVAN))
                    TVANT_Password = NhanTDInput.PasswordTVAN;
                if (NhanTDInput != null && !string.IsNullOrEmpty(NhanTDInput.UsernameTVAN))
                    TVANT_Username = NhanTDInput.UsernameTVAN;
                //Ki?m tra dang nh?p
                LayCauHinh_TVAN(MaSoThue, connection);
                // Checked after configuration is read, so either source may supply the values.
                if (String.IsNullOrEmpty(sUrl))
                {
                    NhanTDOutput.error = "Bạn phải nhập địa chỉ lấy phản hồi eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Username))
                {
                    NhanTDOutput.error = "Bạn phải nhập tên đăng nhập lấy phản hồi eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Password))
                {
                    NhanTDOutput.error = "Bạn phải nhập mật lấy phản hồi eTVAN";
                    return 0;
                }
             
                //Lay danh sach ma thong diẹp de biet xem may cai minh gui di
                List<string> DSMTD = new List<string>();
                if (NhanTDInput == null)
                    NhanTDInput = new clsNhanThongDiepInput();
                // A caller list of codes skips the database lookup.
                if (NhanTDInput.ListMaThongDiep != null)
                     DSMTD = NhanTDInput.ListMaThongDiep;
                else
                    DSMTD = LayDanhSachMaThongDiep(LoaiThongDiep, MaSoThue, connection, NhanTDInput.DanhSachID, ref error);
                // Null with no error means nothing is waiting, which counts as success.
                if (DSMTD == null)
                {
                    NhanTDOutput.error = error;
                    if(string.IsNullOrEmpty( NhanTDOutput.error)) return 1;
                    return 0;
                }
                // Each code is fetched and applied on its own. A failure on one does not stop the
                // others, and error holds the text of whichever call set it last.
                for (int i = 0; i < DSMTD.Count; i++)
                {
                    // No ID list is passed, so the business IDs are looked up from each message's
                    // detail rows.
                    iTrangThai = LayVaCapNhatThongDiep(LoaiThongDiep, MaSoThue, connection, DSMTD[i],NhanTDInput.PhienBanXML
                                ,NhanTDInput.KhongLuuXMLHoaDon, ref error, ref NhanTDOutput);
                    // A 204 response for a summary table returns 7; the table then takes
                    // _iKetQuaThongBaoBangTH (7 or -7), set while the response was applied.
                    if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop && iTrangThai >= 7 )
                    {
                        string sQuery = "";
                        // Without caller IDs the table is found through the "450" marker. Failing
                        // that, every confirmed summary table with a positive status takes the
                        // result.
                        if(NhanTDInput.DanhSachID != null)
                              sQuery = String.Format("UPDATE TRUYEN_NHAN_BANG_TONG_HOP set TRANG_THAI_TRUYEN_NHAN ={1} where TRUYEN_NHAN_BANG_TONG_HOPID in({0})", NhanTDInput.DanhSachID[0], _iKetQuaThongBaoBangTH);
                        else
                        {
                            sQuery = String.Format("select NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where TRUYEN_NHAN_THONG_BAO_GUIID in (select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP ='{0}') and NGHIEP_VU_GUID='450'", ChuanHoaChuoiSQL(DSMTD[i]));
                            DataSet dsBTH = SqlHelper.ExecuteDataset(connection, CommandType.Text, sQuery);
                            if (dsBTH.Tables[0].Rows.Count > 0)
                                sQuery = String.Format("UPDATE TRUYEN_NHAN_BANG_TONG_HOP set TRANG_THAI_TRUYEN_NHAN ={0} where TRUYEN_NHAN_BANG_TONG_HOPID = {1} ", _iKetQuaThongBaoBangTH, dsBTH.Tables[0].Rows[0]["NGHIEP_VUID"].ToString());
                            else
                                sQuery = String.Format("UPDATE TRUYEN_NHAN_BANG_TONG_HOP set TRANG_THAI_TRUYEN_NHAN ={0} where TRANG_THAI_XAC_NHAN_GUI=1 and isnull(TRANG_THAI_TRUYEN_NHAN,0)>0", _iKetQuaThongBaoBangTH);
                        }
                        SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sQuery);
                        // Reset so the caller sees 1 after the summary-table step.
                        iTrangThai = 1;
                    }
                    // For notices, 7 (from a 204) or 9 (from a 301) updates the notice row found
                    // through its "350" marker. Notices sent from a list have no marker and keep
                    // their status.
                    if ((LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                        && iTrangThai >= 7 )
                    {
                        string sQuery = "";
                         sQuery = String.Format("select NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where TRUYEN_NHAN_THONG_BAO_GUIID in (select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP ='{0}') and NGHIEP_VU_GUID='350'", ChuanHoaChuoiSQL(DSMTD[i]));
                        DataSet dsTB = SqlHelper.ExecuteDataset(connection, CommandType.Text, sQuery);
                        if (dsTB.Tables[0].Rows.Count > 0)//Chi khi nao tu dong tao moi goi lai co, con gui theo ds thi chi cap nhat trang thai
                        {
                            sQuery = String.Format("update DTHONG_BAO_SAI_SOT set TRANG_THAI_TRUYEN_NHAN ={0} where DTHONG_BAO_SAI_SOTID ={1}", iTrangThai, dsTB.Tables[0].Rows[0]["NGHIEP_VUID"].ToString());
                            // A result of 7 or -7 adds the response text; 9 or -9 with a date
                            // stores the notice number, date and transaction code instead.
                            if (_iKetQuaThongBaoSS == 7 || _iKetQuaThongBaoSS == -7)
                                sQuery = String.Format("update DTHONG_BAO_SAI_SOT set TRANG_THAI_TRUYEN_NHAN ={0},THONG_BAO_TRUYEN_NHAN=N'{2}' where DTHONG_BAO_SAI_SOTID ={1}", _iKetQuaThongBaoSS, dsTB.Tables[0].Rows[0]["NGHIEP_VUID"].ToString(), ChuanHoaChuoiSQL(_sKQThongBaoSS));
                            if ((_iKetQuaThongBaoSS >= 9 || _iKetQuaThongBaoSS <= -9) && !string.IsNullOrEmpty(_sNgayThongBaoSS))
                                sQuery = String.Format("update DTHONG_BAO_SAI_SOT set TRANG_THAI_TRUYEN_NHAN ={0},SO_THONG_BAO='{2}',NGAY_THONG_BAO='{3}',MA_GIAO_DICH_DIEN_TU='{4}' where DTHONG_BAO_SAI_SOTID ={1}", _iKetQuaThongBaoSS, dsTB.Tables[0].Rows[0]["NGHIEP_VUID"].ToString(), ChuanHoaChuoiSQL(_sSoThongBaoSS), ChuanHoaChuoiSQL(_sNgayThongBaoSS), ChuanHoaChuoiSQL(_sMaGDDTThongBaoSS));
                            SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sQuery);
                        }
                            
                    }
                }
                // After code-issuing responses, a unit-specific hook runs with the IDs that
                // received a code, when the unit's own setting is above 0.
                if(LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDonCapMa && XuLySauCapMa > 0)
                {
                    /*Cấu hình gọi để xử lý lấy Mã CQT nếu khi lấy Mã CQT cần phải thực hiện thêm các trường xử lý khác ở đây*/
                    string sMaLoi = "";
                    if (KiemTra_CauHinh_XuLy(EnumLoai_CauHinh.XuLySauCapMa, MaSoThue, ref sMaLoi) > 0)
                    {
                        // A null ID list, when no 202 arrived, returns at once inside the hook
                        // runner. The hook's result does not change the return value here.
                        EventChangeAfter_GetMCQT(MaSoThue, NhanTDOutput.DanhSachIDThanhCong, connection,ref sMaLoi);
                    }
                }
                NhanTDOutput.error = error;
            }
            catch (Exception ex)
            { NhanTDOutput.error = ex.Message + "_LayKetQuaThongDiep"; return 0; }

            // The value from the last message handled is returned.
            return iTrangThai;
        }
        private static int LayVaCapNhatThongDiep(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, string sMaThongDiep, int iPhienBan, int iKhongLuuXMLHoaDon, ref string sError, ref clsNhanThongDiepOutput TDNhanOut ,List<decimal> DSNghiepVuID = null)
        {
            // Fetches and applies the responses for one message code, with all database changes in
            // one transaction. Returns 1 when skipped or done, 7 for a 204 on a notice or summary
            // table, 9 for a 301, 0 on error, or the fetch result when fetching fails.
            int iKetQuaTraVe = 1;
            try
            {
                //Th?ng ?i?p ?ã g?i
                string sSQL = String.Format("SELECT TRANG_THAI_PHAN_HOI FROM TRUYEN_NHAN_THONG_BAO_GUI where MA_DV='{0}' and MA_THONG_DIEP='{1}'", ChuanHoaChuoiSQL(MaSoThue), ChuanHoaChuoiSQL(sMaThongDiep));
                DataSet dsThongDiep = SqlHelper.ExecuteDataset(connection, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI");
                // Rows[0] assumes the code belongs to this unit; otherwise it throws and the outer
                // catch returns 0.
                int iTrangThaiPH = Common.CheckNullInt(dsThongDiep.Tables[0].Rows[0]["TRANG_THAI_PHAN_HOI"]);
                // Status 0 (not confirmed sent) and -1 (send failed) have nothing to fetch yet.
                if (iTrangThaiPH == 0 || iTrangThaiPH == -1)
                    return 1; //Cho API lay lan sau
                //dieu kien truong hop 7: neu la 121 thi khong xin lay ket qua 103
                if (iTrangThaiPH >= 7)
                {
                    // A summary table at 7 is skipped, while a code-issuing invoice at 7 is
                    // fetched again to collect its 202; anything at 9 or above is skipped.
                    if ((LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop || LoaiThongDiep == EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa)
                                || iTrangThaiPH >= 9)
                        return 1; //Cho API lay lan sau
                }
                clsDanhSachThongDiepTraVe objNoiDung = new clsDanhSachThongDiepTraVe();
                int TrangThaiVAN = 0;
                int ret = LayPhanHoiTVAN(LoaiThongDiep,MaSoThue, sMaThongDiep, ref sError, ref objNoiDung,ref TrangThaiVAN);
                // On a failed fetch the mapped service status is written to the message and its
                // records, with the error cut to 400 characters.
                if (ret <= 0)
                {
                    if (sError.Length > 400)
                        sError = sError.Substring(0, 400);
                    CapNhatTrangThaiPhanHoi_ThongDiep(LoaiThongDiep, sMaThongDiep, TrangThaiVAN, sError, connection, ref sError);
                    return ret;
                }
                
                // After sorting, the first response must refer to this message code.
                if (sMaThongDiep != objNoiDung.ThongDiep[0].MTDTChieu)
                {
                    sError = "Mã thông điệp tham chiếu khác mã thông điệp gửi";
                    return 0;
                }
                // Marker rows are excluded, so the list holds invoices or declarations only.
                if(DSNghiepVuID == null)
                    DSNghiepVuID = LayDanhSachIDNghiepVu(LoaiThongDiep, MaSoThue, connection, sMaThongDiep);
                if (DSNghiepVuID.Count == 0)
                {
                    sError = "Không lấy được thông tin thông báo gửi chi tiết _LayVaCapNhatThongDiep";
                    return 0;
                }
                string sDanhSachID = "";
                for (int i = 0; i < DSNghiepVuID.Count; i++)
                    sDanhSachID = sDanhSachID + DSNghiepVuID[i].ToString() + ",";
                // The ID string is reused in every IN clause and in the all-failed comparisons
                // below.
                sDanhSachID = sDanhSachID.Substring(0, sDanhSachID.Length - 1);
                // iTrangThai is the message result, iTrangThaiHD the notice status for the bulk
                // update, and sDHoaDonId collects failed IDs as "id," pieces.
                int iTrangThai = 0, iTrangThaiHD = 0;
                string sThongBao = "",sSQL1 = "", sSQLNghiepVu = "";
                List<clsThongTinHoaDon> DanhSachLoi = new List<clsThongTinHoaDon>();
                string sDHoaDonId = "";
                string sSoThongBaoSS = "", sNgayThongSS = "",sGDDT = "";
                DateTime dNgayTao = DateTime.Now;
                
                // Everything from here to commit is applied completely or rolled back.
                using (SqlTransaction tran = connection.BeginTransaction("TRAN_LAY_KQ_TD"))
                {
                    try
                    {
                        
                        // The message row is loaded in the transaction to receive response times
                        // and contents, and its final status below.
                        sSQL = String.Format("SELECT * FROM TRUYEN_NHAN_THONG_BAO_GUI where MA_DV='{0}' and MA_THONG_DIEP='{1}'", ChuanHoaChuoiSQL(MaSoThue), ChuanHoaChuoiSQL(sMaThongDiep));
                        DataSet ds = SqlHelper.ExecuteDataset(tran, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI");
                        // Responses arrive sorted by STT (-1 and 999, then 102 and 204, then the
                        // rest), so a later, more final response overwrites iTrangThai and
                        // sThongBao.
                        for (int iI = 0; iI < objNoiDung.ThongDiep.Count; iI++)
                        {
                            if (iI > 10)
                            {
                                /// chi lay 10 phan hoi
                                break;
                            }
                            /// xu  ly doan nay tra ve gu mat dau encode
                            int iPos1 = objNoiDung.ThongDiep[iI].XmlData.IndexOf("<TDiep>");
                            int iPos2 = objNoiDung.ThongDiep[iI].XmlData.LastIndexOf("</TDiep>");
                            if (iPos1 < 0)
                            {
                                sError = "Không có thông điệp phản hồi " + sUrl + "_LayVaCapNhatThongDiep";
                                tran.Rollback("TRAN_LAY_KQ_TD");
                                return 0;
                            }
                            objNoiDung.ThongDiep[iI].XmlData = objNoiDung.ThongDiep[iI].XmlData.Substring(iPos1, iPos2 - iPos1 + 8);
                            // The time of the response being handled; after the loop it holds the
                            // last one's time for the bulk update.
                            dNgayTao = objNoiDung.ThongDiep[iI].NgayNhan;
                            XmlDocument xDoc = new XmlDocument();

                            // Whitespace is kept so the OuterXml stored later matches the received
                            // text.
                            xDoc.PreserveWhitespace = true;
                            xDoc.LoadXml(objNoiDung.ThongDiep[iI].XmlData);
                            // Type -1 means the message failed checks. Every record gets status -5
                            // with the description from MTa.
                            if (objNoiDung.ThongDiep[iI].MLTDiep == -1)
                            {
                                iTrangThai = -5;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_KT"] = dNgayTao;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_KT"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                sThongBao = xDoc.SelectSingleNode("TDiep/DLieu/MTa").InnerText;
                                if (LoaiThongDiep == EnumLoaiThongDiep.GuiToKhaiDangKy)
                                    sSQL1 = String.Format("UPDATE DDKSD_VOI_CQTHUE set TRANG_THAI_TRUYEN_NHAN ={0} ,THONG_BAO_TRUYEN_NHAN=N'{1}' where DDKSD_VOI_CQTHUEID in ({2})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), sDanhSachID);
                                else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                                    sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={0} ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{1}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{2}' where DHOADONID in ({3})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                else
                                    sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={0} ,THONG_BAO_TRUYEN_NHAN=N'{1}',THOI_GIAN_TRUYEN_NHAN ='{2}' where DHOADONID in ({3})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 999)
                            {
                                iTrangThai = 5;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_KT"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_KT"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/TBao/TTTNhan");
                                if (Common.CheckNullInt(xNode.InnerText) == 1)
                                {
                                    /*Da gui roi*/
                                    iTrangThai = -5;
                                    // A -5 without DSLDo gets a fixed text.
                                    if (xDoc.SelectSingleNode("TDiep/DLieu/TBao/DSLDo") == null)
                                        sThongBao = "Lỗi không có lý do phản hồi từ cơ quan thuế";
                                    else
                                    {
                                        if (TDNhanOut.DanhSachLoi == null)
                                            TDNhanOut.DanhSachLoi = new List<clsThongTinLoi>();
                                        clsThongTinLoi objLoiChung = new clsThongTinLoi();
                                        objLoiChung.MaThongDiep = sMaThongDiep;
                                        objLoiChung.Chitiet = new List<clsChiTietLoi>();
                                        foreach (XmlNode xNodeLoi in xDoc.SelectSingleNode("TDiep/DLieu/TBao/DSLDo").ChildNodes)
                                        {
                                            clsChiTietLoi objChiTietLoi = new clsChiTietLoi();
                                            objChiTietLoi.MaLoi = xNodeLoi.SelectSingleNode("MLoi").InnerText;
                                            objChiTietLoi.MoTa = xNodeLoi.SelectSingleNode("MTa").InnerText;
                                            objLoiChung.Chitiet.Add(objChiTietLoi);
                                            sThongBao = sThongBao + objChiTietLoi.MoTa + "-";
                                        }
                                        TDNhanOut.DanhSachLoi.Add(objLoiChung);
                                    }
                                    if (LoaiThongDiep == EnumLoaiThongDiep.GuiToKhaiDangKy)
                                        sSQL1 = String.Format("UPDATE DDKSD_VOI_CQTHUE set TRANG_THAI_TRUYEN_NHAN ={0} ,THONG_BAO_TRUYEN_NHAN=N'{1}' where DDKSD_VOI_CQTHUEID in ({2})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), sDanhSachID);
                                    else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                                        sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={0} ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{1}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{2}' where DHOADONID in ({3})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                    else
                                        sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN ={0} ,THONG_BAO_TRUYEN_NHAN=N'{1}',THOI_GIAN_TRUYEN_NHAN ='{2}' where DHOADONID in ({3})", iTrangThai, ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                }
                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 102)
                            {
                                /*?ã bi? l?i quá trình x? lý TCT-> tr??ng h?p này có th? x?y ra*/
                                iTrangThai = 7;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_TIEP_NHAN"] = dNgayTao;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_TIEP_NHAN"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                sSQLNghiepVu = String.Format("SELECT * FROM DDKSD_VOI_CQTHUE where DDKSD_VOI_CQTHUEID in( {0}) and MA_DV='{1}'", sDanhSachID, ChuanHoaChuoiSQL(MaSoThue));
                                DataSet dtTKhai = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DDKSD_VOI_CQTHUE");
                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/TBao");
                                dtTKhai.Tables[0].Rows[0]["NOI_DUNG_XML_THUE_TIEP_NHAN"] = xNode.OuterXml;
                                dtTKhai.Tables[0].Rows[0]["SO_THONG_BAO_THUE_TIEP_NHAN"] = xNode.SelectSingleNode("DLTBao/So").InnerText;
                                dtTKhai.Tables[0].Rows[0]["NGAY_THONG_BAO_THUE_TIEP_NHAN"] = Convert.ToDateTime(xNode.SelectSingleNode("DLTBao/NTBao").InnerText);
                                string sIsHanhThuc = xNode.SelectSingleNode("DLTBao/THop").InnerText;
                                dtTKhai.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                if (sIsHanhThuc != "1" && sIsHanhThuc != "3")
                                {
                                    /*03: D? ?i?u ki?n ti?p nh?n th? v?n t? ch?i ti?p nh?n (Byte).
                                     * N?u óp nh?n parse thì có s? l?i -> báo git lên TCT
                                     * */
                                    iTrangThai = -7;
                                   
                                    dtTKhai.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                    if (TDNhanOut.DanhSachLoi == null)
                                        TDNhanOut.DanhSachLoi = new List<clsThongTinLoi>();
                                    clsThongTinLoi objLoiChung = new clsThongTinLoi();
                                    objLoiChung.MaThongDiep = sMaThongDiep;
                                    objLoiChung.Chitiet = new List<clsChiTietLoi>();
                                    foreach (XmlNode xNodeLoi in xNode.SelectSingleNode("DLTBao/DSLDKCNhan").ChildNodes)
                                    {
                                        clsChiTietLoi objChiTietLoi = new clsChiTietLoi();
                                        objChiTietLoi.MaLoi = xNodeLoi.SelectSingleNode("MLoi").InnerText;
                                        objChiTietLoi.MoTa = xNodeLoi.SelectSingleNode("MTa").InnerText;
                                        objLoiChung.Chitiet.Add(objChiTietLoi);
                                        sThongBao = sThongBao + objChiTietLoi.MoTa + "-";
                                    }
                                    dtTKhai.Tables[0].Rows[0]["THONG_BAO_TRUYEN_NHAN"] = sThongBao;
                                }
                                // The declaration row is saved inside the transaction.
                                SqlHelper.UpdateDataSet(sSQLNghiepVu, "DDKSD_VOI_CQTHUE", dtTKhai, tran);
                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 204)
                            {
                                /*L này r?t phù h?p khi l?y v? nó k?t qu? g?i t? khai và gi?i d?p múi ?ó*/
                                iTrangThai = 7;
                                iTrangThaiHD = 7;
                                sSQL1 = "";
                                sDHoaDonId = "";
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_TIEP_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_TIEP_NHAN"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));

                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/TBao");
                                // LTBao selects the case; a missing node throws and rolls back the
                                // whole response.
                                int iLoaiTD = Common.CheckNullInt( xNode.SelectSingleNode("DLTBao/LTBao").InnerText);
                                if (LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDonCapMa)
                                {
                                    // For code-issuing invoices, LTBao 1 logs the invoices into
                                    // DHOADON_CAPMA_LOI and sets them to -7 with the reasons.
                                    if(iLoaiTD == 1) // sai format
                                    {
                                        iTrangThai = -7;
                                        if (TDNhanOut.DanhSachLoi == null)
                                            TDNhanOut.DanhSachLoi = new List<clsThongTinLoi>();
                                        clsThongTinLoi objLoiChung = new clsThongTinLoi();
                                        objLoiChung.MaThongDiep = sMaThongDiep;
                                        objLoiChung.Chitiet = new List<clsChiTietLoi>();
                                        foreach (XmlNode xNodeLoi in xNode.SelectSingleNode("DLTBao/LCMa/DSLDo").ChildNodes)
                                        {
                                            clsChiTietLoi objChiTietLoi = new clsChiTietLoi();
                                            objChiTietLoi.MaLoi = xNodeLoi.SelectSingleNode("MLoi").InnerText;
                                            objChiTietLoi.MoTa = xNodeLoi.SelectSingleNode("MTLoi")  != null ? xNodeLoi.SelectSingleNode("MTLoi").InnerText : "";
                                            objChiTietLoi.HDXLy = xNodeLoi.SelectSingleNode("HDXLy") != null ? xNodeLoi.SelectSingleNode("HDXLy").InnerText: "";
                                            objLoiChung.Chitiet.Add(objChiTietLoi);
                                            sThongBao = sThongBao + objChiTietLoi.MoTa + "-" + objChiTietLoi.HDXLy;
                                        }
                                        // The insert and the update run as one batch inside the
                                        // transaction.
                                        sSQL1 = string.Format(@" insert into DHOADON_CAPMA_LOI(DHOADONID,MAU_SO,KY_HIEU,BEN_BAN_MA_DV,SO_HOA_DON, NGAY_HOA_DON,NGAY_LOI,TRANG_THAI_TRUYEN_NHAN)
                                             select DHOADONID,MAU_SO,KY_HIEU,BEN_BAN_MA_DV,SO_HOA_DON, NGAY_HOA_DON, getdate(),-7 from DHOADON where  DHOADONID in ({2}); UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2}) ", ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                    }
                                }
                                else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                                {
                                    // For notices the method returns 7 and the shared result
                                    // starts at 7; LTBao 3 and 9 turn it to -7.
                                    iKetQuaTraVe = 7;
                                    _iKetQuaThongBaoSS = 7;
                                    _sKQThongBaoSS = "";
                                    /* vua gui Th?ng ?i?p lên => T-VAN và T-VAN ?ã gu?i cho Th? ph?n h?i v?*/
                                    if (iLoaiTD == 3)/*6004: Th?ng ?i?p ch?a ???c ti?p nh?n do có hóa ??n ch?a ???c ti?p nh?n trên h? th?ng*/
                                    {
                                        _iKetQuaThongBaoSS = -7;
                                        // LTBao 3: each listed invoice is looked up by form,
                                        // symbol and number, updated to -7 with its own reasons
                                        // and added to the failed list.
                                        foreach (XmlNode xNodeHD in xNode.SelectSingleNode("DLTBao/LHDKMa/DSHDon").ChildNodes)
                                        {
                                            string sThongBao2 = "";
                                            foreach (XmlNode xNodeLoi in xNodeHD.SelectSingleNode("DSLDo").ChildNodes)
                                            {
                                                sThongBao2 = sThongBao2 + xNodeLoi.SelectSingleNode("MTLoi").InnerText + "-"
                                                    + (xNodeLoi.SelectSingleNode("HDXLy") != null ? xNodeLoi.SelectSingleNode("HDXLy").InnerText : "");
                                            }
                                            sThongBao = sThongBao2;
                                            _sKQThongBaoSS = sThongBao2;
                                            // Rejected invoices are found by form, symbol and
                                            // number among the unit's own invoices. Only the
                                            // first match is updated.
                                            string sSQLx = String.Format(" SELECT DHOADONID from DHOADON WHERE  MAU_SO='{0}' AND KY_HIEU='{1}' AND SO_HOA_DON='{2}' and BEN_BAN_MA_DV=@BEN_BAN_MA_DV", ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHMSHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("SHDon").InnerText));
                                            DataTable dtDHD = SqlHelper.ExecuteDataset(tran, CommandType.Text, sSQLx, new SqlParameter("@BEN_BAN_MA_DV", MaSoThue)).Tables[0];
                                            if (dtDHD.Rows.Count > 0)
                                            {
                                                sDHoaDonId = sDHoaDonId + dtDHD.Rows[0]["DHOADONID"].ToString() + ",";
                                                // The number and date come from a 301 response;
                                                // since 204 sorts before 301, in that order they are
                                                // still empty here.
                                                sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT =-7 ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{0}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{1}', SO_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{2}',NGAY_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{3}' where DHOADONID in ({4})", ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), ChuanHoaChuoiSQL(sSoThongBaoSS), ChuanHoaChuoiSQL(sNgayThongSS), dtDHD.Rows[0]["DHOADONID"].ToString());
                                                SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                            }
                                        }
                                    }
                                    else if (iLoaiTD == 9)
                                    {
                                        string sThongBao2 = "";
                                        _iKetQuaThongBaoSS = -7;
                                        iTrangThai = -7;
                                        foreach (XmlNode xNodeLoi in xNode.SelectSingleNode("DLTBao/KHLKhac/DSLDo").ChildNodes)
                                        {
                                            sThongBao2 = sThongBao2 + xNodeLoi.SelectSingleNode("MLoi").InnerText + "-"
                                                + (xNodeLoi.SelectSingleNode("MTLoi") != null ? xNodeLoi.SelectSingleNode("MTLoi").InnerText : "");
                                            break;
                                        }
                                        _sKQThongBaoSS = sThongBao2;
                                        sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT =-7 ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{0}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao2), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                        // All IDs count as failed, so the bulk update below skips
                                        // them.
                                        sDHoaDonId = sDanhSachID + ",";
                                    }
                                }
                                else if (LoaiThongDiep == EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa)
                                {
                                    iTrangThai = 7;
                                    // LTBao 3 for batches: invoices named in the response get -7
                                    // individually, and an entry without KHMSHDon marks every
                                    // invoice in the message -7.
                                    if (iLoaiTD == 3)
                                    {
                                        foreach (XmlNode xNodeHD in xNode.SelectSingleNode("DLTBao/LHDKMa/DSHDon").ChildNodes)
                                        {
                                            string sThongBao2 = "";
                                            foreach (XmlNode xNodeLoi in xNodeHD.SelectSingleNode("DSLDo").ChildNodes)
                                            {
                                                sThongBao2 = sThongBao2 + (xNodeLoi.SelectSingleNode("MTLoi") == null ? "" : xNodeLoi.SelectSingleNode("MTLoi").InnerText) + "-"
                                                    + (xNodeLoi.SelectSingleNode("HDXLy") == null ? "" : xNodeLoi.SelectSingleNode("HDXLy").InnerText);
                                            }
                                            sThongBao = sThongBao2;
                                            if (xNodeHD.SelectSingleNode("KHMSHDon") != null)
                                            {
                                                string sSQLx = String.Format(" SELECT DHOADONID from DHOADON WHERE  MAU_SO='{0}' AND KY_HIEU='{1}' AND SO_HOA_DON='{2}' and BEN_BAN_MA_DV='{3}'", ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHMSHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("SHDon").InnerText), ChuanHoaChuoiSQL(MaSoThue));
                                                DataTable dtDHD = SqlHelper.ExecuteDataset(tran, CommandType.Text, sSQLx).Tables[0];
                                                if (dtDHD.Rows.Count > 0)
                                                {
                                                    sDHoaDonId = sDHoaDonId + dtDHD.Rows[0]["DHOADONID"].ToString() + ",";
                                                    sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7 ,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), dtDHD.Rows[0]["DHOADONID"].ToString());
                                                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                                }
                                            }
                                            else
                                            {
                                                iTrangThai = -7;
                                                sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7 ,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                                SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                                sDHoaDonId = sDanhSachID + ",";
                                            }
                                        }
                                        // All-failed check: -7 is returned only when every invoice
                                        // ID in the message appears in the failed list. Example:
                                        // sDanhSachID "5,6" with failed list "5" keeps 7, while failed list
                                        // "5,6" gives -7.
                                        if (sDHoaDonId.Length > 1)
                                        {
                                            /// nếu có 2 tôkhai, 1 cái lỗi => return -7, 1 cái thành công => return 7
                                            string[] DSIDLoi = sDHoaDonId.Substring(0, sDHoaDonId.Length - 1).Split(',');
                                            string[] DSIDGui = sDanhSachID.Split(',');
                                            bool bKiemTra = true;
                                            for (int i1 = 0; i1 < DSIDGui.Length; i1++)
                                            {
                                                bool bCoLoi = false;
                                                for (int j = 0; j < DSIDLoi.Length; j++)
                                                    if (DSIDGui[i1] == DSIDLoi[j])
                                                    {
                                                        bCoLoi = true;
                                                        break;
                                                    }
                                                if (bCoLoi == false)
                                                {
                                                    bKiemTra = false;
                                                    break;
                                                }
                                            }
                                            if (bKiemTra == true)
                                                iTrangThai = -7;
                                        }
                                    }
                                }
                                else if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop)
                                {
                                    // Summary tables give 7 with shared result 7, switched to -7
                                    // for LTBao 4.
                                    iTrangThai = 7;
                                    iKetQuaTraVe = 7;
                                    sSQL1 = "";
                                    _iKetQuaThongBaoBangTH = 7;
                                    if (iLoaiTD == 4) /// th tb loi
                                    {
                                        _iKetQuaThongBaoBangTH = -7;
                                        string sThongBao2 = "";
                                        // Only the first BTHop is read. General errors build the
                                        // text only; per-invoice errors in DSLHDon set those
                                        // invoices to -7.
                                        XmlNode xNodeLoi = xNode.SelectSingleNode("DLTBao/LBTHKXDau/DSBTHop/BTHop");
                                        if (xNodeLoi.SelectSingleNode("DSLDTTChung") != null)
                                        {
                                            foreach (XmlNode xNodeLoiBTH in xNodeLoi.SelectSingleNode("DSLDTTChung").ChildNodes)
                                            {
                                                sThongBao2 = sThongBao2 + xNodeLoiBTH.SelectSingleNode("MTLoi").InnerText + "-" + xNodeLoiBTH.SelectSingleNode("HDXLy").InnerText;
                                            }
                                            sThongBao = sThongBao2;
                                        }
                                        if (xNodeLoi.SelectSingleNode("DSLHDon") != null)
                                        {
                                            foreach (XmlNode xNodeHD in xNodeLoi.SelectSingleNode("DSLHDon").ChildNodes)
                                            {
                                                sThongBao2 = "";
                                                foreach (XmlNode xNodeLoiBTH in xNodeHD.SelectSingleNode("DSLDo").ChildNodes)
                                                {
                                                    sThongBao2 = sThongBao2 + (xNodeLoiBTH.SelectSingleNode("MTLoi") != null ? xNodeLoiBTH.SelectSingleNode("MTLoi").InnerText : "") + "-" + (xNodeLoiBTH.SelectSingleNode("HDXLy") != null ? xNodeLoiBTH.SelectSingleNode("HDXLy").InnerText : "");
                                                }
                                                sThongBao = sThongBao2;
                                                string sSQLx = String.Format(" SELECT DHOADONID from DHOADON WHERE  MAU_SO='{0}' AND KY_HIEU='{1}' AND SO_HOA_DON='{2}' and BEN_BAN_MA_DV=@BEN_BAN_MA_DV", ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHMSHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("SHDon").InnerText));
                                                DataTable dtDHD = SqlHelper.ExecuteDataset(tran, CommandType.Text, sSQLx, new SqlParameter("@BEN_BAN_MA_DV", MaSoThue)).Tables[0];
                                                if (dtDHD.Rows.Count > 0)
                                                {
                                                    sDHoaDonId = sDHoaDonId + dtDHD.Rows[0]["DHOADONID"].ToString() + ",";
                                                    sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7 ,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao2), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), dtDHD.Rows[0]["DHOADONID"].ToString());
                                                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            iTrangThai = -7;
                                            _iKetQuaThongBaoBangTH = -7;
                                            // With no DSLHDon every ID counts as failed, so the
                                            // bulk update below does not run for this summary
                                            // table.
                                            sDHoaDonId = sDanhSachID;
                                            sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7 ,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao2), objNoiDung.ThongDiep[iI].NgayNhan.ToString("yyyy-MM-dd HH:mm:ss"), sDHoaDonId);
                                            SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                            sDHoaDonId += ",";
                                        }

                                    }

                                }
                                else if (LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                                {
                                    iTrangThai = 7;
                                    // For cash-register LTBao 7 the result is -7. An MTLoi with
                                    // more than three parts separated by ";" is read as form,
                                    // symbol and number; e.g. "A;B;C;D" gives MauSo A, KyHieu B
                                    // and SoHoaDon C, and that invoice alone gets its text. With
                                    // no such entry every invoice gets -7.
                                    if (iLoaiTD == 7)
                                    {
                                        iTrangThai = -7;
                                        bool bKhongCoDL = true;
                                        List<MTT_DataMining> lstData = new List<MTT_DataMining>();
                                        // duyet het ds loi
                                        foreach (XmlNode xNodeLoi in xNode.SelectSingleNode("DLTBao/LHDMTTien/DSLDo").ChildNodes)
                                        {
                                            // lay ra mo ta loi
                                            string sMTLoi  =  xNodeLoi.SelectSingleNode("MTLoi") != null ? xNodeLoi.SelectSingleNode("MTLoi").InnerText : "";
                                            string sHDXLy = xNodeLoi.SelectSingleNode("HDXLy") != null ? xNodeLoi.SelectSingleNode("HDXLy").InnerText : "";
                                            sThongBao = sThongBao + sMTLoi + "-" + sHDXLy;

                                            string[] sInfoHD = sMTLoi.Split(';');
                                            if (sInfoHD.Length > 3)
                                            {
                                                lstData.Add(new MTT_DataMining() { MauSo = sInfoHD[0], KyHieu = sInfoHD[1], SoHoaDon = sInfoHD[2], MoTaLoi = sMTLoi });
                                                bKhongCoDL = false;
                                            }
                                        }
                                        if (bKhongCoDL)
                                        {
                                            // thông điệp -7
                                            sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN =-7,THONG_BAO_TRUYEN_NHAN=N'{0}',THOI_GIAN_TRUYEN_NHAN ='{1}' where DHOADONID in ({2})", ChuanHoaChuoiSQL(sThongBao), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID);
                                            SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                        }
                                        else
                                        {
                                            //DETAIL
                                            foreach (MTT_DataMining objData in lstData)
                                            {
                                                // Each update is also limited to the message's IDs
                                                // and the unit, so a matching invoice from elsewhere
                                                // is untouched.
                                                sSQL1 = "UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN=-7,"
                                                        + "THONG_BAO_TRUYEN_NHAN=N'" + ChuanHoaChuoiSQL(objData.MoTaLoi) + "',"
                                                        + "THOI_GIAN_TRUYEN_NHAN ='" + dNgayTao.ToString("yyyy-MM-dd HH:mm:ss") + "' where DHOADONID in (" + sDanhSachID + ") and BEN_BAN_MA_DV='" + ChuanHoaChuoiSQL(MaSoThue) + "'"
                                                        + " and MAU_SO='" + ChuanHoaChuoiSQL(objData.MauSo) + "' and KY_HIEU='" + ChuanHoaChuoiSQL(objData.KyHieu) + "' and SO_HOA_DON='" + ChuanHoaChuoiSQL(objData.SoHoaDon) + "'";
                                                SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 103)
                            {
                                /* ?ã ???c ti?p nh?n*/
                                iTrangThai = 9;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_CHAP_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_CHAP_NHAN"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                sSQLNghiepVu = String.Format("SELECT * FROM DDKSD_VOI_CQTHUE where DDKSD_VOI_CQTHUEID in( {0}) and MA_DV='{1}'", sDanhSachID, ChuanHoaChuoiSQL(MaSoThue));
                                DataSet dtTKhai = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DDKSD_VOI_CQTHUE");
                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/TBao");
                                dtTKhai.Tables[0].Rows[0]["NOI_DUNG_XML_THUE_CHAP_NHAN"] = xNode.OuterXml;
                                dtTKhai.Tables[0].Rows[0]["SO_THONG_BAO_THUE_CHAP_NHAN"] = xNode.SelectSingleNode("STBao/So").InnerText;
                                dtTKhai.Tables[0].Rows[0]["NGAY_THONG_BAO_THUE_CHAP_NHAN"] = Convert.ToDateTime(xNode.SelectSingleNode("STBao/NTBao").InnerText);
                                int IsHanhThuc = Common.CheckNullInt( xNode.SelectSingleNode("DLTBao/TTXNCQT").InnerText);
                                dtTKhai.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                    
                                if (IsHanhThuc != 1)
                                {
                                    iTrangThai = -9;
                                        if (TDNhanOut.DanhSachLoi == null)
                                            TDNhanOut.DanhSachLoi = new List<clsThongTinLoi>();
                                        clsThongTinLoi objLoiChung = new clsThongTinLoi();
                                        objLoiChung.MaThongDiep = sMaThongDiep;
                                        objLoiChung.Chitiet = new List<clsChiTietLoi>();
                                        foreach (XmlNode xNodeLoi in xNode.SelectSingleNode("DLTBao/DSLDKCNhan").ChildNodes)
                                    {
                                        clsChiTietLoi objChiTietLoi = new clsChiTietLoi();
                                        objChiTietLoi.MaLoi = xNodeLoi.SelectSingleNode("MLoi") != null ? xNodeLoi.SelectSingleNode("MLoi").InnerText : "";
                                        objChiTietLoi.MoTa = xNodeLoi.SelectSingleNode("MTa") != null ? xNodeLoi.SelectSingleNode("MTa").InnerText : "";
                                        objLoiChung.Chitiet.Add(objChiTietLoi);
                                        sThongBao = sThongBao + objChiTietLoi.MoTa + "-";
                                    }
                                    dtTKhai.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                    dtTKhai.Tables[0].Rows[0]["THONG_BAO_TRUYEN_NHAN"] = sThongBao;
                                }
                                else
                                {
                                    // On acceptance, a code in MCCQT replaces MA_CQT on every
                                    // SDONVI_MA_CQT_MTT row of the unit, or a new row is added
                                    // with the last two digits of the current year.
                                    if (xNode.SelectSingleNode("DLTBao/MCCQT") != null)
                                    {
                                        /*Add m? CQT c?p cho doanh nghi?p*/
                                        string SoMaCQT = xNode.SelectSingleNode("DLTBao/MCCQT").InnerText;
                                        string sSQLCQT = string.Format("SELECT * FROM SDONVI_MA_CQT_MTT where MA_DV='{0}'", ChuanHoaChuoiSQL(MaSoThue));
                                        DataSet dsCQT = SqlHelper.ExecuteDataset(tran, sSQLCQT, "SDONVI_MA_CQT_MTT");
                                        if (dsCQT.Tables[0].Rows.Count > 0)
                                        {
                                            for (int i = 0; i < dsCQT.Tables[0].Rows.Count; i++)
                                                dsCQT.Tables[0].Rows[i]["MA_CQT"] = SoMaCQT;
                                        }
                                        else
                                        {
                                            DataRow dr1CQT = dsCQT.Tables[0].Rows.Add();
                                            dr1CQT["MA_DV"] = MaSoThue;
                                            dr1CQT["NAM_PHAT_HANH"] = DateTime.Now.Year.ToString().Substring(2, 2);
                                            dr1CQT["MA_CQT"] = SoMaCQT;
                                        }
                                        SqlHelper.UpdateDataSet(sSQLCQT, "SDONVI_MA_CQT_MTT", dsCQT, tran);
                                    }
                                    // Contact details from the accepted declaration are copied to
                                    // SDONVI and DPHATHANH_KHOITAO in one batch.
                                    string sqlDN = string.Format("update SDONVI set DIA_CHI = ds.DIA_CHI_LIEN_HE,TEN_DV= ds.TEN_NNT,EMAIL= ds.DIA_CHI_THU_DIEN_TU,NGUOI_LIEN_HE= ds.NGUOI_LIEN_HE, DIEN_THOAI = ds.DIEN_THOAI_LIEN_HE "
                                    + "from DDKSD_VOI_CQTHUE as ds where SDONVI.MA_DV = ds.MA_DV and ds.DDKSD_VOI_CQTHUEID in ({0})"
                                    + "\r\n;update DPHATHANH_KHOITAO set DIA_CHI = ds.DIA_CHI_LIEN_HE, TEN_DV = ds.TEN_NNT, DIEN_THOAI = ds.DIEN_THOAI_LIEN_HE"
                                    + " from DDKSD_VOI_CQTHUE as ds where DPHATHANH_KHOITAO.MA_DV = ds.MA_DV and ds.DDKSD_VOI_CQTHUEID in ({0})", sDanhSachID);
                                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sqlDN);
                                }
                                SqlHelper.UpdateDataSet(sSQLNghiepVu, "DDKSD_VOI_CQTHUE", dtTKhai, tran);
                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 202)
                            {
                                /* Thông báo ?ã ???c ti?p nh?n*/
                                iTrangThai = 9;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_CHAP_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_CHAP_NHAN"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/HDon");
                                //Luu barcode
                                string sGuidHoaDon = "";
                                DateTime dNgayHoaDon = DateTime.Now;
                                // Barcode and QR images are built only when enabled both overall
                                // and for this unit.
                                if(SuDungBarcode > 0)
                                {
                                    string sMaLoi = "";
                                    if (KiemTra_CauHinh_XuLy(EnumLoai_CauHinh.BarCode, MaSoThue, ref sMaLoi) > 0)
                                    {
                                        XmlNode xNodeTTKhac = xNode.SelectSingleNode("DLHDon/TTKhac");
                                        if (xNodeTTKhac != null)
                                        {
                                            XmlNode xNodeBarQr = null;
                                            // Each TTKhac item whose TTruong contains BARCODE or
                                            // QRCODE adds one image per non-empty DLieu child,
                                            // named like that child, under one QRBARCODE_IMAGE
                                            // appended to HDon. TaoXMLGui strips that element
                                            // before any resend. A failed image rolls back and
                                            // returns 0.
                                            foreach (XmlNode xNodeTTin in xNodeTTKhac.ChildNodes)
                                            {
                                                //Nếu có chứa phần tử xử lý barcode
                                                if (xNodeTTin.SelectSingleNode("TTruong").InnerText.ToUpper().IndexOf("BARCODE") >= 0)
                                                {
                                                    if (xNodeBarQr == null)
                                                        xNodeBarQr = xDoc.CreateElement("QRBARCODE_IMAGE");
                                                    foreach (XmlNode xNodeTTQr in xNodeTTin.SelectSingleNode("DLieu").ChildNodes)
                                                    {
                                                        if (!string.IsNullOrEmpty(xNodeTTQr.InnerText))
                                                        {
                                                            XmlNode xNodeBar = xDoc.CreateElement(xNodeTTQr.Name);
                                                            string sMaLoiB = "";
                                                            xNodeBar.InnerText = clsBarQRCode.GenBarcode(xNodeTTQr.InnerText, ref sMaLoiB);
                                                            if (string.IsNullOrEmpty(xNodeBar.InnerText))
                                                            {
                                                                sError = sMaLoiB + "_LayVaCapNhatThongDiep_BarQr";
                                                                tran.Rollback("TRAN_LAY_KQ_TD");
                                                                return 0;
                                                            }
                                                            else
                                                                xNodeBarQr.AppendChild(xNodeBar);
                                                        }
                                                    }
                                                }
                                                if (xNodeTTin.SelectSingleNode("TTruong").InnerText.ToUpper().IndexOf("QRCODE") >= 0)
                                                {
                                                    if (xNodeBarQr == null)
                                                        xNodeBarQr = xDoc.CreateElement("QRBARCODE_IMAGE");
                                                    foreach (XmlNode xNodeTTQr in xNodeTTin.SelectSingleNode("DLieu").ChildNodes)
                                                    {
                                                        if (!string.IsNullOrEmpty(xNodeTTQr.InnerText))
                                                        {
                                                            XmlNode xNodeBar = xDoc.CreateElement(xNodeTTQr.Name);
                                                            string sMaLoiQr = "";
                                                            xNodeBar.InnerText = clsBarQRCode.GenQRCode(xNodeTTQr.InnerText, ref sMaLoiQr);
                                                            if (string.IsNullOrEmpty(xNodeBar.InnerText))
                                                            {
                                                                sError = sMaLoiQr + "_LayVaCapNhatThongDiep_BarQr";
                                                                tran.Rollback("TRAN_LAY_KQ_TD");
                                                                return 0;
                                                            }
                                                            else
                                                                xNodeBarQr.AppendChild(xNodeBar);
                                                        }
                                                    }
                                                }
                                            }
                                            if (xNodeBarQr != null)
                                                xNode.AppendChild(xNodeBarQr);
                                        }
                                    }
                                }
                                // Version 2 keeps invoices in DHOADON and DHOADON_DIENTU_FILE,
                                // version 1 in DHOADON and DHOADON_DIEN_TU. Both read only the
                                // first row, so the message holds one invoice.
                                if (iPhienBan == 2)
                                {
                                    sSQLNghiepVu = String.Format("SELECT * FROM DHOADON WHERE DHOADONID in ({0}) ", sDanhSachID);
                                    DataSet ds1 = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DHOADON");
                                    sGuidHoaDon = ds1.Tables[0].Rows[0]["GUID_DHOADON"].ToString();
                                    dNgayHoaDon = Convert.ToDateTime(ds1.Tables[0].Rows[0]["NGAY_HOA_DON"]);
                                    ds1.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                    ds1.Tables[0].Rows[0]["THONG_BAO_TRUYEN_NHAN"] = "";
                                    ds1.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = 9;
                                    ds1.Tables[0].Rows[0]["THOI_GIAN_TRUYEN_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                    // When the XML is stored, the invoice is marked signed with
                                    // status 3. Otherwise the GUID becomes the file GUID, and the
                                    // XML goes back to the caller in DanhSachXMLCapMa.
                                    if (iKhongLuuXMLHoaDon == 0)
                                    {
                                        ds1.Tables[0].Rows[0]["IS_BEN_BAN_KY_SO"] = 1;
                                        ds1.Tables[0].Rows[0]["TRANG_THAI_HOA_DON"] = 3;
                                    }
                                    else
                                    {
                                        ds1.Tables[0].Rows[0]["SELLER_IS_SIGN"] = 1;
                                        ds1.Tables[0].Rows[0]["GUID_FILE"] = ds1.Tables[0].Rows[0]["GUID_DHOADON"];
                                    }
                                    // The issued code is stored in SO_XAC_THUC and returned to the
                                    // caller.
                                    ds1.Tables[0].Rows[0]["SO_XAC_THUC"] = xNode.SelectSingleNode("MCCQT").InnerText;
                                    TDNhanOut.MaCQTCap = xNode.SelectSingleNode("MCCQT").InnerText;

                                    SqlHelper.UpdateDataSet(sSQLNghiepVu, "DHOADON", ds1, tran);
                                    // An invoice that adjusts or replaces another updates the
                                    // original. TRANG_THAI_DIEU_CHINH 3 gives the original 2 and
                                    // TRANG_THAI -2; 5 gives 4 and 0; any other value gives 1 and
                                    // 0.
                                    if (Common.CheckNullNumberD(ds1.Tables[0].Rows[0]["DHOADONID_GOC"]) > 0)
                                    {
                                        int iTrangThaiDC = Common.CheckNullInt(ds1.Tables[0].Rows[0]["TRANG_THAI_DIEU_CHINH"]);
                                        int iTrangThaiHD1 = 0, iTrangThaiDCGoc = 1;
                                        if (iTrangThaiDC == 3)
                                        {
                                            iTrangThaiDCGoc = 2;
                                            iTrangThaiHD1 = -2;
                                        }
                                        if (iTrangThaiDC == 5)
                                            iTrangThaiDCGoc = 4;
                                        string sSQLDCGoc = string.Format("UPDATE DHOADON set TRANG_THAI_DIEU_CHINH ={0},TRANG_THAI={1} where DHOADONID={2}", iTrangThaiDCGoc,iTrangThaiHD1, ds1.Tables[0].Rows[0]["DHOADONID_GOC"]);
                                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQLDCGoc);
                                    }
                                    // The compressed HDon is written to the file table, and a
                                    // missing file row is created.
                                    if (iKhongLuuXMLHoaDon == 0)
                                    {
                                        sSQLNghiepVu = String.Format("SELECT * FROM DHOADON_DIENTU_FILE WHERE DHOADONID in ({0} )", sDanhSachID);
                                        ds1 = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DHOADON_DIENTU_FILE");
                                        if (ds1.Tables[0].Rows.Count == 0)
                                            ds1.Tables[0].Rows.Add();
                                        // A new file row takes the ID list as its key. This works
                                        // because sDanhSachID holds a single ID here.
                                        ds1.Tables[0].Rows[0]["DHOADONID"] = sDanhSachID;
                                        ds1.Tables[0].Rows[0]["NOI_DUNG"] = CommonFunction.ConvertCompress(xNode.OuterXml);
                                        SqlHelper.UpdateDataSet(sSQLNghiepVu, "DHOADON_DIENTU_FILE", ds1, tran);

                                    }
                                }
                                else if (iPhienBan == 1)
                                {
                                    sSQLNghiepVu = String.Format("SELECT * FROM DHOADON WHERE DHOADONID in ({0}) ", sDanhSachID);
                                    DataSet ds1 = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DHOADON");
                                    sGuidHoaDon = ds1.Tables[0].Rows[0]["GUID_DHOADON"].ToString();
                                    dNgayHoaDon = Convert.ToDateTime(ds1.Tables[0].Rows[0]["NGAY_HOA_DON"]);
                                    ds1.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = iTrangThai;
                                    ds1.Tables[0].Rows[0]["THONG_BAO_TRUYEN_NHAN"] = "";
                                    ds1.Tables[0].Rows[0]["THOI_GIAN_TRUYEN_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                    ds1.Tables[0].Rows[0]["SELLER_IS_SIGN"] = 1;
                                    /// nếu phát hành xong chỉ lấy mã: status =1(xong sau 121), ntn (đã ký), chờ mã(2 đặt sau 121);
                                    ds1.Tables[0].Rows[0]["TRANG_THAI_TRUYEN_NHAN"] = 9;
                                    SqlHelper.UpdateDataSet(sSQLNghiepVu, "DHOADON", ds1, tran);
                                    sSQLNghiepVu = String.Format("SELECT * FROM DHOADON_DIEN_TU WHERE DHOADONID in ({0}) ", sDanhSachID);
                                    ds1 = SqlHelper.ExecuteDataset(tran, sSQLNghiepVu, "DHOADON_DIEN_TU");
                                    ds1.Tables[0].Rows[0]["SO_XAC_THUC"] = xNode.SelectSingleNode("MCCQT").InnerText;
                                    TDNhanOut.MaCQTCap = xNode.SelectSingleNode("MCCQT").InnerText;
                                    // Same original-invoice rule as version 2, written to
                                    // DHOADON_DIEN_TU and DHOADON in one batch.
                                    if (Common.CheckNullNumberD(ds1.Tables[0].Rows[0]["DHOADONID_GOC"]) > 0)
                                    {
                                        int iTrangThaiDC = Common.CheckNullInt(ds1.Tables[0].Rows[0]["TRANG_THAI_DIEU_CHINH"]);
                                        int iTrangThaiHD1 = 0, iTrangThaiDCGoc = 1;
                                        if (iTrangThaiDC == 3)
                                        {
                                            iTrangThaiDCGoc = 2;
                                            iTrangThaiHD1 = -2;
                                        }
                                        if (iTrangThaiDC == 5)
                                            iTrangThaiDCGoc = 4;
                                        string sSQLDCGoc = string.Format("UPDATE DHOADON_DIEN_TU set TRANG_THAI_DIEU_CHINH ={0} where DHOADONID={1}; update dhoadon set TRANG_THAI ={2} where DHOADONID={1};", iTrangThaiDCGoc, ds1.Tables[0].Rows[0]["DHOADONID_GOC"], iTrangThaiHD1);
                                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQLDCGoc);
                                    }
                                    // Version 1 stores the HDon text uncompressed.
                                    ds1.Tables[0].Rows[0]["NOI_DUNG"] = xNode.OuterXml;
                                    SqlHelper.UpdateDataSet(sSQLNghiepVu, "DHOADON_DIEN_TU", ds1, tran);
                                }
                                // The IDs are reported so LayKetQuaThongDiep can pass them to the
                                // post-code hook.
                                if (TDNhanOut.DanhSachIDThanhCong == null)
                                    TDNhanOut.DanhSachIDThanhCong = new List<decimal>();
                                for (int i1 = 0; i1 < DSNghiepVuID.Count; i1++)
                                    TDNhanOut.DanhSachIDThanhCong.Add(DSNghiepVuID[i1]);
                                TDNhanOut.XmlDuLieu = xNode.OuterXml;
                                if (iKhongLuuXMLHoaDon > 0)
                                {
                                    if (TDNhanOut.DanhSachXMLCapMa == null)
                                        TDNhanOut.DanhSachXMLCapMa = new List<clsCapMaThanhCong>();
                                    clsCapMaThanhCong objXMLCap = new clsCapMaThanhCong();
                                    objXMLCap.DhoadonID = DSNghiepVuID[0];
                                    objXMLCap.GuidHoadon = sGuidHoaDon;
                                    objXMLCap.XmlDuLieu = xNode.OuterXml;
                                    objXMLCap.NgayHoaDon = dNgayHoaDon;
                                    TDNhanOut.DanhSachXMLCapMa.Add(objXMLCap);
                                }

                            }
                            else if (objNoiDung.ThongDiep[iI].MLTDiep == 301)
                            {
                                /*Thông báo ?ã ???c ti?p nh?n*/
                                iTrangThai = 9;
                                iTrangThaiHD = 9;
                                iKetQuaTraVe = 9;
                                _iKetQuaThongBaoSS = 9;
                                ds.Tables[0].Rows[0]["THOI_GIAN_PH_THUE_CHAP_NHAN"] = objNoiDung.ThongDiep[iI].NgayNhan;
                                ds.Tables[0].Rows[0]["NOI_DUNG_PH_THUE_CHAP_NHAN"] = clsLZ4.NenDuLieu(Encoding.UTF8.GetBytes(objNoiDung.ThongDiep[iI].XmlData));
                                XmlNode xNode = xDoc.SelectSingleNode("TDiep/DLieu/TBao");
                                sSoThongBaoSS = xNode.SelectSingleNode("STBao/So").InnerText;
                                sNgayThongSS = xNode.SelectSingleNode("STBao/NTBao").InnerText;
                                _sMaGDDTThongBaoSS = xNode.SelectSingleNode("DLTBao/MGDDTu").InnerText;
                                _sNgayThongBaoSS = sNgayThongSS;
                                _sSoThongBaoSS = sSoThongBaoSS;
                                XmlNode xNodeLoi = xNode.SelectSingleNode("DSLDKTNhan");
                                // A DSLDKTNhan at message level rejects every listed invoice with
                                // -9 and the combined reasons.
                                if (xNodeLoi != null)
                                {
                                    iTrangThai = -9;
                                    _iKetQuaThongBaoSS = -9;
                                    string sThongBao1 = xNodeLoi.SelectSingleNode("LDo/MTLoi") != null ? xNodeLoi.SelectSingleNode("LDo/MTLoi").InnerText : "" ;
                                    sThongBao1 = sThongBao1 + "-" + (xNodeLoi.SelectSingleNode("LDo/HDXLy") != null ? xNodeLoi.SelectSingleNode("LDo/HDXLy").InnerText: "");
                                    foreach (XmlNode xNodeHD in xNode.SelectSingleNode("DLTBao/DSHDon").ChildNodes)
                                    {
                                        foreach (XmlNode xNodeLoiBTH in xNodeHD.SelectSingleNode("DSLDKTNhan").ChildNodes)
                                        {
                                            sThongBao1 = sThongBao1 + xNodeLoiBTH.SelectSingleNode("MTa").InnerText;
                                        }
                                        sThongBao = sThongBao1;
                                        string sSQLx = String.Format(" SELECT DHOADONID from DHOADON WHERE  MAU_SO='{0}' AND KY_HIEU='{1}' AND SO_HOA_DON='{2}' and BEN_BAN_MA_DV=@BEN_BAN_MA_DV", ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHMSHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("KHHDon").InnerText), ChuanHoaChuoiSQL(xNodeHD.SelectSingleNode("SHDon").InnerText));
                                        DataTable dtDHD = SqlHelper.ExecuteDataset(tran, CommandType.Text, sSQLx, new SqlParameter("@BEN_BAN_MA_DV", MaSoThue)).Tables[0];
                                        if (dtDHD.Rows.Count > 0)
                                        {
                                            sDHoaDonId = sDHoaDonId + dtDHD.Rows[0]["DHOADONID"].ToString() + ",";
                                            sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT =-9 ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{0}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{1}',SO_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{2}',NGAY_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{3}' where DHOADONID in ({4})", ChuanHoaChuoiSQL(sThongBao1), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), ChuanHoaChuoiSQL(sSoThongBaoSS), ChuanHoaChuoiSQL(sNgayThongSS), dtDHD.Rows[0]["DHOADONID"].ToString());
                                            SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);

                                        }
                                    }
                                }
                                else
                                {
                                    XmlNode xNodeHD = xNode.SelectSingleNode("DLTBao/DSHDon");
                                    if (xNodeHD != null)
                                    {
                                        foreach (XmlNode xNodeKQ in xNodeHD.ChildNodes)
                                        {
                                            // Otherwise each invoice with TTTNCCQT 2 gets -9 with
                                            // its own reasons.
                                            int iKetQua = Common.CheckNullInt(xNodeKQ.SelectSingleNode("TTTNCCQT").InnerText);  /*2: Không tiep nhan, 1: tiep nhan, 3: chuyen tu trung gian sang*/
                                            if (iKetQua == 2)
                                            {
                                                _iKetQuaThongBaoSS = -9;
                                                iTrangThai = -9;
                                                string sThongBao1 = "";
                                                if (xNodeKQ.SelectSingleNode("DSLDKTNhan") != null)
                                                {
                                                     foreach (XmlNode xNodeLoiBTH in xNodeKQ.SelectSingleNode("DSLDKTNhan").ChildNodes)
                                                    {
                                                        sThongBao1 = sThongBao1 + xNodeLoiBTH.SelectSingleNode("MTa").InnerText;
                                                    }
                                                    sThongBao = sThongBao1;
                                                }
                                                string sSQLx = String.Format(" SELECT DHOADONID from DHOADON WHERE  MAU_SO='{0}' AND KY_HIEU='{1}' AND SO_HOA_DON='{2}' and BEN_BAN_MA_DV='{3}'", ChuanHoaChuoiSQL(xNodeKQ.SelectSingleNode("KHMSHDon").InnerText), ChuanHoaChuoiSQL(xNodeKQ.SelectSingleNode("KHHDon").InnerText), ChuanHoaChuoiSQL(xNodeKQ.SelectSingleNode("SHDon").InnerText), ChuanHoaChuoiSQL(MaSoThue));
                                                DataTable dtDHD = SqlHelper.ExecuteDataset(tran, CommandType.Text, sSQLx).Tables[0];
                                                if (dtDHD.Rows.Count > 0)
                                                {
                                                    sDHoaDonId = sDHoaDonId + dtDHD.Rows[0]["DHOADONID"].ToString() + ",";
                                                    sSQL1 = String.Format("UPDATE DHOADON set TRANG_THAI_TRUYEN_NHAN_SAI_SOT =-9 ,THONG_BAO_TRUYEN_NHAN_SAI_SOT=N'{0}',THOI_GIAN_TRUYEN_NHAN_SAI_SOT ='{1}',SO_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{2}',NGAY_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{3}' where DHOADONID in ({4})", ChuanHoaChuoiSQL(sThongBao1), dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), ChuanHoaChuoiSQL(sSoThongBaoSS), ChuanHoaChuoiSQL(sNgayThongSS), dtDHD.Rows[0]["DHOADONID"].ToString());
                                                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL1);
                                                }
                                            }
                                        }
                                        // Same all-failed rule as the batch branch: -9 only when
                                        // every sent ID is in the failed list.
                                        if (sDHoaDonId.Length > 1)
                                        {
                                            /// nếu có 2 tôkhai, 1 cái lỗi => return -7, 1 cái thành công => return 7
                                            string[] DSIDLoi = sDHoaDonId.Substring(0, sDHoaDonId.Length - 1).Split(',');
                                            string[] DSIDGui = sDanhSachID.Split(',');
                                            bool bKiemTra = true;
                                            for (int i1 = 0; i1 < DSIDGui.Length; i1++)
                                            {
                                                bool bCoLoi = false;
                                                for (int j = 0; j < DSIDLoi.Length; j++)
                                                    if (DSIDGui[i1] == DSIDLoi[j])
                                                    {
                                                        bCoLoi = true;
                                                        break;
                                                    }
                                                if (bCoLoi == false)
                                                {
                                                    bKiemTra = false;
                                                    break;
                                                }
                                            }
                                            if (bKiemTra == true)
                                                iTrangThai = -9;
                                        }
                                    }
                                }
                            }
                        }
                        // The message row gets the last status and text.
                        ds.Tables[0].Rows[0]["TRANG_THAI_PHAN_HOI"] = iTrangThai;
                        ds.Tables[0].Rows[0]["THONG_BAO_PHAN_HOI"] = sThongBao;

                        // Saved inside the transaction together with the record updates.
                        SqlHelper.UpdateDataSet(sSQL, "TRUYEN_NHAN_THONG_BAO_GUI", ds, tran);
                        sSQL = "";
                        string sMA_DIEU_KIEN = "";
                        // Trims the trailing comma and excludes the failed IDs from the bulk
                        // update.
                        if (sDHoaDonId != "")
                        {
                            sDHoaDonId = sDHoaDonId.Substring(0, sDHoaDonId.Length - 1);
                            sMA_DIEU_KIEN  = String.Format(" AND DHOADONID not in({0})", sDHoaDonId);
                        }
                        // For batches and cash-register invoices, every other record takes the
                        // message status with the text cleared.
                        if (LoaiThongDiep == EnumLoaiThongDiep.ChuyenDuLieuDHKhongMa || LoaiThongDiep == EnumLoaiThongDiep.GuiHoaDon_MayTinhTien)
                            sSQL = String.Format("UPDATE DHOADON SET TRANG_THAI_TRUYEN_NHAN ={0},THOI_GIAN_TRUYEN_NHAN='{1}',THONG_BAO_TRUYEN_NHAN ='' where DHOADONID in({2}) {3} ", iTrangThai, dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, sMA_DIEU_KIEN);
                        else if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop && sDanhSachID != sDHoaDonId) // trường hợp đều gửi thành cống
                            sSQL = String.Format("UPDATE DHOADON SET TRANG_THAI_TRUYEN_NHAN ={0},THOI_GIAN_TRUYEN_NHAN='{1}',THONG_BAO_TRUYEN_NHAN='' where DHOADONID in({2}) {3} ", iTrangThai, dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, sMA_DIEU_KIEN);
                        else if (LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                        {
                            sSQL = String.Format("UPDATE DHOADON SET TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={0},THONG_BAO_TRUYEN_NHAN_SAI_SOT='',THOI_GIAN_TRUYEN_NHAN_SAI_SOT='{1}' where DHOADONID in({2}) {3} ", iTrangThaiHD, dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), sDanhSachID, sMA_DIEU_KIEN);
                            if (sSoThongBaoSS != "")
                                sSQL = String.Format("UPDATE DHOADON SET TRANG_THAI_TRUYEN_NHAN_SAI_SOT ={0},THONG_BAO_TRUYEN_NHAN_SAI_SOT='',THOI_GIAN_TRUYEN_NHAN_SAI_SOT='{1}',SO_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{2}',NGAY_THONG_BAO_TRUYEN_NHAN_SAI_SOT='{3}' where DHOADONID in({4}) {5} ", iTrangThaiHD, dNgayTao.ToString("yyyy-MM-dd HH:mm:ss"), ChuanHoaChuoiSQL(sSoThongBaoSS), ChuanHoaChuoiSQL(sNgayThongSS), sDanhSachID, sMA_DIEU_KIEN);
                        }
                        // Declarations and code-issuing invoices were fully handled above, so no
                        // bulk statement is built for them.
                        if (sSQL != "")
                            SqlHelper.ExecuteNonQuery(tran, CommandType.Text, sSQL);
                        
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        sError = ex.Message + "_LayVaCapNhatThongDiep";
                        iKetQuaTraVe = 0;
                        // Any exception undoes every change made for this response, and the method
                        // returns 0.
                        tran.Rollback("TRAN_LAY_KQ_TD");
                    }
                }
            }
            catch (Exception ex) { sError = ex.Message + "_LayVaCapNhatThongDiep"; iKetQuaTraVe = 0; }
            return iKetQuaTraVe;
        }
        public static int LayPhanHoiTVAN(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue,string sMaThongDiep, ref string error, ref clsDanhSachThongDiepTraVe objNoiDung,ref int TrangThaiVAN)
        {
            // Asks TVAN for the responses to one message code. Returns 1 with the parsed list and
            // 0 when the service fails without text. It returns -1 when the service fails with
            // text, the list cannot be read or a call throws.
            try
            {
                // 1 is the status written back when nothing better is known.
                TrangThaiVAN = 1;//truong hợp giữ nguyên trạng thái
                Service objSrv = new Service(sUrl);
                //Xu ly proxy
                if (Proxy_Loai > 0)
                {
                    if (Proxy_Loai == 1)
                    {
                        WebProxy objProxy = new WebProxy(Proxy_IP, Proxy_Port);
                        if (Proxy_Username != "")
                        {
                            objProxy.Credentials = new NetworkCredential(Proxy_Username, Proxy_Pasword, Proxy_Domain);
                        }
                        objSrv.Proxy = objProxy;
                    }
                    else
                    {
                        IWebProxy objProxy = WebRequest.GetSystemWebProxy();
                        objProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        objSrv.Proxy = objProxy;
                    }
                }
                ServicePointManager.ServerCertificateValidationCallback = ((sender, cert, chain, sslErrors) => { return sslErrors == System.Net.Security.SslPolicyErrors.None; });
                EnvelopeAuthorize objSTT = new EnvelopeAuthorize();
                if (TaiKhoan_MST == 1)
                    objSTT.UserName = MaSoThue;
                else
                    objSTT.UserName = TVANT_Username;
                objSTT.Password = TVANT_Password;
                objSTT.UserNameNCC = NhaCungCap;
                objSTT.PasswordNCC = NhaCungCap_Pas;
                objSTT.AppSendCode = TenPhanMem;
                objSrv.EnvelopeAuthorizeValue = objSTT;
                // The request is made by message code alone; the service returns every response it
                // holds for that code.
                MsgResult rMsgReceive = objSrv.RequestMessage(sMaThongDiep);                
                if (rMsgReceive.Success == true)
                {
                    // Responses arrive LZ4-compressed and are decompressed before UTF-8 decoding.
                    byte[] bThongDiep = clsLZ4.GiaiNenDuLieu(rMsgReceive.TDiep);
                    objNoiDung = DocDanhSachThongDiepTraVe(Encoding.UTF8.GetString(bThongDiep), ref error);
                    return objNoiDung != null ? 1 : -1;
                }
                else
                {
                    // The service code is mapped to a message status: 5 becomes 3, 3 and 0 become
                    // 1, 7 and above become 5, and other values pass through, e.g. -1 stays -1.
                    TrangThaiVAN = rMsgReceive.MsgCode;
                    if (TrangThaiVAN == 5) TrangThaiVAN = 3;
                    else if (TrangThaiVAN == 3) TrangThaiVAN = 1;
                    else if (TrangThaiVAN == 0) TrangThaiVAN = 1;
                    else if (TrangThaiVAN >= 7) TrangThaiVAN = 5;
                    error = rMsgReceive.MsgText;
                    if (string.IsNullOrEmpty(error))
                        return 0;
                }
            }
            catch (Exception ex) { error = ex.Message + "_LayPhanHoiTVAN"; }
            return -1;
        }
        /// <summary>
        /// Hàm m? danh sách th?ng ?i?p tr? v?
        /// </summary>
        /// <param name="sXMLNoiDung"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static clsDanhSachThongDiepTraVe DocDanhSachThongDiepTraVe(string sXMLNoiDung, ref string error)
        {
            // Parses the TDiepTraVe list into response objects sorted by STT. Returns null with
            // error when parsing fails.
            try
            {
                // Removes the XML declaration before loading.
                int iPos = sXMLNoiDung.IndexOf("?>");
                if (iPos > 0)
                    sXMLNoiDung = sXMLNoiDung.Remove(0, iPos + 2);
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sXMLNoiDung);
                clsDanhSachThongDiepTraVe objTraVe = new clsDanhSachThongDiepTraVe();
                objTraVe.ThongDiep = new List<clsThongDiepNhan>();
                XmlNode xNodeHead = xDoc.SelectSingleNode("TDiepTraVe");
                clsThongDiepNhan objTDiep;
                foreach (XmlNode xNodeData in xNodeHead.ChildNodes)
                {
                    objTDiep = new clsThongDiepNhan();
                    objTDiep.MLTDiep = Common.CheckNullInt(xNodeData.SelectSingleNode("MLTDiep").InnerText);
                    // STT groups are -1 and 999 first, 102 and 204 second and all others third.
                    // OrderBy keeps the received order within a group, e.g. 103, 102, -1 become
                    // -1, 102, 103.
                    if (objTDiep.MLTDiep == -1 || objTDiep.MLTDiep == 999)
                        objTDiep.STT = 1;
                    else if (objTDiep.MLTDiep == 102 || objTDiep.MLTDiep == 204)
                        objTDiep.STT = 2;
                    else
                        objTDiep.STT = 3;
                    objTDiep.MNGui = xNodeData.SelectSingleNode("MNGui").InnerText;
                    objTDiep.MNNhan = xNodeData.SelectSingleNode("MNNhan").InnerText;
                    objTDiep.MTDiep = xNodeData.SelectSingleNode("MTDiep").InnerText;
                    // The reference code comes from MTDTChieuDNToTVAN and must equal the sent code
                    // for LayVaCapNhatThongDiep to accept the list.
                    objTDiep.MTDTChieu = xNodeData.SelectSingleNode("MTDTChieuDNToTVAN").InnerText;
                    // An empty or unreadable date falls back to the current time.
                    if (!string.IsNullOrEmpty(xNodeData.SelectSingleNode("NgayNhan").InnerText))
                    {

                        try { objTDiep.NgayNhan = Convert.ToDateTime(xNodeData.SelectSingleNode("NgayNhan").InnerText); }
                        catch (Exception)
                        { objTDiep.NgayNhan = DateTime.Now; }
                    }
                    else
                        objTDiep.NgayNhan = DateTime.Now;
                    // Each response XML is Base64 in XmlData and decoded as UTF-8.
                    byte[] bXmlDuLieu = Convert.FromBase64String(xNodeData.SelectSingleNode("XmlData").InnerText);
                    objTDiep.XmlData = Encoding.UTF8.GetString(bXmlDuLieu);
                    objTraVe.ThongDiep.Add(objTDiep);
                }
                objTraVe.ThongDiep = objTraVe.ThongDiep.OrderBy(x => x.STT).ToList();
                return objTraVe;
            }
            catch (Exception ex) { error = ex.Message + "_DocDanhSachThongDiepTraVe"; }
            return null;
        }
        /// <summary>
        /// H?m l?y danh sách ID nghi?p v? ?? thông báo
        /// </summary>
        /// <param name="LoaiThongDiep"></param>
        /// <param name="MaSoThue"></param>
        /// <param name="connection"></param>
        /// <param name="sMaThongDiep"></param>
        /// <returns></returns>
       public static List<decimal> LayDanhSachIDNghiepVu(EnumLoaiThongDiep LoaiThongDiep, string MaSoThue, SqlConnection connection, string sMaThongDiep)
        {
            // Returns the business IDs recorded for a message. Notices and summary tables leave
            // out their marker rows; other types return every detail row. The list is empty when
            // none exist.
            string sSQL = "";
            if(LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot || LoaiThongDiep == EnumLoaiThongDiep.ThongBaoSaiSot_MayTinhTien)
                sSQL = String.Format("SELECT NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET  where MA_LOAI ={0} AND TRUYEN_NHAN_THONG_BAO_GUIID in(select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_DV='{1}' and MA_THONG_DIEP='{2}') and  isnull(NGHIEP_VU_GUID,'')<>'350' ", (int)LoaiThongDiep, ChuanHoaChuoiSQL(MaSoThue), ChuanHoaChuoiSQL(sMaThongDiep));
            else if (LoaiThongDiep == EnumLoaiThongDiep.BangDuLieuTongHop)
                sSQL = String.Format("SELECT NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET  where MA_LOAI ={0} AND TRUYEN_NHAN_THONG_BAO_GUIID in(select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_DV='{1}' and MA_THONG_DIEP='{2}')  and  isnull(NGHIEP_VU_GUID,'')<>'450'", (int)LoaiThongDiep, ChuanHoaChuoiSQL(MaSoThue), ChuanHoaChuoiSQL(sMaThongDiep));
            else
                sSQL = String.Format("SELECT NGHIEP_VUID from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET  where MA_LOAI ={0} AND TRUYEN_NHAN_THONG_BAO_GUIID in(select TRUYEN_NHAN_THONG_BAO_GUIID from TRUYEN_NHAN_THONG_BAO_GUI where MA_DV='{1}' and MA_THONG_DIEP='{2}')", (int)LoaiThongDiep, ChuanHoaChuoiSQL(MaSoThue), ChuanHoaChuoiSQL(sMaThongDiep));
            // Runs on the connection outside any transaction, before LayVaCapNhatThongDiep opens
            // its own.
            DataTable dtCheck = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSQL).Tables[0];
            List<decimal> DSThongDiepGui = new List<decimal>();
            if (dtCheck.Rows.Count > 0)
            {
                for (int i = 0; i < dtCheck.Rows.Count; i++) 
                    DSThongDiepGui.Add(Common.CheckNullNumberD(dtCheck.Rows[i]["NGHIEP_VUID"]));
            }
            return DSThongDiepGui;
        }
       //Tam thoi goi xuong MTT
       public static int GuiThongDiep_TVAN_FAKE(string sNoiDung,  string MaSoThue, string sMaTD, int iMaLoaiTD ,ref string error)
       {
           // Sends given XML under a caller-chosen code and type, with a fixed receiver, version
           // 2.0.0 and a count of 1. Proxy and TaiKhoan_MST settings are not applied. It returns 1
           // whether or not the send succeeds; an exception only fills error.
           try
           {
               byte[] bThongDiep = NenThongDiepLZ4(sNoiDung, ref error);
               Service objSrv = new Service(sUrl);
               EnvelopeAuthorize objSTT = new EnvelopeAuthorize();             
               objSTT.UserName = TVANT_Username;
               objSTT.Password = TVANT_Password;
               objSTT.UserNameNCC = NhaCungCap;
               objSTT.PasswordNCC = NhaCungCap_Pas;
               objSTT.AppSendCode = TenPhanMem;
               objSrv.EnvelopeAuthorizeValue = objSTT;
               Envelope objEnvelope = new Envelope();
               objEnvelope.Info = new EnvelopeInfo();
               objEnvelope.Info.MLTDiep =  iMaLoaiTD ;
               objEnvelope.Info.MNGui = "P" + MaSoThue.Replace("-", "");
               objEnvelope.Info.MNNhan = "V0101300842";
               objEnvelope.Info.MST = MaSoThue;
               objEnvelope.Info.MTDiep = sMaTD;
               objEnvelope.Info.MTDTChieu = "";
               objEnvelope.Info.PBan = "2.0.0";
               objEnvelope.Info.SLuong = 1;
               objEnvelope.Data = bThongDiep;
               MsgResult rMsgReceive = objSrv.SendMessage(objEnvelope);
           }
           catch (Exception ex) { error = ex.Message; }
           return 1;
       }
       public static string DongGoiThongDiep_TVAN_FAKE(int LoaiThongDiep, int SoLuongBG, string MaSoThueGui,
                               string MaSoThueNhan, string XmlDuLieu, ref clsThongTinThongDiep objThongDiep,
                               ref string error, string sMaTDThamChieu = "")
       {
           // Like DongGoiThongDiep, but with the TVAN side as sender: the code and MNGui start
           // with "V" and the receiver tax code, and MNNhan is "TCT". The body is wrapped in
           // <DLieu> here, so callers pass the inner content.
           try
           {
               objThongDiep = new clsThongTinThongDiep();
               objThongDiep.MST = MaSoThueGui;
               objThongDiep.MTDiep = "V" + MaSoThueNhan.Replace("-", "") + Guid.NewGuid().ToString().Replace("-", "").ToUpper();
               objThongDiep.SLuong = SoLuongBG;
               objThongDiep.MTDTChieu = sMaTDThamChieu;
               objThongDiep.MLTDiep = LoaiThongDiep;
               objThongDiep.MNGui = "V" + MaSoThueNhan.Replace("-", "");
               objThongDiep.MNNhan = "TCT";
               StringBuilder builder = new StringBuilder("");
               builder.Append("<TDiep><TTChung>");
               builder.Append("<PBan>2.0.0</PBan>");
               builder.Append("<MNGui>" + objThongDiep.MNGui + "</MNGui>");
               builder.Append("<MNNhan>" + objThongDiep.MNNhan + "</MNNhan>");
               builder.Append("<MLTDiep>" + LoaiThongDiep.ToString() + "</MLTDiep>");
               builder.Append("<MTDiep>" + objThongDiep.MTDiep + "</MTDiep>");
               builder.Append("<MTDTChieu>" + objThongDiep.MTDTChieu + "</MTDTChieu>");
               builder.Append("<MST>" + objThongDiep.MST + "</MST>");
               builder.Append("<SLuong>" + SoLuongBG.ToString() + "</SLuong>");
               builder.Append("</TTChung>");
               builder.Append("<DLieu>");
               builder.Append(XmlDuLieu);
               builder.Append("</DLieu>");
               builder.Append("</TDiep>");
               return builder.ToString();
           }
           catch (Exception ex) { error = ex.Message; }
           return "";
       }
       private static DataTable _dt203One = null;
       private static string TaoXMLGui_203One(int LoaiThongDiep,  ref string error
                           , ref List<clsChiTietThongDiep> DanhSachOut
                           , clsGuiThongDiepInput GuiTDInput = null, bool isHoaDonGoc = true)
       {
           // Builds a <DLieu> body from every caller XML item not yet marked 1, with no size limit
           // and no image removal, marking each taken item DaGui 1. GuiTDInput must not be null.
           try
           {
               DanhSachOut = new List<clsChiTietThongDiep>();
               StringBuilder builder = new StringBuilder("");
               builder.Append("<DLieu>");
               if (GuiTDInput.DanhSachXML != null && GuiTDInput.DanhSachXML.Count > 0)
               {
                   for (int i = 0; i < GuiTDInput.DanhSachXML.Count; i++)
                   {
                       if (GuiTDInput.DanhSachXML[i].DaGui == 1) continue;
                       string sNoiDung = GuiTDInput.DanhSachXML[i].NoiDungXML;
                       // The declaration line is dropped so each item can sit inside <DLieu>.
                       int iPos = sNoiDung.IndexOf("?>");
                       if (iPos > 0)
                           sNoiDung = sNoiDung.Remove(0, iPos + 2);
                       builder.Append(sNoiDung);
                       clsChiTietThongDiep ChiTietTN = new clsChiTietThongDiep();
                       ChiTietTN.IDNghiepVu = GuiTDInput.DanhSachXML[i].DHOADONID;
                       DanhSachOut.Add(ChiTietTN);
                       GuiTDInput.DanhSachXML[i].DaGui = 1;                    
                    }
               }
               builder.Append("</DLieu>");
               return builder.ToString();
           }
           catch (Exception ex) { error = ex.Message + "_TaoXMLGui_203One"; }
           return "";
       }
       public static bool EventChangeAfter_GetMCQT(string sMaSoThue, List<decimal> sListID, SqlConnection connection, ref string sError)
       {
           // Runs the unit-specific hook after codes are issued. Returns true when the list is
           // empty or the hook passes, and false when the hook or loading fails.
           try
           {
               if (sListID == null || (sListID != null && sListID.Count == 0))
                   return true;
               // The hook object is cached in Common and reloaded when the tax code changes.
               if (Common.objCustomize == null || Common.MaSoThue != sMaSoThue)
               {
                   Common.objCustomize = Common.GetInstanceObject(sMaSoThue, ref sError);
                   Common.MaSoThue = sMaSoThue;
               }
               if (Common.objCustomize != null)
               {
                   if (Common.objCustomize.EventChangeAfter_GetMCQT(sMaSoThue, sListID, connection, ref sError) == false)
                       return false;//Lỗi tự định nghĩa: dừng giao diện trả về cho người dùng
               }
           }
           catch (Exception ex) { sError = ex.Message + "_EventChangeAfter_GetMCQT"; return false; }
           return true;
       }
       public static int GuiThongDiep_GuiLai(string MaSoThue, SqlConnection connection, List<string> DanhSachThongDiep, ref clsGuiThongDiepOutput GuiTDOutput, clsGuiThongDiepInput GuiTDInput = null, string sDanhSachID = "")
       {   
            // Resends stored messages, from a list of codes or found through invoice IDs. Returns
            // 1 if at least one resend succeeded, -1 if all failed, and 0 when input is missing or
            // an exception occurs.
            GuiTDOutput = new clsGuiThongDiepOutput();
            string error = GuiTDOutput.error;         
            try
            {
                // Caller values override the static ones, as in GuiThongDiep.
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.UrlTVAN))
                    sUrl = GuiTDInput.UrlTVAN;
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.PasswordTVAN))
                    TVANT_Password = GuiTDInput.PasswordTVAN;
                if (GuiTDInput != null && !string.IsNullOrEmpty(GuiTDInput.UsernameTVAN))
                    TVANT_Username = GuiTDInput.UsernameTVAN;
                //Ki?m tra dang nh?p
                LayCauHinh_TVAN(MaSoThue, connection);
                if (String.IsNullOrEmpty(sUrl))
                {
                    GuiTDOutput.error = "Bạn phải nhập địa chỉ  gửi dữ liệu eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Username))
                {
                    GuiTDOutput.error = "Bạn phải nhập tên đăng nhập gửi dữ liệu eTVAN";
                    return 0;
                }
                if (String.IsNullOrEmpty(TVANT_Password))
                {
                    GuiTDOutput.error = "Bạn phải nhập mật khẩu gửi dữ liệu eTVAN";
                    return 0;
                }
                if (DanhSachThongDiep == null)
                {
                    // From the IDs, finds messages at status -1 whose detail rows are of type 200
                    // or 203. Each ID is trimmed and parsed as a decimal, so " 5, 6" becomes
                    // "5,6"; a non-numeric part throws.
                    if ( sDanhSachID != "")
                    {
                         string sSQL = string.Format(@"select distinct MA_THONG_DIEP  from TRUYEN_NHAN_THONG_BAO_GUI a inner
                               join TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET b on a.TRUYEN_NHAN_THONG_BAO_GUIID = b.TRUYEN_NHAN_THONG_BAO_GUIID
                                where a.TRANG_THAI_PHAN_HOI = -1 and b.MA_LOAI in (200, 203) and b.NGHIEP_VUID in ({0})", string.Join(",", sDanhSachID.Split(',').Select(x => Convert.ToDecimal(x.Trim()))));
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }
                        DataSet ds = SqlHelper.ExecuteDataset(connection, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI");
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DanhSachThongDiep = new List<string>();
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                                DanhSachThongDiep.Add(ds.Tables[0].Rows[i]["MA_THONG_DIEP"].ToString());
                        }
                    }
                    else
                    {
                        GuiTDOutput.error = "Không có thông tin hóa đơn cần gửi lại";
                        return 0; 
                    }
                }
                // No codes were given and none were found.
                if(DanhSachThongDiep == null)
                {
                    GuiTDOutput.error = "Không có thông tin thông điệp cần gửi lại";
                    return 0;
                }
                bool bKQ = false;
                // Each code is resent on its own with its errors appended, so one failure does not
                // stop the rest. Example: three codes with one success return 1.
                for (int i = 0; i < DanhSachThongDiep.Count; i++)
                {
                    string er = "";
                    if (GuiLai_ThongDiep(MaSoThue, connection, DanhSachThongDiep[i], ref er) <= 0)
                        GuiTDOutput.error += er;
                    else
                        bKQ = true;
                }
                if (bKQ) return 1;
                else
                    return -1;
            }
            catch (Exception ex) { GuiTDOutput.error = ex.Message + "_GuiThongDiep"; }
            return 0;
       }
       public static int GuiLai_ThongDiep(string MaSoThue, SqlConnection connection, string sMaThongDiep, ref string sError)
       {
           // Resends one stored message under its original code, then sets the message and its
           // records to 1. Returns 1, or 0 with error.
           try
           {
               /*??y th?ng ?i?p l?n thu?*/
               if (connection.State != ConnectionState.Open)
               {
                   connection.Open();
               }
               // Only messages with status from -6 to 0 (null counts as 0) qualify: -5 and -1 can
               // be resent, -7 or 1 cannot.
               string sSQL = string.Format("select * from TRUYEN_NHAN_THONG_BAO_GUI where MA_THONG_DIEP='{0}' and isnull(TRANG_THAI_PHAN_HOI,0)>-7 and isnull(TRANG_THAI_PHAN_HOI,0)<=0 ", ChuanHoaChuoiSQL(sMaThongDiep));
               DataSet ds = SqlHelper.ExecuteDataset(connection, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI");
               if (ds.Tables[0].Rows.Count == 0)
               {
                   sError = "Thông điệp đã có kết quả không thể gửi lại_GuiLai_ThongDiep";
                   return 0;
               }
               //Kiem tra noi dung du lieu gui
               if (ds.Tables[0].Rows[0]["NOI_DUNG_GUI_THUE"] == DBNull.Value)
               {
                   sError = "Không có nội dung thông diệp gửi_GuiLai_ThongDiep";
                   return 0;
               }
               // The header is rebuilt from the row, and the code is reused so responses still
               // match the same message row.
               clsThongTinThongDiep objThongDiep = new clsThongTinThongDiep();
               objThongDiep.MLTDiep = Common.CheckNullInt(ds.Tables[0].Rows[0]["MA_LOAI"]);
               objThongDiep.MTDiep = sMaThongDiep;
               objThongDiep.MTDTChieu = "";
               objThongDiep.MST = MaSoThue;
               objThongDiep.MNGui = "P" + MaSoThue.Replace("-", "");
               // The receiver is fixed here rather than taken from TVANT_MST.
               objThongDiep.MNNhan = "V0101300842";
               objThongDiep.SLuong = Common.CheckNullInt( ds.Tables[0].Rows[0]["SO_LUONG"]);
               byte[] bXmlThongDiep = (byte[])ds.Tables[0].Rows[0]["NOI_DUNG_GUI_THUE"];
               if (ds.Tables[0].Rows[0]["PHIEN_BAN_TD"].ToString() != "")
                   objThongDiep.PBan = ds.Tables[0].Rows[0]["PHIEN_BAN_TD"].ToString();
               else
                   objThongDiep.PBan = "2.0.0";
               // Without a stored content version, the first <HDon> element is read from the
               // decompressed message; 7 is the length of "</HDon>". The version is always read as
               // GuiHoaDonCapMa.
               if (ds.Tables[0].Rows[0]["PHIEN_BAN_NOI_DUNG"].ToString() != "")
                   objThongDiep.PBanNoiDung = ds.Tables[0].Rows[0]["PHIEN_BAN_NOI_DUNG"].ToString();
               else
               {
                   string sThongDiepCu = Encoding.UTF8.GetString(clsLZ4.GiaiNenDuLieu(bXmlThongDiep));
                   int iPos1 = sThongDiepCu.IndexOf("<HDon>");
                   if (iPos1 >= 0)
                   {
                       int iPos2 = sThongDiepCu.IndexOf("</HDon>");
                     string  sThongDiep1 = sThongDiepCu.Substring(iPos1, iPos2 - iPos1 + 7);
                       List<clsPhienBan> lstPhienBan = new List<clsPhienBan>();
                       clsPhienBan objPB = CommonFunction.Get_PhienBanXML((int)EnumLoaiThongDiep.GuiHoaDonCapMa, sThongDiep1);
                       lstPhienBan.Add(objPB);
                       objThongDiep.PBanNoiDung = JsonConvert.SerializeObject(lstPhienBan);
                   }
               }
               // A failure sets the message back to -1 with the error.
               int iRetSend = GuiThongDiep_Tvan_GuiLai(bXmlThongDiep, MaSoThue, objThongDiep, ref sError);
               if (iRetSend <= 0)
               {
                   string sLoiCapNhat = "";
                   CapNhatTrangThaiGuiThongDiep(objThongDiep.MTDiep, -1, sError, connection, ref sLoiCapNhat);
                   return 0;
               }
               List<clsChiTietThongDiep> DanhSachOut = new List<clsChiTietThongDiep>();
               sSQL = string.Format("select * from TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET where TRUYEN_NHAN_THONG_BAO_GUIID={0}", ds.Tables[0].Rows[0]["TRUYEN_NHAN_THONG_BAO_GUIID"]);
               DataSet ds1 = SqlHelper.ExecuteDataset(connection, sSQL, "TRUYEN_NHAN_THONG_BAO_GUI_CHI_TIET");
               decimal iTSID = 0;//Thông báo sai sót khi gửi lại
               // The "350" marker supplies the notice ID. All other rows become records for the
               // status update, which itself drops the "450" marker.
               for (int i = 0; i < ds1.Tables[0].Rows.Count; i++)
               {
                   if (ds1.Tables[0].Rows[i]["NGHIEP_VU_GUID"].ToString() == "350")
                       iTSID = Common.CheckNullNumberD(ds1.Tables[0].Rows[i]["NGHIEP_VUID"]);
                   else
                   {
                       clsChiTietThongDiep ChiTiet = new clsChiTietThongDiep();
                       ChiTiet.IDNghiepVu = Common.CheckNullNumberD(ds1.Tables[0].Rows[i]["NGHIEP_VUID"]);
                       ChiTiet.GuidNghiepVu = ds1.Tables[0].Rows[i]["NGHIEP_VU_GUID"].ToString();
                       DanhSachOut.Add(ChiTiet);
                   }
               }
               string sTB = "";
               // The message goes to 1; a failure here reports the update's own error.
               if (CapNhatTrangThaiGuiThongDiep(objThongDiep.MTDiep, 1, sError, connection, ref sTB) <= 0)
               {
                   sError = sTB;
                   return 0;
               }
               if (CapNhatGuiDuLieuNghiepVu(objThongDiep.MLTDiep, DanhSachOut, connection, ref sError, 1) <= 0)
               {
                   return 0;
               }
               // A summary-table resend marks every confirmed summary table of the unit with
               // status 0, -1, -3 or -5 as 1, not only this one.
               if (objThongDiep.MLTDiep == (int)EnumLoaiThongDiep.BangDuLieuTongHop)
               {
                   sSQL = String.Format("Update TRUYEN_NHAN_BANG_TONG_HOP set TRANG_THAI_TRUYEN_NHAN =1 WHERE MA_DV ='{0}' and TRANG_THAI_XAC_NHAN_GUI >0 and isnull(TRANG_THAI_TRUYEN_NHAN,0) in(0,-1,-3,-5)  ", ChuanHoaChuoiSQL(MaSoThue));
                   SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
               }
                // A resent notice also marks its notice row 1 with the current server time.
                if (iTSID > 0) // bảng tổng hợp nữa
               {
                   sSQL = String.Format("Update DTHONG_BAO_SAI_SOT set TRANG_THAI_TRUYEN_NHAN =1,THOI_GIAN_TRUYEN_NHAN = getdate() WHERE MA_DV ='{0}' and DTHONG_BAO_SAI_SOTID={1}", ChuanHoaChuoiSQL(MaSoThue), iTSID);
                   SqlHelper.ExecuteNonQuery(connection, CommandType.Text, sSQL);
               }
               return 1;
           }
           catch (Exception ex)
           {
               sError = ex.Message + "_GuiLai_ThongDiep";
           }
           return 0;
       }
       /// <summary>
       /// Holds the form, symbol, number and error text parsed from one MTLoi of a cash-register
       /// 204 response, so the update touches only that invoice.
       /// </summary>
       private class MTT_DataMining
       {
           public string MauSo { get; set; }
           public string KyHieu { get; set; }
           public string SoHoaDon { get; set; }
           public string MoTaLoi { get; set; }
           public MTT_DataMining()
           {
           }
       }
    }
}
