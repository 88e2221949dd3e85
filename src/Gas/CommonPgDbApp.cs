/*
 * Keeps a catalog of application files in a PostgreSQL app database, with each file's bytes saved
 * as a large object and referenced by its noid. Each constructor records the main exe path and
 * calls CheckCautrucAppDbBuffer, which creates the database, the public schema and the
 * module_buffer table when they are missing. SyncDbFile saves a file and appends its record to a
 * JSON list held in the module_buffer row keyed by the exe file name. ResetVertionModule then
 * stamps the main exe's version on every record, drops named files, saves the list and calls
 * BufferToModule, which turns the differences into inserts and deletes on the public.module rows
 * whose run matches the exe name. A connection result cached on first use gates most of these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PELBETOR.Gas
{
    /// <summary>
    /// The base class constructor reads the connection settings before this body runs, so the
    /// CheckCautrucAppDbBuffer call in each constructor can already query the server.
    /// </summary>
    public class CommonPgDbApp : CommonPg
    {
        /// <summary>
        /// Đường dẫn file exe chính để lấy phiên bản khởi tạo
        /// </summary>
        private String PathFileExe { get; set; }
        /// <summary>
        /// The file name part of PathFileExe, e.g. C:\App\Main.exe gives Main.exe, or empty when no
        /// path was given. It is the key that selects this application's module_buffer row and its
        /// public.module rows (through the run column), and an empty value makes CanBuffertoModule
        /// false.
        /// </summary>
        private String NameExe
        {
            get
            {
                if (CommonMethod.IsEmptyOnGas(PathFileExe)) return "";
                else return Path.GetFileName(PathFileExe);
            }
        }
        private EModule eModule = new EModule();
        /// <summary>
        /// Null until CanConnectPgDbApp first runs. After that it holds that single result for the
        /// life of the object, so a server that comes up or goes down later is not seen by the
        /// methods gated on it.
        /// </summary>
        private Boolean? fCanConnectPgDbApp = null;

        /// <summary>
        /// Settings come from the given XML path through the base class. The exe path is kept
        /// separately because NameExe, not the XML path, keys the stored rows.
        /// </summary>
        public CommonPgDbApp(string pathExeXml, string pathApplicationExe) : base(pathExeXml)
        {
            this.PathFileExe = pathApplicationExe;
            // Runs at construction so the database, the public schema and module_buffer exist
            // before any buffer read or write. It returns false without throwing when the cached
            // connection check fails, and other errors surface from the constructor.
            CheckCautrucAppDbBuffer();
        }
        /// <summary>
        /// The settings file is expected next to the exe with .xml appended, e.g. Main.exe gives
        /// Main.exe.xml.
        /// </summary>
        public CommonPgDbApp(string pathApplicationExe) : base(pathApplicationExe + ".xml")
        {
            this.PathFileExe = pathApplicationExe;
            CheckCautrucAppDbBuffer();
        }
        /// <summary>
        /// Takes explicit connection values instead of a settings file and otherwise runs the same
        /// structure check as the other constructors.
        /// </summary>
        public CommonPgDbApp(string server, string port, string username, string password, string database, string pathApplicationExe) : base(server, port, username, password, database)
        {
            this.PathFileExe = pathApplicationExe;
            CheckCautrucAppDbBuffer();
        }

        /// <summary>
        /// Tests the AppDb target on the first read and stores the result. Later reads return the
        /// stored value without reconnecting.
        /// </summary>
        public Boolean CanConnectPgDbApp
        {
            get
            {
                if (fCanConnectPgDbApp == null)
                {
                    this.fCanConnectPgDbApp = CheckConnectDb(v_PGDatabase.AppDb);
                }
                return Convert.ToBoolean(fCanConnectPgDbApp);
            }
        }
        /// <summary>
        /// Looks for DataBase_app in pg_database by running the query through the NoneDb target,
        /// because the app database itself may be absent. Both connection checks must pass first,
        /// and a failure of either returns false rather than throwing.
        /// </summary>
        private Boolean ExistsDb()
        {
            try
            {
                if (CanConnectPgDbApp == false) return false;
                if (CheckConnectNoDb() == false) return false;


                // UPPER on both sides makes the match ignore case, e.g. MyApp matches a stored
                // myapp. LIMIT 1 keeps the result to a single name, and an empty result means no
                // match.
                String sSQL = CommonMethod.ToTFormat(@"SELECT datname FROM pg_database WHERE UPPER(datname) = UPPER('{0}') LIMIT 1;"
                                                            , DataBase_app
                                                            );

                String strDatName = GetString(sSQL, v_PGDatabase.NoneDb);
                return CommonMethod.IsNotEmptyOnGas(strDatName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns true when the database already exists or has just been created, and false only
        /// when a connection check fails. Errors from CREATE DATABASE propagate to the caller.
        /// </summary>
        private Boolean CreateDb()
        {
            try
            {
                if (CanConnectPgDbApp == false) return false;
                //Kiểm tra CAN TREO trước, tránh luân chuyển qua lại liên tục
                if (CheckConnectNoDb() == false) return false;

                //Trường hợp Database không tồn tại thì phải vào trong Database là none sau đó mới tạo database
                if (this.ExistsDb()) return true;
                // The name is lowercased and double-quoted, so DataBase_app MyApp creates the
                // database myapp. The case-insensitive lookup in ExistsDb still finds it on later
                // calls, which keeps repeat calls from trying to create it again.
                String sSQL = CommonMethod.ToTFormat(@"CREATE DATABASE ""{0}"" "
                                            , DataBase_app.ToLower()
                                            );
                ExecuteSQL(sSQL, v_PGDatabase.NoneDb);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Kiểm tra tất cả cấu trúc về file System và mặc định sẽ tạo schema public nếu không có
        /// </summary>
        /// <returns></returns>
        private Boolean CheckCautrucAppDb()
        {
            try
            {
                // Ensures public.module exists and has its eight columns. BufferToModule calls it
                // before reading or writing that table. It returns false only when the connection
                // or database step fails.
                if (CanConnectPgDbApp == false) return false;

                //Tạo bảng
                String schema = "public";
                String table = "module";

                //Khoi tao cac bien de dung chung o nhieu ham
                String sSQL = "";


                //Kiểm tra DATABASE có tồn tại hay không nếu không tạo mới
                Boolean boCreateDb = CreateDb();
                if (boCreateDb == false) return false;



                //Chú ý cac datatable ben duoi ke cả bình thường lẫn bufer, nếu sau này trường hợp muốn xem lại cấu trúc các bảng thì copy xuống dưới
                sSQL = "";
                // Reads every column of every user schema in the app database once. The schema,
                // table and per-column checks below all filter this one list instead of querying
                // again, and excluding pg_catalog and information_schema leaves rows such as those
                // for public.module and public.module_buffer.
                sSQL += " SELECT * FROM information_schema.columns ";
                sSQL += CommonMethod.ToTFormat(" WHERE UPPER(table_catalog)=UPPER('{0}') ", DataBase_app);
                sSQL += CommonMethod.ToTFormat("     AND UPPER(table_schema) NOT IN ('{0}','{1}'); ", CommonMethod.ToTUpper("pg_catalog"), CommonMethod.ToTUpper("information_schema"));
                DataTable dt = GetDataTable(sSQL, v_PGDatabase.AppDb);
                List<EInformation_schema_columns> lstInformation = CommonMethod.ToListEntityOnGas<EInformation_schema_columns>(dt);

                //Kiểm tra cấu trúc Bảng ứng dụng:module
                //Kiểm tra cấu trúc Schema
                List<EInformation_schema_columns> lstInformation_Schema = null;
                if (lstInformation != null && lstInformation.Any())
                {
                    try
                    {
                        lstInformation_Schema = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema)).ToList();
                    }
                    catch { }
                }
                // An empty list means no table with columns lives in public. A public schema that
                // has no tables produces no rows here, which is why the already exists error from
                // CREATE SCHEMA is tolerated below.
                if (lstInformation_Schema == null || lstInformation_Schema.Any() == false)
                {
                    try
                    {
                        sSQL = CommonMethod.ToTFormat("CREATE SCHEMA {0}", schema);
                        ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                    }
                    catch (Exception ex)
                    {
                        // Only an error text containing already exists is swallowed. Any other
                        // failure is rethrown and stops the check.
                        if (!CommonMethod.ContainsIgnoreCase(ex.ToString(), "already exists")) throw ex;
                    }

                }
                //Kiểm tra cấu trúc Bảng
                List<EInformation_schema_columns> lstInformation_Table = null;
                // Rows for public.module. An empty result means the table is missing, and it is
                // then created with all of its columns in one batch.
                if (lstInformation != null && lstInformation.Any()) lstInformation_Table = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema) && CommonMethod.EqualsIgnoreCase(x.table_name, table)).ToList();
                Boolean boCreateTable = false;
                if (lstInformation_Table == null || lstInformation_Table.Any() == false)
                {
                    sSQL = "";
                    // The CREATE TABLE and all COMMENT ON statements are joined into one string
                    // and sent in a single ExecuteSQL call.
                    sSQL += CommonMethod.ToTFormat(" CREATE TABLE {0}.{1} ( ", schema, table);
                    sSQL += "   module VARCHAR(255) DEFAULT '', ";
                    sSQL += "   name VARCHAR(255) DEFAULT '', ";
                    sSQL += "   folder VARCHAR(255) DEFAULT '', ";
                    sSQL += "   version VARCHAR(255) DEFAULT '', ";/*Trường này sẽ được cho concat dựa trên version_file và là phiên bản tối đa*/
                    sSQL += "   version_file VARCHAR(255) DEFAULT '', ";/*Phiên bản tương ứng với từng tập tin dạng exe thì nó sẽ là version duy nhất*/
                    sSQL += "   noid NUMERIC(20,6) DEFAULT 0, ";
                    sSQL += "   run VARCHAR(255) DEFAULT ''::character varying, ";/*Là tập tin thực thi khi kích hoạt*/
                    sSQL += "   md5checksum VARCHAR(500) DEFAULT ''::character varying "
                    ;
                    sSQL += " )  ";
                    sSQL += " WITH (oids = false); ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.module ", schema, table);
                    sSQL += " IS 'Module'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.name ", schema, table);
                    sSQL += " IS 'Tên file'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.version ", schema, table);
                    sSQL += " IS 'Phiên bản module'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.version_file ", schema, table);
                    sSQL += " IS 'Phiên bản từng file chi tiết'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.noid ", schema, table);
                    sSQL += " IS 'noid file'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.run ", schema, table);
                    sSQL += " IS 'Tập tin thực thi'; ";
                    sSQL += "  ";
                    sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.md5checksum ", schema, table);
                    sSQL += " IS 'Mã hóa md5 tập tin'; ";
                    sSQL += "  ";

                    ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                    // Marks a freshly created table so the per-column pass below is skipped,
                    // because every column was just created.
                    boCreateTable = true;
                }

                //Kiểm tra cấu trúc cột trong trường hợp update
                if (boCreateTable == false)
                {
                    // The columns a complete module table must have. Each one missing from the
                    // earlier column snapshot is added to an existing table, e.g. a table without
                    // folder gets folder VARCHAR(255) DEFAULT '' and the comment Tên Folder.
                    List<String> lstColumn = new List<String>() {
                        "module","name","folder","version","version_file","noid","run","md5checksum"
                    };
                    lstColumn.ForEach(col =>
                    {
                        List<EInformation_schema_columns> lstInformation_Table_Column = null;
                        if (lstInformation != null && lstInformation.Any()) lstInformation_Table_Column = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema) && CommonMethod.EqualsIgnoreCase(x.table_name, table) && CommonMethod.EqualsIgnoreCase(x.column_name, col)).ToList();
                        if (lstInformation_Table_Column == null || lstInformation_Table_Column.Any() == false)
                        {
                            //Nếu tập tin chưa có column thì tự động tạo ra
                            sSQL = "";
                            String strComment = "";
                            switch (col)
                            {
                                case "module":
                                    strComment = "Module";
                                    break;
                                case "name":
                                    strComment = "Tên file";
                                    break;
                                case "folder":
                                    strComment = "Tên Folder";
                                    break;
                                case "version":
                                    strComment = "Phiên bản module";
                                    break;
                                case "version_file":
                                    strComment = "Phiên bản từng file chi tiết";
                                    break;
                                case "noid":
                                    strComment = "noid file";
                                    break;
                                case "run":
                                    strComment = "Tập tin thực thi";
                                    break;
                                case "md5checksum":
                                    strComment = "Md5 file";
                                    break;
                                default: break;
                            }
                            // noid is added as NUMERIC(20,6) DEFAULT 0, and every other listed
                            // column is added as VARCHAR(255) DEFAULT ''.
                            sSQL += CommonMethod.ToTFormat(" ALTER TABLE {0}.{1} ADD COLUMN {2} {3}; ", schema, table, col,
                                                                  CommonMethod.EqualsIgnoreCase(col, "noid") ? @" NUMERIC(20,6) DEFAULT 0 " : @" VARCHAR(255) DEFAULT ''"
                                                                  );
                            sSQL += CommonMethod.ToTFormat(" COMMENT ON COLUMN {0}.{1}.{2} IS '{3}'; ", schema, table, col, strComment);
                            // Each missing column is sent as its own ALTER plus COMMENT batch, so
                            // a column added before a later failure stays added.
                            if (CommonMethod.IsNotEmptyOnGas(sSQL)) ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                        }
                    }
                    );
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Kiểm tra tất cả cấu trúc về file System và mặc định sẽ tạo schema public nếu không có
        /// </summary>
        /// <returns></returns>
        public Boolean CheckCautrucAppDbBuffer()
        {
            try
            {
                // Follows the same flow as CheckCautrucAppDb, but for public.module_buffer, which
                // holds the serialized file list under a nameexe key. This is the check the
                // constructors run.
                if (CanConnectPgDbApp == false) return false;

                //Tạo bảng
                String schema = "public";
                String table = "module_buffer";

                //Khoi tao cac bien de dung chung o nhieu ham
                String sSQL = "";


                //Kiểm tra DATABASE có tồn tại hay không nếu không tạo mới
                Boolean boCreateDb = CreateDb();
                if (boCreateDb == false) return false;

                //Chú ý cac datatable ben duoi ke cả bình thường lẫn bufer, nếu sau này trường hợp muốn xem lại cấu trúc các bảng thì copy xuống dưới
                sSQL = "";
                sSQL += " SELECT * FROM information_schema.columns ";
                sSQL += CommonMethod.ToTFormat(" WHERE UPPER(table_catalog)=UPPER('{0}') ", DataBase_app);
                sSQL += CommonMethod.ToTFormat("     AND UPPER(table_schema) NOT IN ('{0}','{1}');", CommonMethod.ToTUpper("pg_catalog"), CommonMethod.ToTUpper("information_schema"));
                DataTable dt = GetDataTable(sSQL, v_PGDatabase.AppDb);
                List<EInformation_schema_columns> lstInformation = CommonMethod.ToListEntityOnGas<EInformation_schema_columns>(dt);

                //Kiểm tra cấu trúc Bảng ứng dụng:module_buffer
                //Kiểm tra cấu trúc Schema
                List<EInformation_schema_columns> lstInformation_Schema = null;
                if (lstInformation != null && lstInformation.Any())
                {
                    try
                    {
                        lstInformation_Schema = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema)).ToList();
                    }
                    catch { }
                }
                if (lstInformation_Schema == null || lstInformation_Schema.Any() == false)
                {
                    try
                    {
                        sSQL = CommonMethod.ToTFormat("CREATE SCHEMA {0}", schema);
                        ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                    }
                    catch (Exception ex)
                    {
                        // Failures other than already exists are passed to
                        // CommonMethod.LogException with a label, and the object it returns is
                        // thrown.
                        if (!CommonMethod.ContainsIgnoreCase(ex.ToString(), "already exists")) throw CommonMethod.LogException(ex, "CREATE SCHEMA ");
                    }

                }
                //Kiểm tra cấu trúc Bảng
                List<EInformation_schema_columns> lstInformation_Table = null;
                if (lstInformation != null && lstInformation.Any())
                {
                    try
                    {
                        lstInformation_Table = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema) && CommonMethod.EqualsIgnoreCase(x.table_name, table)).ToList();
                    }
                    catch { }
                }
                Boolean boCreateTable = false;
                if (lstInformation_Table == null || lstInformation_Table.Any() == false)
                {
                    sSQL = "";
                    sSQL += CommonMethod.ToTFormat(" CREATE TABLE {0}.{1} ( ", schema, table);
                    // nameexe, limited to 50 characters, keys each row. content is unbounded TEXT
                    // that holds the serialized EModule list.
                    sSQL += "   nameexe VARCHAR(50) DEFAULT '', ";/*Tên tập tin thực thi*/
                    sSQL += "   content TEXT DEFAULT '' "
                    ;
                    sSQL += " )  ";
                    sSQL += " WITH (oids = false); ";

                    ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                    boCreateTable = true;
                }

                //Kiểm tra cấu trúc cột trong trường hợp update
                if (boCreateTable == false)
                {
                    // Repairs an existing module_buffer table: a missing nameexe or content column
                    // is added with the same type the create path uses, without a column comment.
                    List<String> lstColumn = new List<String>() {
                        "nameexe","content"
                    };
                    lstColumn.ForEach(col =>
                    {
                        List<EInformation_schema_columns> lstInformation_Table_Column = null;
                        if (lstInformation != null && lstInformation.Any()) lstInformation_Table_Column = lstInformation.Where(x => CommonMethod.EqualsIgnoreCase(x.table_schema, schema) && CommonMethod.EqualsIgnoreCase(x.table_name, table) && CommonMethod.EqualsIgnoreCase(x.column_name, col)).ToList();
                        if (lstInformation_Table_Column == null || lstInformation_Table_Column.Any() == false)
                        {
                            //Nếu tập tin chưa có column thì tự động tạo ra
                            sSQL = "";
                            switch (col)
                            {
                                case "nameexe":
                                    sSQL += CommonMethod.ToTFormat(" ALTER TABLE {0}.{1} ADD COLUMN {2} {3}; ", schema, table, col,
                                                         @" VARCHAR(50) DEFAULT ''"
                                                         );
                                    break;
                                case "content":
                                    sSQL += CommonMethod.ToTFormat(" ALTER TABLE {0}.{1} ADD COLUMN {2} {3}; ", schema, table, col,
                                                         @" TEXT DEFAULT ''"
                                                         );
                                    break;
                                default: break;
                            }
                            if (CommonMethod.IsNotEmptyOnGas(sSQL)) ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                        }
                    }
                    );
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs with the current method and throws what LogException returns. Because
                // constructors call this method, a failure here surfaces from new
                // CommonPgDbApp(...).
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod());
            }
        }
        /// <summary>
        /// True when public.module already holds a row whose run equals NameExe, ignoring case.
        /// Every error, including a missing table, turns into false instead of an exception.
        /// </summary>
        private Boolean CanBuffertoModule
        {
            get
            {
                try
                {
                    if (CanConnectPgDbApp == false) return false;
                    if (CommonMethod.IsEmptyOnGas(NameExe)) return false;
                    return CommonMethod.IsNotEmptyOnGas(GetString(CommonMethod.ToTFormat("SELECT run FROM public.module WHERE UPPER(run)=UPPER({0}) LIMIT 1;", CommonMethod.ToTPgVar(NameExe)), v_PGDatabase.AppDb));
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads this exe's content from module_buffer and deserializes it into the EModule list. A
        /// missing row, empty content or content that fails to parse all yield an empty list, and
        /// only query errors propagate. The list is read fresh on each access, so callers that edit
        /// it must write it back through AddBuffer.
        /// </summary>
        public List<EModule> ListFile
        {
            get
            {
                try
                {
                    if (CanConnectPgDbApp == false) return new List<EModule>();

                    //B1: lay toan bo noi dung file: run,md5checksum,noid,version_file trong tat cac cac module_buffer
                    List<EModule> lstfile = new List<EModule>();
                    String sSQL = "";
                    sSQL = CommonMethod.ToTFormat("SELECT content FROM public.module_buffer WHERE  UPPER(nameexe)= UPPER({0})", CommonMethod.ToTPgVar(NameExe));
                    String strContent = GetString(sSQL, v_PGDatabase.AppDb);
                    if ((strContent ?? "") != "")
                    {
                        try
                        {
                            lstfile = CommonMethod.DeserializeJson<List<EModule>>(strContent);
                        }
                        catch
                        {
                            lstfile = new List<EModule>();
                        }
                    }
                    return lstfile;

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Reset phiên bản dựa trên file chính
        /// </summary>
        public void ResetVertionModule(List<string> lstNameRemove)
        {
            // Rewrites the stored list after an update. The main exe record, whose name equals
            // NameExe, supplies the version copied to every record. Files named in lstNameRemove
            // are dropped and the list is saved, their large objects are deleted, and then
            // public.module is brought in line. Nothing happens when the list is empty or has no
            // entry for the main exe.
            try
            {
                List<EModule> lstFile = ListFile;
                //After Update
                if (lstFile != null && lstFile.Any())
                {
                    //Change main exe --> version
                    IEnumerable<EModule> lstmainexe = lstFile.Where(x => CommonMethod.EqualsIgnoreCase(x.name, this.NameExe));
                    if (lstmainexe != null && lstmainexe.Any())
                    {
                        EModule emainExe = lstmainexe.First();
                        //Trong truong hop version = "" thi update version
                        if ((emainExe.version_file ?? "") == "")
                        {
                            try
                            {
                                // A missing version_file is read from the main exe's stored large
                                // object. Any failure leaves it empty so the reset can continue.
                                emainExe.version_file = CommonMethod.GetVersion(this.GetLargeObjectAppDb(Convert.ToInt32(emainExe.noid))) ?? "";
                            }
                            catch { }
                        }
                        lstFile.All(x =>
                        {
                            x.version = emainExe.version_file;
                            return true;
                        }
                        );


                        //Kiem tra cac file AppDb co cac file khong hop le thi xoa
                        List<EModule> lstRemoveFile = null;
                        if (lstNameRemove != null && lstNameRemove.Any())
                        {
                            // ToTUpper is applied to both the requested names and the record
                            // names, so the two sides are compared in the same form.
                            lstNameRemove = lstNameRemove.Select(x => CommonMethod.ToTUpper(x)).ToList();
                            lstRemoveFile = lstFile.Where(x => lstNameRemove.Contains(CommonMethod.ToTUpper(x.name))).ToList();
                            lstFile = lstFile.Where(x => !lstNameRemove.Contains(CommonMethod.ToTUpper(x.name))).ToList();
                        }
                        // The buffer is saved before the removed files' large objects are deleted
                        // and before BufferToModule runs. BufferToModule reads the list back
                        // through ListFile, so the module table receives the filtered list with
                        // the updated versions.
                        this.AddBuffer(lstFile);
                        if (lstRemoveFile != null && lstRemoveFile.Any()) lstRemoveFile.ForEach(x => { this.DeleteLargeObjectAppDb(Convert.ToInt32(x.noid)); });
                        this.BufferToModule();
                    }
                }
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), lstNameRemove);
            }
        }

        /// <summary>
        /// Toàn bộ danh sách file trong table module_buffer
        /// </summary>
        private List<EModule> ListAllLargeObjectFile
        {
            get
            {
                try
                {
                    // Unlike ListFile, this collects records from every row returned for NameExe
                    // and concatenates them. A row whose content does not parse is skipped,
                    // without discarding the whole result.
                    if (CanConnectPgDbApp == false) return new List<EModule>();
                    List<EModule> lstModule = new List<EModule>();
                    DataTable dtModule = GetDataTable(CommonMethod.ToTFormat("SELECT content FROM public.module_buffer WHERE UPPER(nameexe)=UPPER({0}) ", CommonMethod.ToTPgVar(NameExe)), v_PGDatabase.AppDb);
                    if (dtModule != null && dtModule.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtModule.Rows)
                        {
                            String strContent = dr["content"]?.ToString() ?? "";
                            if ((strContent ?? "") != "")
                            {
                                try
                                {
                                    lstModule.AddRange(CommonMethod.DeserializeJson<List<EModule>>(strContent));
                                }
                                catch { }
                            }
                        }
                    }
                    return lstModule;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Tìm file với tên và chuỗi MD5
        /// </summary>
        /// <param name="nameFile"></param>
        /// <param name="md5Checksum"></param>
        /// <returns></returns>
        public EModule FindFile(String nameFile, String md5Checksum)
        {
            try
            {
                // Tests the connection through CheckConnectDb on every call instead of reading the
                // cached flag.
                if (CheckConnectDb(v_PGDatabase.AppDb) == false) return null;

                String sSQL = "";

                sSQL += " SELECT content FROM public.module_buffer ";
                // Narrows the rows in SQL by text matching on the serialized JSON, e.g. content
                // containing "name":"a.dll" and "md5checksum":"abc", with UPPER on both sides so
                // case is ignored. Single quotes are doubled so that a name like o'k.dll stays
                // inside the literal.
                sSQL += CommonMethod.ToTFormat(" WHERE   UPPER(content) LIKE UPPER('%\"name\":\"{0}\"%')", (nameFile ?? "").Replace("'", "''"));
                sSQL += CommonMethod.ToTFormat("     AND UPPER(content) LIKE UPPER('%\"md5checksum\":\"{0}\"%')", (md5Checksum ?? "").Replace("'", "''"));
                sSQL += CommonMethod.ToTFormat("     AND UPPER(nameexe)=UPPER({0})", CommonMethod.ToTPgVar(NameExe));
                sSQL += " LIMIT 1;";

                String strResult = GetString(sSQL, v_PGDatabase.AppDb);
                if ((strResult ?? "") != "")
                {
                    List<EModule> lstModule = new List<EModule>();
                    try
                    {
                        lstModule = CommonMethod.DeserializeJson<List<EModule>>(strResult);
                    }
                    catch
                    {
                        lstModule = new List<EModule>();
                    }

                    // The parsed list is filtered again with exact name and checksum equality,
                    // ignoring case. The LIKE tests only show that the row contains both strings
                    // somewhere, possibly in two different records.
                    IEnumerable<EModule> lstTemp = lstModule.Where(x => CommonMethod.EqualsIgnoreCase(x.name, nameFile) && CommonMethod.EqualsIgnoreCase(x.md5checksum, md5Checksum));
                    if (lstTemp != null && lstTemp.Any())
                    {
                        return lstTemp.First();
                    }

                }
                return null;
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), nameFile, md5Checksum);
            }
        }
        private void AddBuffer(List<EModule> lstModule)
        {
            try
            {
                // Replaces this exe's stored list. The DELETE and INSERT are sent as one batch,
                // which leaves a single row for NameExe that holds the serialized lstModule.
                if (CanConnectPgDbApp == false) return;

                String sSQL = "";
                //Cap nhat phien ban moi thi xoa tat ca phien ban cu
                sSQL += CommonMethod.ToTFormat(" DELETE FROM public.module_buffer WHERE  UPPER(nameexe)= UPPER({0}); ", CommonMethod.ToTPgVar(NameExe));
                sSQL += CommonMethod.ToTFormat(" INSERT INTO public.module_buffer(nameexe,content) VALUES ({0},{1}); ", CommonMethod.ToTPgVar(NameExe), CommonMethod.ToTPgVar(CommonMethod.SerializeJson(lstModule)));
                ExecuteSQL(sSQL, v_PGDatabase.AppDb);
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), lstModule);
            }
        }
        /// <summary>
        /// Giải pháp sẽ lưu file riêng lẻ từng phiên bản
        /// </summary>
        public EModule AddBufferSingleFile(String pathFile)
        {
            try
            {
                // Keeps a separate module_buffer row for each file, keyed by the file name itself
                // rather than NameExe, that holds a one-element list.
                if (CanConnectPgDbApp == false) return null;


                EModule fileTemp = FindFileSingleFile(CommonMethod.GetFileName(pathFile));
                String md5Old = "";
                EModule fmoduleTemp = null;
                if (fileTemp != null) md5Old = fileTemp.md5checksum;
                // When the checksums match, the file is unchanged and the stored record is
                // returned without any write. When no record exists, md5Old stays empty and the
                // file's checksum is compared against that empty string.
                if (CommonMethod.EqualsIgnoreCase(md5Old, CommonMethod.GetMD5Checksum(pathFile)))
                {
                    fmoduleTemp = fileTemp;
                }
                else
                {
                    //trọng truong hợp tìm thấy thì xóa noid cu, rồi tạo noid mới
                    if (fileTemp != null && fileTemp.noid > 0) DeleteLargeObjectAppDb(Convert.ToInt32(fileTemp.noid));
                    //tạo noid mới
                    fmoduleTemp = new EModule()
                    {
                        version = CommonMethod.GetVersionStringFile(pathFile),
                        md5checksum = CommonMethod.GetMD5Checksum(pathFile),
                        version_file = CommonMethod.GetVersionStringFile(pathFile),
                        name = CommonMethod.GetFileName(pathFile),
                        noid = SaveLargeObjectAppDb(File.ReadAllBytes(pathFile))
                    };

                    // The new record takes its version and version_file from the file, and its
                    // noid points to the freshly saved bytes. Any old large object was deleted
                    // just before, so only the new one stays referenced.
                    String sSQL = "";
                    // Replacing the row keyed by the file name keeps one row per file, and the
                    // method returns the new record.
                    sSQL += CommonMethod.ToTFormat(" DELETE FROM public.module_buffer WHERE  UPPER(nameexe)= UPPER({0}); ", CommonMethod.ToTPgVar(CommonMethod.GetFileName(pathFile)));
                    sSQL += CommonMethod.ToTFormat(" INSERT INTO public.module_buffer(nameexe,content) VALUES ({0},{1}); ", CommonMethod.ToTPgVar(CommonMethod.GetFileName(pathFile)), CommonMethod.ToTPgVar(CommonMethod.SerializeJson(new List<EModule>() { fmoduleTemp })));
                    ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                }

                return fmoduleTemp;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Tìm file với tên
        /// </summary>
        /// <param name="nameFile"></param>
        /// <returns></returns>
        public EModule FindFileSingleFile(String nameFile)
        {
            try
            {
                // Looks up the row whose nameexe equals nameFile, the key written by
                // AddBufferSingleFile. It returns the first parsed record with that name, or null
                // when there is no row, no match or the content cannot be parsed.
                if (CheckConnectDb(v_PGDatabase.AppDb) == false) return null;

                String sSQL = "";

                sSQL += " SELECT content FROM public.module_buffer ";
                sSQL += CommonMethod.ToTFormat(" WHERE   UPPER(nameexe)=UPPER({0})", CommonMethod.ToTPgVar(nameFile));//nameexe
                sSQL += " LIMIT 1;";

                String strResult = GetString(sSQL, v_PGDatabase.AppDb);
                if ((strResult ?? "") != "")
                {
                    List<EModule> lstModule = new List<EModule>();
                    try
                    {
                        lstModule = CommonMethod.DeserializeJson<List<EModule>>(strResult);
                    }
                    catch
                    {
                        lstModule = new List<EModule>();
                    }

                    IEnumerable<EModule> lstTemp = lstModule.Where(x => CommonMethod.EqualsIgnoreCase(x.name, nameFile));
                    if (lstTemp != null && lstTemp.Any())
                    {
                        return lstTemp.First();
                    }

                }
                return null;
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), nameFile);
            }
        }




        /// <summary>
        /// đƯa file từ pathfile vào database, số lần update phiên bản không gãy nhiều, phần này sẽ xóa bớt các version cũ dựa trên nghiệp vụ insert lại file mới toanh
        /// </summary>
        /// <param name="pathFile">Đường dẫn file lấy từ th mục Update</param>
        /// <returns>Có thì trả về file cũ, không có thì trả về file mới, trường hợp null nghĩa là có lỗi</returns>
        public EModule SyncDbFile(String pathFile)
        {
            try
            {
                // Returns null without error when the connection check fails, the path is empty or
                // the file does not exist.
                if (CanConnectPgDbApp == false) return null;

                if (CommonMethod.IsEmptyOnGas(pathFile)) return null;
                if (File.Exists(pathFile) == false) return null;

                List<EModule> lstAlreadyFile = ListFile;
                if (lstAlreadyFile == null) lstAlreadyFile = new List<EModule>();

                //CHen file mới vào danh sách, đẩy file version cũ đi
                String nameFile = Path.GetFileName(pathFile);
                // A record with the same name and checksum in this exe's list means nothing
                // changed, so the existing record is returned and nothing is written. The file's
                // checksum is computed inside the lambda for each record tested.
                IEnumerable<EModule> lstExised = lstAlreadyFile.Where(x => CommonMethod.EqualsIgnoreCase(x.name, nameFile) && CommonMethod.EqualsIgnoreCase(x.md5checksum, CommonMethod.GetMD5Checksum(pathFile)));
                if (lstExised != null && lstExised.Any())
                {
                    return lstExised.First();
                }



                //Kiem tra xem da ton tai noid cua file va md5 chua
                int noid = 0;
                // A record in this exe's buffer row with the same name and checksum lets its
                // stored large object be reused instead of saving the bytes again. noid stays 0
                // only when no such record is found, and the file is then stored.
                EModule fileTemp = this.FindFile(nameFile, CommonMethod.GetMD5Checksum(pathFile));
                if (fileTemp != null && fileTemp.noid > 0) noid = Convert.ToInt32(fileTemp.noid);
                if (noid == 0) noid = SaveLargeObjectAppDb(File.ReadAllBytes(pathFile));

                EModule fModule = new EModule(noid, pathFile, NameExe);

                //Xóa hết các file có bản version cũ hơn kể cả noid
                List<int> lstIndex = lstAlreadyFile.Where(x => CommonMethod.EqualsIgnoreCase(x.name, nameFile)).Select(x => lstAlreadyFile.IndexOf(x)).OrderByDescending(x => x).ToList();
                if (lstIndex != null && lstIndex.Any())
                {
                    lstIndex.ForEach(x =>
                    {
                        EModule eModuleTemp = lstAlreadyFile[x];
                        DeleteLargeObjectAppDb(Convert.ToInt32(eModuleTemp.noid));
                        lstAlreadyFile.RemoveAt(x);
                    });
                }
                // The new record goes to the end of the list, and the whole list replaces the
                // stored row. public.module is not touched here; it changes only through
                // BufferToModule.
                lstAlreadyFile.Add(fModule);

                //After Update
                AddBuffer(lstAlreadyFile);
                return fModule;
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), pathFile);
            }
        }
        /// <summary>
        /// Đồng bộ danh sách file từ bảng module_buffer sang bảng module
        /// </summary>
        private void BufferToModule()
        {
            try
            {
                // Brings public.module in line with the buffered list for NameExe. It returns
                // early when there is no connection or the list is empty, so an empty buffer never
                // clears the table.
                if (CanConnectPgDbApp == false) return;
                List<EModule> lstNew = ListFile;
                if (lstNew == null || lstNew.Count == 0) return;

                //B1: Kiểm tra cấu bảng chưa thì Tạo bảng nếu chưa có
                if (CheckCautrucAppDb())
                {

                    //B2: Lấy danh sách file hiện có trong bảng module
                    String sSQL = CommonMethod.ToTFormat(@"SELECT * FROM public.module WHERE UPPER(run)=UPPER({0});", CommonMethod.ToTPgVar(NameExe));
                    // Only rows whose run equals NameExe are read, so rows for other executables
                    // are never compared or deleted.
                    DataTable dtOld = GetDataTable(sSQL, v_PGDatabase.AppDb);
                    List<EModule> lstOld = CommonMethod.ToListEntityOnGas<EModule>(dtOld);
                    if (lstOld != null)
                    {
                        sSQL = "";
                        //Insert Update Delete
                        List<EModule> lstInsert = new List<EModule>();
                        List<EModule> lstRemove = new List<EModule>();
                        // Each buffered record is matched to an existing row by name, ignoring
                        // case. No row means insert, a row with a different noid or checksum means
                        // delete the old row and insert the new one, and an identical row is left
                        // alone. E.g. an old a.dll with noid 10 against a new a.dll with noid 12
                        // gives one delete and one insert.
                        lstNew.ForEach(fNew =>
                        {
                            var lstCheck = lstOld.Where(x => CommonMethod.EqualsIgnoreCase(x.name, fNew.name));
                            //Thêm mới record
                            if (lstCheck == null || lstCheck.Any() == false)
                            {
                                lstInsert.Add(fNew);
                            }
                            //Cập nhật mới
                            else
                            {
                                EModule fOld = lstCheck.First();
                                if (fOld.noid != fNew.noid || CommonMethod.ToTUpper(fOld.md5checksum) != CommonMethod.ToTUpper(fNew.md5checksum))
                                {
                                    lstInsert.Add(fNew);
                                    lstRemove.Add(fOld);
                                }
                            }
                        });
                        //Xoa nhung file có trong module không có trong module_buffer
                        var lstCheckRemove = lstOld.Where(oldFile => !lstNew.Where(newFile => CommonMethod.EqualsIgnoreCase(newFile.name, oldFile.name)).Any()).ToList();
                        if (lstCheckRemove != null && lstCheckRemove.Any()) lstRemove.AddRange(lstCheckRemove);

                        // All inserts and then all deletes are appended to one string and sent in
                        // a single ExecuteSQL call. The deletes match on run, name, checksum and
                        // noid, so a replacement just inserted with a different noid or checksum
                        // is not removed.
                        sSQL = "";

                        if (lstInsert != null && lstInsert.Any())
                        {
                            lstInsert.ForEach(x =>
                            {
                                sSQL += " INSERT INTO public.module( ";
                                sSQL += "     module, name,folder,version,version_file,noid,run,md5checksum) ";
                                sSQL += " VALUES ";
                                sSQL += CommonMethod.ToTFormat("     ({0},{1},{2},{3},{4},{5},{6},{7});"
                                                            , CommonMethod.ToTPgVar(x.module)
                                                            , CommonMethod.ToTPgVar(x.name)
                                                            , CommonMethod.ToTPgVar(x.folder)
                                                            , CommonMethod.ToTPgVar(x.version)//Phiên bản hiện tại là phiên bản mới nhất
                                                            , CommonMethod.ToTPgVar(x.version_file)
                                                            , Convert.ToInt32(x.noid)
                                                            , CommonMethod.ToTPgVar(x.run)
                                                            , CommonMethod.ToTPgVar(x.md5checksum)
                                                            );
                            });
                        }
                        if (lstRemove != null && lstRemove.Any())
                        {
                            lstRemove.ForEach(x =>
                            {
                                sSQL += " DELETE FROM public.module ";
                                sSQL += CommonMethod.ToTFormat(" WHERE UPPER(run)=UPPER({0}) ", CommonMethod.ToTPgVar(NameExe));
                                sSQL += CommonMethod.ToTFormat("     AND UPPER(name)=UPPER({0}) ", CommonMethod.ToTPgVar(x.name));
                                sSQL += CommonMethod.ToTFormat("     AND UPPER(md5checksum)=UPPER({0}) ", CommonMethod.ToTPgVar(x.md5checksum));
                                sSQL += CommonMethod.ToTFormat("     AND noid={0} ", Convert.ToInt32(x.noid));
                                sSQL += " ;";
                            });
                        }
                        ExecuteSQL(sSQL, v_PGDatabase.AppDb);
                        // Large objects of the removed rows are deleted only after the SQL batch
                        // has run, so a batch that throws leaves them in place.
                        if (lstRemove != null && lstRemove.Any()) lstRemove.ForEach(x => { this.DeleteLargeObjectAppDb(Convert.ToInt32(x.noid)); });
                    }
                }
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod());
            }
        }
    }
}
