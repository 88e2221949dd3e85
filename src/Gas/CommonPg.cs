namespace PELBETOR.Gas
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Thư vện kết nối tới CSDL PG
    /// </summary>
    public class CommonPg
    {
        /// <summary>
        /// Giải mã Decrypt
        /// </summary>
        /// <param name="strText">Giá trị chuổi</param>
        /// <returns>Trả kết quả chuổi decrypto</returns>
        public static string Decrypt(string strText)
        {
            string sEncrptKey = "CHANGEME";
            byte[] byKey = new byte[0];
            byte[] IV = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };
            // This buffer is replaced by the Base64 result at the first line inside the try. The
            // Length read here happens outside the try, so a null strText throws
            // NullReferenceException instead of returning a message.
            byte[] inputByteArray = new byte[strText.Length];

            try
            {
                // DES needs exactly 8 key bytes, so only the first 8 characters are used. A key
                // shorter than 8 characters makes Substring throw, which the catch turns into a
                // returned message.
                byKey = System.Text.Encoding.UTF8.GetBytes(sEncrptKey.Substring(0, 8));
                var des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(strText);
                var ms = new MemoryStream();
                var cs = new CryptoStream(ms, des.CreateDecryptor(byKey, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock processes the last block and strips the padding. Without it, the
                // final up to 8 bytes of plain text would be missing from ms.
                cs.FlushFinalBlock();
                Encoding encoding = Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (Exception e)
            {
                // Every failure returns the exception's message instead of throwing. Examples are
                // invalid Base64, wrong padding, or a mismatched key or IV. The result is then
                // used as if it were the plain text.
                return e.Message;
            }
        }

        /// <summary>
        /// Mã hóa theo encrypt
        /// </summary>
        /// <param name="strText">Giá trị chuổi</param>
        /// <returns>Kết quả chuổi chuổi encrypt</returns>
        public static string Encrypt(string strText)
        {
            string sEncrptKey = "CHANGEME";
            byte[] byKey = new byte[0];
            byte[] IV = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };

            try
            {
                // Key and IV must stay identical to those in Decrypt, or values written by one
                // cannot be read by the other.
                byKey = System.Text.Encoding.UTF8.GetBytes(sEncrptKey.Substring(0, 8));
                var des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(strText);
                var ms = new MemoryStream();
                var cs = new CryptoStream(ms, des.CreateEncryptor(byKey, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                // DES works on 8-byte blocks with padding. A 3-byte text becomes 8 bytes, which is
                // 12 Base64 characters. An 8-byte text gains a full padding block and becomes 16
                // bytes.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception e)
            {
                // A null strText makes GetBytes throw inside the try, so the exception message is
                // returned rather than thrown.
                return e.Message;
            }
        }

        /// <summary>
        /// Đường dẫn gọi tới EXE chứa Name Entry và giá trị để kết nối tới CSDL
        /// </summary>
        public string PathExeXml = "";

        /// <summary>
        /// Tên máy chủ CSDL
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Cổng kết nối tới CSDL
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Tên đăng nhập CSDL
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Mật khẩu
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// CSDL chính kết nối PELBETOR
        /// </summary>
        public string DataBase { get; set; }

        /// <summary>
        /// CSDL Ứng dụng kết nối PELBETOR
        /// </summary>
        public string DataBase_app
        {
            get
            {
                // For DataBase "Sales" this gives "Sales_app", which the connection string lowers
                // to "sales_app". A null DataBase gives "_app".
                return DataBase + "_app";
            }
        }

        /// <summary>
        /// Chuỗi kết nối CSDL PELBETOR
        /// </summary>
        public string ConnectionString
        {
            get
            {
                var sConnstring = "";
                // Values are inserted without quoting, so none of them may contain ';'.
                sConnstring += string.Format("Server={0};", Server);
                sConnstring += string.Format("Port={0};", Port);
                sConnstring += string.Format("User Id={0};", Username);
                sConnstring += string.Format("Password={0};", Password);
                // PostgreSQL folds unquoted names to lower case, so the name is lowered before
                // use. A null DataBase throws NullReferenceException here.
                sConnstring += string.Format("Database={0};", DataBase.ToLower());
                sConnstring += string.Format("encoding=unicode;");
                // Npgsql reads CommandTimeout in seconds: 10000 s is about 2 h 47 min.
                sConnstring += string.Format("CommandTimeout = 10000;");
                sConnstring += string.Format("Preload Reader = true;");
                sConnstring += string.Format("SSL=true;");
                // With pooling off, every Open creates a new physical connection and every Close
                // ends it.
                sConnstring += string.Format("Pooling=false;");
                return sConnstring;
            }
        }

        /// <summary>
        /// Chuỗi kết nối CSDL PELBETOR ứng dụng
        /// </summary>
        public string ConnectionString_app
        {
            get
            {
                var sConnstring = "";
                sConnstring += string.Format("Server={0};", Server);
                sConnstring += string.Format("Port={0};", Port);
                sConnstring += string.Format("User Id={0};", Username);
                sConnstring += string.Format("Password={0};", Password);
                sConnstring += string.Format("Database={0};", DataBase_app.ToLower());
                sConnstring += string.Format("encoding=unicode;");
                sConnstring += string.Format("CommandTimeout = 10000;");
                sConnstring += string.Format("Preload Reader = true;");
                sConnstring += string.Format("SSL=true;");
                sConnstring += string.Format("Pooling=false;");
                return sConnstring;
            }
        }

        /// <summary>
        /// Chuỗi kết nối tới CSDL chung
        /// </summary>
        public string ConnectionString_nodb
        {
            get
            {
                // There is no Database key, so this string serves server-level statements such as
                // CREATE and DROP DATABASE.
                var sConnstring = "";
                sConnstring += string.Format("Server={0};", Server);
                sConnstring += string.Format("Port={0};", Port);
                sConnstring += string.Format("User Id={0};", Username);
                sConnstring += string.Format("Password={0};", Password);
                sConnstring += string.Format("encoding=unicode;");
                sConnstring += string.Format("CommandTimeout = 10000;");
                sConnstring += string.Format("Preload Reader = true;");
                sConnstring += string.Format("SSL=true;");
                sConnstring += string.Format("Pooling=false;");
                return sConnstring;
            }
        }

        /// <summary>
        /// Chuỗi kết nối với dbname
        /// </summary>
        /// <param name="dbname">Tên CSDL cần kết nối</param>
        /// <returns>Chuỗi kết nối tới dbname</returns>
        public string ConnectionStringByDbname(string dbname)
        {
            var sConnstring = "";
            sConnstring += string.Format("Server={0};", Server);
            sConnstring += string.Format("Port={0};", Port);
            sConnstring += string.Format("User Id={0};", Username);
            sConnstring += string.Format("Password={0};", Password);
            // A null dbname throws NullReferenceException.
            sConnstring += string.Format("Database={0};", dbname.ToLower());
            sConnstring += string.Format("encoding=unicode;");
            sConnstring += string.Format("CommandTimeout = 10000;");
            sConnstring += string.Format("Preload Reader = true;");
            sConnstring += string.Format("SSL=true;");
            sConnstring += string.Format("Pooling=false;");
            return sConnstring;
        }

        /// <summary>
        /// Both stay "" until LoadNpgsql sets them. NpgsqlType treats "" as "not resolved yet".
        /// </summary>
        string PathNpgsql_dll = "";
        string PathMono_Security_dll = "";

        /// <summary>
        /// Các file đã nạp vào AppDomain.CurrentDomain, mỗi file chỉ đọc và nạp một lần
        /// </summary>
        static List<string> lsFileLoaded = new List<string>();

        /// <summary>
        /// Nạp file vào AppDomain.CurrentDomain khi chưa nạp
        /// </summary>
        /// <param name="pathFile">Đường dẫn file dll</param>
        static void LoadAssemblyOnce(string pathFile)
        {
            // This list is static, so each path is loaded at most once per process across all
            // CommonPg instances.
            if (lsFileLoaded.Contains(pathFile)) return;
            // The image is loaded from bytes, so the file on disk is not held open and a later
            // copy can overwrite it.
            AppDomain.CurrentDomain.Load(File.ReadAllBytes(pathFile));
            // The path is recorded only after Load succeeds, so a failed load is tried again on
            // the next call. Paths are compared as exact strings: the same file reached through a
            // differently written path loads again.
            lsFileLoaded.Add(pathFile);
        }

        /// <summary>
        /// Khởi tạo thư viện từ file xml cấu hình
        /// </summary>
        /// <param name="pathExeXml">Đường dẫn file xml chứa Name Entry</param>
        public CommonPg(string pathExeXml)
        {
            // The two assembly paths are set here, before any entry is read.
            LoadNpgsql();
            PathExeXml = pathExeXml;
            // A missing entry or a missing file gives "" without calling Decrypt. A found entry
            // whose value cannot be decrypted gives Decrypt's error message.
            Server = GetValueEntry("Server");
            Port = GetValueEntry("Port");
            Username = GetValueEntry("UserName");
            Password = GetValueEntry("Password");
            DataBase = GetValueEntry("DataBase");
        }

        /// <summary>
        /// Khởi tạo thư viện với thông tin kết nối
        /// </summary>
        /// <param name="server">Tên máy chủ CSDL</param>
        /// <param name="port">Cổng kết nối</param>
        /// <param name="username">Tên đăng nhập</param>
        /// <param name="password">Mật khẩu</param>
        /// <param name="database">Tên CSDL</param>
        public CommonPg(string server, string port, string username, string password, string database)
        {
            LoadNpgsql();
            PathExeXml = "";
            Server = server;
            Port = port;
            Username = username;
            Password = password;
            DataBase = database;
        }

        /// <summary>
        /// Lấy giá trị Entry trong file xml và giải mã
        /// </summary>
        /// <param name="nameEntry">Tên Entry</param>
        /// <returns>Giá trị đã giải mã</returns>
        string GetValueEntry(string nameEntry)
        {
            var sValue = "";
            if ((nameEntry ?? "") == "") return sValue;
            // PathExeXml is "" when the server-and-credentials constructor is used, so every
            // lookup returns "".
            if (!File.Exists(PathExeXml)) return sValue;
            var lines = File.ReadAllLines(PathExeXml);
            if (lines == null || lines.Length == 0) return sValue;
            var startEntry = "<entry name=";
            var endEntry = "</entry>";
            // Each entry must sit on one line containing the opening tag, the closing tag and the
            // quoted name. Quoting the name keeps "Port" from matching an entry named "Ports".
            // Both sides pass through CommonMethod.ToTUpper before comparing.
            var lsEntry = lines.Where(line =>
                CommonMethod.ToTUpper(line ?? "").Contains(CommonMethod.ToTUpper(startEntry))
                && CommonMethod.ToTUpper(line ?? "").Contains(CommonMethod.ToTUpper(endEntry))
                && CommonMethod.ToTUpper(line ?? "").Contains(CommonMethod.ToTUpper("\"" + nameEntry + "\"")));
            if (lsEntry != null && lsEntry.Any())
            {
                // With duplicate entries, only the first matching line is used.
                sValue = lsEntry.First().TrimStart();
                // Example: `  <entry name="Port">abc==</entry>` becomes `abc==` after the trim and
                // the five removals, and that text is then passed to Decrypt.
                sValue = CommonMethod.ReplaceIgnoreCase(sValue, startEntry, "");
                sValue = CommonMethod.ReplaceIgnoreCase(sValue, endEntry, "");
                sValue = CommonMethod.ReplaceIgnoreCase(sValue, "\"", "");
                sValue = CommonMethod.ReplaceIgnoreCase(sValue, nameEntry, "");
                sValue = CommonMethod.ReplaceIgnoreCase(sValue, ">", "");
                sValue = Decrypt(sValue);
            }
            return sValue;
        }

        /// <summary>
        /// Nạp Npgsql vào AppDomain.CurrentDomain
        /// </summary>
        void LoadNpgsql()
        {
            try
            {
                var PathDir = Path.Combine(Path.GetTempPath(), "PELBETOR", "LoadNpgsql");
                PathNpgsql_dll = Path.Combine(PathDir, "Npgsql.dll");
                PathMono_Security_dll = Path.Combine(PathDir, "Mono.Security.dll");
                // Mono.Security.dll is handled after Npgsql.dll. Each file has its own try, so a
                // failure on one never stops the other.
                var PathFiles = new List<string>() { PathNpgsql_dll, PathMono_Security_dll };
                CommonMethod.CreateDirAndWarnForce(PathDir);
                PathFiles.ForEach(file =>
                {
                    // A copy already in the temp folder is loaded as is and never refreshed from
                    // the program folder.
                    if (File.Exists(file))
                    {
                        try
                        {
                            LoadAssemblyOnce(file);
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            // Searches the running program's folder and all subfolders for a file
                            // with the same name.
                            var lsFile2Copy = Directory.GetFiles(CommonMethod.GetDirectoryName(CommonVar.PathDirExeRunning), CommonMethod.GetFileName(file), SearchOption.AllDirectories).ToList();
                            if (lsFile2Copy != null && lsFile2Copy.Any())
                            {
                                // When several copies exist, the one with the newest LastWriteTime
                                // is used.
                                var fPath = lsFile2Copy.OrderBy(x => new FileInfo(x).LastWriteTime).Last();
                                CommonMethod.FileCopyToTryOverwrite(fPath, file, 1, 2);
                            }
                        }
                        catch { }
                        if (!File.Exists(file))
                        {
                            // Download is only the last resort, after the local search and copy
                            // left no file.
                            CommonMethod.CheckAndDownloadFile(file, null);
                        }
                        if (File.Exists(file))
                        {
                            try
                            {
                                // Load failures are swallowed here. A missing or unloadable
                                // assembly surfaces later, in NpgsqlType, as a null Type.
                                LoadAssemblyOnce(file);
                            }
                            catch { }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Only errors outside the per-file try blocks reach here, such as building the
                // paths or creating the folder. They are logged and rethrown, which fails the
                // constructor.
                CommonMethod.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Lấy kiểu lưu trữ npgsql
        /// </summary>
        /// <param name="fullClassname">Tên đầy đủ</param>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        Type NpgsqlType(string fullClassname)
        {
            // Empty path means LoadNpgsql has not set it yet. The load is also retried when the
            // file has since been removed from the temp folder.
            if (PathNpgsql_dll == "" || !File.Exists(PathNpgsql_dll))
                LoadNpgsql();
            // Mono.Security.dll is loaded before any Npgsql type is resolved.
            if (File.Exists(PathMono_Security_dll))
            {
                try
                {
                    LoadAssemblyOnce(PathMono_Security_dll);
                }
                catch { }
            }
            if (File.Exists(PathNpgsql_dll))
            {
                // The returned Type comes from the assembly loaded by path here, not from the copy
                // loaded from bytes in LoadAssemblyOnce, so all Npgsql objects this class creates
                // share this one assembly's types.
                return Assembly.LoadFile(PathNpgsql_dll).GetType(fullClassname);
            }
            // Null reaches Activator.CreateInstance in the callers, which then throws
            // ArgumentNullException.
            return null;
        }

        /// <summary>
        /// Khởi tạo NpgsqlConnection
        /// </summary>
        /// <param name="connectionString">Chuỗi kết nối</param>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        object NpgsqlConnection(string connectionString)
        {
            Type npgsqlConnectionType = NpgsqlType("Npgsql.NpgsqlConnection");
            object npgsqlConnection = Activator.CreateInstance(npgsqlConnectionType, new object[] { connectionString });
            return npgsqlConnection;
        }

        /// <summary>
        /// Khởi tạo NpgsqlCommand
        /// </summary>
        /// <param name="sql">Chuỗi sql</param>
        /// <param name="npgsqlConnection">NpgsqlConnection</param>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        object NpgsqlCommand(string sql, object npgsqlConnection)
        {
            Type npgsqlCommandType = NpgsqlType("Npgsql.NpgsqlCommand");
            object npgsqlCommand = Activator.CreateInstance(npgsqlCommandType, new object[] { sql, npgsqlConnection });
            return npgsqlCommand;
        }

        /// <summary>
        /// Khởi tạp NpgsqlDataAdapter
        /// </summary>
        /// <param name="selectCommand">selectCommand</param>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        object NpgsqlDataAdapter(object selectCommand)
        {
            Type npgsqlDataAdapterType = NpgsqlType("Npgsql.NpgsqlDataAdapter");
            object npgsqlDataAdapter;
            // A null command selects the parameterless constructor. Otherwise the adapter is built
            // around the given select command.
            if (selectCommand == null)
                npgsqlDataAdapter = Activator.CreateInstance(npgsqlDataAdapterType);
            else
                npgsqlDataAdapter = Activator.CreateInstance(npgsqlDataAdapterType, new object[] { selectCommand });
            return npgsqlDataAdapter;
        }

        /// <summary>
        /// Khởi tạo NpgsqlDataAdapter
        /// </summary>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        object NpgsqlDataAdapter()
        {
            Type npgsqlDataAdapterType = NpgsqlType("Npgsql.NpgsqlDataAdapter");
            object npgsqlDataAdapter = Activator.CreateInstance(npgsqlDataAdapterType);
            return npgsqlDataAdapter;
        }

        /// <summary>
        /// Khởi tạo LargeObjectManager
        /// </summary>
        /// <param name="NpgsqlConnection">NpgsqlConnection</param>
        /// <returns>Kiểu dữ liệu object trả về</returns>
        object LargeObjectManager(object NpgsqlConnection)
        {
            Type largeObjectManagerType = NpgsqlType("NpgsqlTypes.LargeObjectManager");
            object largeObjectManager = Activator.CreateInstance(largeObjectManagerType, new object[] { NpgsqlConnection });
            return largeObjectManager;
        }

        /// <summary>
        /// Kiểm tra kết nối CSDL
        /// </summary>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Trả kết nối thành công hay là thất bại</returns>
        bool CheckConnectDb(v_PGDatabase vPgDb, string nameDb)
        {
            // The connection is created before the try, so a failure to resolve the Npgsql type
            // escapes as an exception instead of returning false.
            object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
            try
            {
                // Reflection Invoke wraps errors raised by the provider in
                // TargetInvocationException. Any caller catching provider errors sees that
                // wrapper, with the provider's error as InnerException.
                NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                return true;
            }
            catch
            {
                // Any failure while opening, whatever its cause, is reported only as false.
                return false;
            }
            finally
            {
                if (NpgsqlConnection != null)
                    NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
            }
        }

        /// <summary>
        /// Kiểm tra kết nối CSDL
        /// </summary>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <returns>Trả kết nối thành công hay là thất bại</returns>
        public bool CheckConnectDb(v_PGDatabase vPgDb)
        {
            return CheckConnectDb(vPgDb, "");
        }

        /// <summary>
        /// Kiểm tra kết nối CSDL
        /// </summary>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Trả kết nối thành công hay là thất bại</returns>
        public bool CheckConnectDb(string nameDb)
        {
            return CheckConnectDb(v_PGDatabase.NoneDb, nameDb);
        }

        /// <summary>
        /// Kiểm tra kết nối CSDL
        /// </summary>
        /// <returns>Trả kết nối thành công hay là thất bại</returns>
        public bool CheckConnectNoDb()
        {
            return CheckConnectDb(v_PGDatabase.NoneDb, "");
        }

        /// <summary>
        /// Lấy chuỗi kết nối
        /// </summary>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu chuỗi trả về</returns>
        string GetConnectionString(v_PGDatabase vPgDb, string nameDb)
        {
            var sConnstring = "";
            switch (vPgDb)
            {
                case v_PGDatabase.MainDb:
                    sConnstring = ConnectionString;
                    break;
                case v_PGDatabase.AppDb:
                    sConnstring = ConnectionString_app;
                    break;
                // MainDb and AppDb ignore nameDb. NoneDb with an empty name connects with no
                // Database key. Any other enum value yields "".
                case v_PGDatabase.NoneDb:
                    sConnstring = CommonMethod.IsEmptyOnGas(nameDb) ? ConnectionString_nodb : ConnectionStringByDbname(nameDb);
                    break;
            }
            return sConnstring;
        }

        /// <summary>
        /// Lấy string
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu chuỗi trả về</returns>
        string GetString(string sSQL, v_PGDatabase vPgDb, string nameDb)
        {
            object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
            try
            {
                NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                object NpgsqlCommand = this.NpgsqlCommand(sSQL, NpgsqlConnection);
                // Both "no row" and a SQL NULL give "", because DBNull.ToString() returns an empty
                // string. DeleteLargeObject relies on this to detect a missing oid.
                return NpgsqlCommand.GetType().GetMethod("ExecuteScalar").Invoke(NpgsqlCommand, null)?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
            }
        }

        /// <summary>
        /// Lấy string CSDL chính
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu chuỗi trả về</returns>
        public string GetString(string sSQL, v_PGDatabase vPgDb)
        {
            return GetString(sSQL, vPgDb, "");
        }

        /// <summary>
        /// Lấy string nameDb
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu chuỗi trả về</returns>
        public string GetString(string sSQL, string nameDb)
        {
            return GetString(sSQL, v_PGDatabase.NoneDb, nameDb);
        }

        /// <summary>
        /// Lấy datatable
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu bảng trả về</returns>
        DataTable GetDataTable(string sSQL, v_PGDatabase vPgDb, string nameDb)
        {
            // The connection, command and adapter are created before the try, so type-resolution
            // errors escape without the finally running.
            object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
            DataTable dtData = new DataTable();
            object NpgsqlCommand = this.NpgsqlCommand(sSQL, NpgsqlConnection);
            object NpgsqlDataAdapter = this.NpgsqlDataAdapter(NpgsqlCommand);
            try
            {
                NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                Type NpgsqlDataAdapterType = NpgsqlDataAdapter.GetType();
                // Fill is overloaded, so the DataTable overload is picked by parameter types;
                // looking it up by name alone would throw AmbiguousMatchException.
                MethodInfo fillMethod = NpgsqlDataAdapterType.GetMethod("Fill", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(DataTable) }, null);
                fillMethod.Invoke(NpgsqlDataAdapter, new object[] { dtData });
                return dtData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
            }
        }

        /// <summary>
        /// Lấy datatable CSDL chính
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu bảng trả về</returns>
        public DataTable GetDataTable(string sSQL, v_PGDatabase vPgDb)
        {
            return GetDataTable(sSQL, vPgDb, "");
        }

        /// <summary>
        /// Lấy datatable nameDb
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Kiểu dữ liệu bảng trả về</returns>
        public DataTable GetDataTable(string sSQL, string nameDb)
        {
            return GetDataTable(sSQL, v_PGDatabase.NoneDb, nameDb);
        }

        /// <summary>
        /// Thực thi câu lệnh 1 chỗ
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        void ExecuteSQL(string sSQL, v_PGDatabase vPgDb, string nameDb)
        {
            if ((sSQL ?? "") == "") return;
            // A U+FEFF byte-order mark, such as one left at the start of text read from a UTF-8
            // file, becomes a space so the server never sees it as part of the first keyword.
            sSQL = sSQL.Replace("\uFEFF", " ");
            // The check looks anywhere in the text, including comments and string literals. A
            // match runs on the server-level connection and ignores vPgDb and nameDb. It runs
            // outside any transaction because PostgreSQL refuses CREATE DATABASE and DROP DATABASE
            // inside a transaction block.
            if (CommonMethod.ToTUpper(sSQL).Contains("CREATE DATABASE") || CommonMethod.ToTUpper(sSQL).Contains("DROP DATABASE"))
            {
                try
                {
                    // The command is built on this connection before Open. The finally closes the
                    // connection whether or not the statement succeeds.
                    object NpgsqlConnection = this.NpgsqlConnection(ConnectionString_nodb);
                    object NpgsqlCommand = this.NpgsqlCommand(sSQL, NpgsqlConnection);
                    try
                    {
                        NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                        MethodInfo executeNonQueryMethod = NpgsqlCommand.GetType().GetMethod("ExecuteNonQuery", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                        executeNonQueryMethod.Invoke(NpgsqlCommand, null);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
                try
                {
                    NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                    // BeginTransaction is picked by its empty parameter list because the name
                    // alone can match more than one overload.
                    MethodInfo beginTransactionMethod = NpgsqlConnection.GetType().GetMethod("BeginTransaction", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                    object NpgsqlTransaction = beginTransactionMethod.Invoke(NpgsqlConnection, null);
                    object NpgsqlCommand = this.NpgsqlCommand(sSQL, NpgsqlConnection);
                    PropertyInfo[] propertiesCommand = NpgsqlCommand.GetType().GetProperties();
                    // The Transaction property is matched by name and by its exact type name. If
                    // the loaded provider exposes no such property, the command runs without the
                    // transaction being assigned to it.
                    var propertiesTransaction = propertiesCommand.Where(x => x.Name == "Transaction" && x.PropertyType.ToString() == "Npgsql.NpgsqlTransaction");
                    if (propertiesTransaction != null && propertiesTransaction.Any())
                    {
                        propertiesTransaction.First().SetValue(NpgsqlCommand, NpgsqlTransaction, null);
                    }
                    try
                    {
                        MethodInfo executeNonQueryMethod = NpgsqlCommand.GetType().GetMethod("ExecuteNonQuery", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                        executeNonQueryMethod.Invoke(NpgsqlCommand, null);
                        MethodInfo commitMethod = NpgsqlTransaction.GetType().GetMethod("Commit", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                        commitMethod.Invoke(NpgsqlTransaction, null);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in ExecuteNonQuery or Commit rolls back the whole text, so a
                        // multi-statement script applies all or nothing. The original exception is
                        // then rethrown.
                        MethodInfo rollbackMethod = NpgsqlTransaction.GetType().GetMethod("Rollback", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                        rollbackMethod.Invoke(NpgsqlTransaction, null);
                        throw ex;
                    }
                    finally
                    {
                        if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                }
            }
        }

        /// <summary>
        /// Thực thi câu lệnh 1 chỗ CSDL chính
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        public void ExecuteSQL(string sSQL, v_PGDatabase vPgDb)
        {
            ExecuteSQL(sSQL, vPgDb, "");
        }

        /// <summary>
        /// Thực thi câu lệnh 1 chỗ nameDb
        /// </summary>
        /// <param name="sSQL">Sql</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        public void ExecuteSQL(string sSQL, string nameDb)
        {
            ExecuteSQL(sSQL, v_PGDatabase.NoneDb, nameDb);
        }

        /// <summary>
        /// Lấy file binary từ file đã lưu tại CSDL
        /// </summary>
        /// <param name="noid">Id file binary</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Trả file byte[]</returns>
        public byte[] GetLargeObject(int noid, v_PGDatabase vPgDb, string nameDb)
        {
            object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
            try
            {
                NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                MethodInfo beginTransactionMethod = NpgsqlConnection.GetType().GetMethod("BeginTransaction", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                // PostgreSQL large-object descriptors are only valid inside a transaction, so
                // every access happens between BeginTransaction and Commit.
                object NpgsqlTransaction = beginTransactionMethod.Invoke(NpgsqlConnection, null);
                try
                {
                    object LargeObjectManager = this.LargeObjectManager(NpgsqlConnection);
                    MethodInfo openMethod = LargeObjectManager.GetType().GetMethod("Open", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int), typeof(int) }, null);
                    object LargeObject = openMethod.Invoke(LargeObjectManager, new object[] { noid, NpgsqlType("NpgsqlTypes.LargeObjectManager").GetField("READWRITE").GetValue(null) });
                    int offset = 0;
                    // The size is cast to int and the whole object is read into one array, so the
                    // object must fit in a single byte array.
                    int length = (int)LargeObject.GetType().GetMethod("Size", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(LargeObject, null);
                    byte[] buf = new byte[length];
                    while (offset < length)
                    {
                        // Each call asks for at most 200 * 1024 = 204 800 bytes. A 512 000-byte
                        // object therefore takes at least three calls: 204 800 + 204 800 + 102
                        // 400.
                        int read = (int)LargeObject.GetType().GetMethod("Read", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(byte[]), typeof(int), typeof(int) }, null).Invoke(LargeObject, new object[] { buf, offset, 200 * 1024 });
                        offset += read;
                    }
                    LargeObject.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(LargeObject, null);
                    NpgsqlTransaction.GetType().GetMethod("Commit", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(NpgsqlTransaction, null);
                    return buf;
                }
                catch (Exception ex_)
                {
                    NpgsqlTransaction.GetType().GetMethod("Rollback", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(NpgsqlTransaction, null);
                    throw ex_;
                }
                finally
                {
                    if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
            }
        }

        /// <summary>
        /// Lấy file binary từ file đã lưu tại CSDL app
        /// </summary>
        /// <param name="noid">Id file binary</param>
        /// <returns>Trả file byte[]</returns>
        public byte[] GetLargeObjectAppDb(int noid)
        {
            return GetLargeObject(noid, v_PGDatabase.AppDb, "");
        }

        /// <summary>
        /// Lưu file binary vào CSDL
        /// </summary>
        /// <param name="bytes">Dữ liệu file</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        /// <returns>Trả id file binary đã lưu</returns>
        public int SaveLargeObject(byte[] bytes, v_PGDatabase vPgDb, string nameDb)
        {
            object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
            try
            {
                NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                MethodInfo beginTransactionMethod = NpgsqlConnection.GetType().GetMethod("BeginTransaction", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null);
                object NpgsqlTransaction = beginTransactionMethod.Invoke(NpgsqlConnection, null);
                try
                {
                    object LargeObjectManager = this.LargeObjectManager(NpgsqlConnection);
                    // The new oid exists only once Commit succeeds. On rollback the object is gone
                    // and the oid must not be kept.
                    int noid = (int)LargeObjectManager.GetType().GetMethod("Create", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null).Invoke(LargeObjectManager, new object[] { NpgsqlType("NpgsqlTypes.LargeObjectManager").GetField("READWRITE").GetValue(null) });
                    object LargeObject = LargeObjectManager.GetType().GetMethod("Open", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int), typeof(int) }, null).Invoke(LargeObjectManager, new object[] { noid, NpgsqlType("NpgsqlTypes.LargeObjectManager").GetField("READWRITE").GetValue(null) });
                    // The whole array is written in one call. An empty array yields an object of
                    // size 0.
                    LargeObject.GetType().GetMethod("Write", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(byte[]) }, null).Invoke(LargeObject, new object[] { bytes });
                    LargeObject.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(LargeObject, null);
                    NpgsqlTransaction.GetType().GetMethod("Commit", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(NpgsqlTransaction, null);
                    return noid;
                }
                catch (Exception ex_)
                {
                    NpgsqlTransaction.GetType().GetMethod("Rollback", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { }, null).Invoke(NpgsqlTransaction, null);
                    throw ex_;
                }
                finally
                {
                    if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
            }
        }

        /// <summary>
        /// Lưu file binary vào CSDL app
        /// </summary>
        /// <param name="bytes">Dữ liệu file</param>
        /// <returns>Trả id file binary đã lưu</returns>
        public int SaveLargeObjectAppDb(byte[] bytes)
        {
            return SaveLargeObject(bytes, v_PGDatabase.AppDb, "");
        }

        /// <summary>
        /// Xóa LargeObject
        /// </summary>
        /// <param name="noid">noid files</param>
        /// <param name="vPgDb">Loại CSDL cần kết nối</param>
        /// <param name="nameDb">Tên CSDL cần kết nối</param>
        public void DeleteLargeObject(int noid, v_PGDatabase vPgDb, string nameDb)
        {
            try
            {
                // noid is an int, so formatting it into the SQL needs no quoting. A missing oid
                // makes the method return without error, so deleting twice is harmless.
                var exist = GetString(string.Format(@"SELECT loid FROM pg_largeobject where loid = {0} LIMIT 1;", noid), vPgDb, nameDb);
                if ((exist ?? "") == "") return;
                object NpgsqlConnection = this.NpgsqlConnection(GetConnectionString(vPgDb, nameDb));
                try
                {
                    NpgsqlConnection.GetType().GetMethod("Open").Invoke(NpgsqlConnection, null);
                    object LargeObjectManager = this.LargeObjectManager(NpgsqlConnection);
                    // Delete runs without an explicit transaction and takes effect as soon as the
                    // call returns.
                    LargeObjectManager.GetType().GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null).Invoke(LargeObjectManager, new object[] { noid });
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (NpgsqlConnection != null) NpgsqlConnection.GetType().GetMethod("Close").Invoke(NpgsqlConnection, null);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Xóa LargeObject
        /// </summary>
        /// <param name="noid">noid files</param>
        public void DeleteLargeObjectAppDb(int noid)
        {
            DeleteLargeObject(noid, v_PGDatabase.AppDb, "");
        }
    }

    /// <summary>
    /// Thư viện kết nối CSDL PG với Name application
    /// </summary>
    public class CommonTblExe : CommonPg
    {
        /// <summary>
        /// Net Application name
        /// </summary>
        string NameExe
        {
            get;
            set;
        }

        /// <summary>
        /// Khởi tạo thư viện
        /// </summary>
        /// <param name="pathApplicationExe">Đường dẫn tới Application Exe</param>
        public CommonTblExe(string pathApplicationExe)
            : base(pathApplicationExe + ".xml")
        {
            // pathApplicationExe is the program path without ".xml". For "Tool.exe" the base class
            // reads "Tool.exe.xml" and NameExe becomes "Tool.exe".
            this.NameExe = Path.GetFileName(pathApplicationExe);
        }
    }
}
