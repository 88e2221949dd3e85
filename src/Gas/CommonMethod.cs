/*
 * Shared static helpers fall into five groups: null-tolerant string handling, JSON and
 * DataTable-to-object mapping, file copying with retries and MD5 checks, HTTP calls whose
 * script.google.com address can be redirected through CommonVar.UrlGas, and exception logging to a
 * file beside the running program. Most helpers catch their own errors and return "" or false
 * instead of throwing, so callers must check results rather than catch. LogException is the common
 * sink: CreateDirAndWarnForce, FileCopyToTryOverwrite and CheckAndDownloadFile all report failures
 * through it. CheckAndDownloadFile chains the rest: it looks up the Drive entry, compares MD5s,
 * downloads to a temp file, then copies it over the target with retries.
 */
namespace PELBETOR.Gas
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Các hàm dùng chung
    /// </summary>
    public static class CommonMethod
    {
        /// <summary>
        /// Danh sách module: mã module - tập tin thực thi
        /// </summary>
        public static Dictionary<string, string> dicModule = new Dictionary<string, string>()
        {
            { "PrinterSmartOut", "PrinterSmartOut.exe" }
        };

        #region Chuỗi
        public static string ToTFormat(string format, params object[] args)
        {
            // A null format becomes "", which formats to ""; args must still match the
            // placeholders, otherwise string.Format throws FormatException.
            return string.Format(format ?? "", args);
        }

        public static string ToTUpper(string value)
        {
            return (value ?? "").ToUpper();
        }

        /// <summary>
        /// Chuỗi hằng PostgreSQL: trong nháy đơn, nháy đơn bên trong được nhân đôi
        /// </summary>
        public static string ToTPgVar(string value)
        {
            // Doubling embedded quotes keeps the value one literal: O'Brien becomes 'O''Brien',
            // and null becomes ''.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        public static bool IsEmptyOnGas(string value)
        {
            // Whitespace-only text such as "  " also counts as empty.
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotEmptyOnGas(string value)
        {
            return !IsEmptyOnGas(value);
        }

        public static bool EqualsIgnoreCase(string value1, string value2)
        {
            // Null and "" compare equal here because both are turned into "" first.
            return string.Equals(value1 ?? "", value2 ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(string value, string find)
        {
            // A null or empty find becomes "", and IndexOf of "" returns 0, so any value
            // "contains" it.
            return (value ?? "").IndexOf(find ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string ReplaceIgnoreCase(string value, string oldValue, string newValue)
        {
            // Returning early also avoids Regex.Escape and Regex.Replace throwing on a null
            // argument.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(oldValue)) return value ?? "";
            // Regex.Escape makes oldValue match literally, and the MatchEvaluator inserts newValue
            // as is, so "$" in it is not read as a group reference; ("a.B.b", "b", "x") gives
            // "a.x.x".
            return Regex.Replace(value, Regex.Escape(oldValue), m => newValue ?? "", RegexOptions.IgnoreCase);
        }
        #endregion Chuỗi

        #region Json
        public static string SerializeJson(object value)
        {
            // The output is single-line JSON, which keeps each value LogException writes on one
            // log line.
            return JsonConvert.SerializeObject(value, Formatting.None);
        }

        public static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Chuyển các dòng DataTable sang danh sách đối tượng theo tên cột (không phân biệt hoa thường)
        /// </summary>
        public static List<T> ToListEntityOnGas<T>(DataTable dt) where T : new()
        {
            var result = new List<T>();
            if (dt == null) return result;
            // Writable public properties are gathered once, outside the row loop.
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
            foreach (DataRow dr in dt.Rows)
            {
                var item = new T();
                foreach (DataColumn dc in dt.Columns)
                {
                    // The first property whose name matches the column ignoring case receives the
                    // value; columns with no matching property are skipped.
                    var property = properties.FirstOrDefault(p => EqualsIgnoreCase(p.Name, dc.ColumnName));
                    // A DBNull cell is skipped, so the property keeps whatever value the new
                    // object gave it.
                    if (property == null || dr[dc] == DBNull.Value) continue;
                    // For an int? property this gives int, so Convert.ChangeType targets the plain
                    // type; a value that cannot convert, such as "abc" to int, throws out of this
                    // method.
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(dr[dc], type), null);
                }
                result.Add(item);
            }
            return result;
        }
        #endregion Json

        #region File
        public static string CombinePath(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static bool ExistsFile(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Tạo thư mục, lỗi thì ghi log
        /// </summary>
        public static void CreateDirAndWarnForce(string pathDir)
        {
            try
            {
                // CreateDirectory also creates any missing parent folders; a failure is logged,
                // not thrown.
                if (!Directory.Exists(pathDir)) Directory.CreateDirectory(pathDir);
            }
            catch (Exception ex)
            {
                LogException(ex, pathDir);
            }
        }

        /// <summary>
        /// Chép đè file, thử lại countTry lần, mỗi lần cách nhau secondsWait giây
        /// </summary>
        public static bool FileCopyToTryOverwrite(string pathSource, string pathDest, int countTry, int secondsWait)
        {
            // The loop has no exit condition and ends only by return; countTry of 1 or less means
            // a single attempt.
            for (int i = 1; ; i++)
            {
                try
                {
                    CreateDirAndWarnForce(GetDirectoryName(pathDest));
                    File.Copy(pathSource, pathDest, true);
                    return true;
                }
                catch (Exception ex)
                {
                    // With countTry 3 and secondsWait 1, the third failure is logged and gives
                    // false after two one-second waits; Thread.Sleep blocks the calling thread
                    // meanwhile.
                    if (i >= countTry)
                    {
                        LogException(ex, pathSource, pathDest);
                        return false;
                    }
                    Thread.Sleep(secondsWait * 1000);
                }
            }
        }

        public static string GetMD5Checksum(string pathFile)
        {
            // A missing file gives "", which never equals a stored checksum, so callers treat the
            // file as changed.
            if (!File.Exists(pathFile)) return "";
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(pathFile))
            {
                // BitConverter gives "AB-CD-…"; removing the dashes and lowering the case leaves
                // 32 lowercase hex characters.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Phiên bản file, "" khi file không có
        /// </summary>
        public static string GetVersionStringFile(string pathFile)
        {
            try
            {
                // FileVersion is null when the file has no version resource; a missing path throws
                // and is turned into "" below.
                return FileVersionInfo.GetVersionInfo(pathFile).FileVersion ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Phiên bản assembly từ dữ liệu byte[]
        /// </summary>
        public static string GetVersion(byte[] bytes)
        {
            try
            {
                // Bytes that are not a valid assembly make the load throw, which gives "".
                return Assembly.ReflectionOnlyLoad(bytes).GetName().Version.ToString();
            }
            catch
            {
                return "";
            }
        }
        #endregion File

        #region Web
        /// <summary>
        /// Thay https://script.google.com bằng CommonVar.UrlGas khi có cấu hình
        /// </summary>
        static string ToUrlGas(string url)
        {
            const string urlGoogleScript = "https://script.google.com";
            // The url is returned unchanged when no UrlGas is set or the url points elsewhere.
            if (IsEmptyOnGas(CommonVar.UrlGas) || !(url ?? "").StartsWith(urlGoogleScript)) return url;
            return CommonVar.UrlGas.TrimEnd('/') + url.Substring(urlGoogleScript.Length);
        }

        public static bool CheckIsUrl(string url)
        {
            // Only absolute http or https addresses pass; relative paths, ftp and null give false.
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool CheckAliveUrl(string url)
        {
            try
            {
                // Validation runs on the url as given, before ToUrlGas rewrites it.
                if (!CheckIsUrl(url)) return false;
                var request = (HttpWebRequest)WebRequest.Create(ToUrlGas(url));
                // The timeout is 10 seconds; GetResponse throws WebException for error statuses
                // and timeouts, and both end in false through the catch.
                request.Timeout = 10000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string DownloadString(string url)
        {
            try
            {
                using (var client = new WebClient() { Encoding = Encoding.UTF8 })
                {
                    // Any failure gives "", so callers cannot tell an empty reply from an error.
                    return client.DownloadString(ToUrlGas(url));
                }
            }
            catch
            {
                return "";
            }
        }

        public static string DownloadStringByJsonPost(string url, string json)
        {
            try
            {
                using (var client = new WebClient() { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // A null json is sent as an empty POST body.
                    return client.UploadString(ToUrlGas(url), "POST", json ?? "");
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Tải file từ Drive về pathFile khi chưa có hoặc md5 khác, eGasFile null thì tìm theo tên trong HosAllReferencesDll
        /// </summary>
        /// <returns>Đường dẫn file, "" khi không có gì để tải</returns>
        public static string CheckAndDownloadFile(string pathFile, EGasFile eGasFile)
        {
            try
            {
                // Without an entry, one is looked up by the target's file name in the
                // HosAllReferencesDll folder.
                if (eGasFile == null) eGasFile = CommonGas.GetFileInFolder(GetFileName(pathFile), v_GasFolder.HosAllReferencesDll);
                if (eGasFile == null || IsEmptyOnGas(eGasFile.url)) return "";
                // A local file whose MD5 matches, ignoring case, is kept and no download happens.
                if (ExistsFile(pathFile) && EqualsIgnoreCase(GetMD5Checksum(pathFile), eGasFile.md5checksum)) return pathFile;
                // The download goes to a temp file first, so a failed transfer does not overwrite
                // pathFile.
                var pathTemp = Path.GetTempFileName();
                using (var client = new WebClient())
                {
                    client.DownloadFile(ToUrlGas(eGasFile.url), pathTemp);
                }
                // Up to three copy attempts are made, one second apart.
                FileCopyToTryOverwrite(pathTemp, pathFile, 3, 1);
                File.Delete(pathTemp);
                return ExistsFile(pathFile) ? pathFile : "";
            }
            catch (Exception ex)
            {
                LogException(ex, pathFile);
                return "";
            }
        }
        #endregion Web

        #region Log
        /// <summary>
        /// Ghi lỗi cùng các giá trị vào file log, trả lại chính lỗi đó để throw
        /// </summary>
        public static Exception LogException(Exception ex, params object[] values)
        {
            try
            {
                var sLog = "";
                // The {1} placeholder writes ex.ToString(), so the message and stack trace both
                // reach the log.
                sLog += ToTFormat("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, ex) + Environment.NewLine;
                (values ?? new object[] { }).ToList().ForEach(value =>
                {
                    string sValue;
                    // MemberInfo values are written with ToString; other values are written as
                    // JSON, and if serialization fails ToString is used instead.
                    try { sValue = value is MemberInfo ? value.ToString() : SerializeJson(value); }
                    catch { sValue = value?.ToString() ?? ""; }
                    sLog += "    " + sValue + Environment.NewLine;
                });
                // The log file sits in the running program's folder; any error while writing it is
                // swallowed.
                File.AppendAllText(CombinePath(CommonVar.PathDirExeRunning, v_NameLog.LogException + ".log"), sLog);
            }
            catch { }
            // The same exception is returned, so callers can write throw LogException(ex, ...).
            return ex;
        }
        #endregion Log
    }
}
