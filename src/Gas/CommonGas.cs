/*
 * Reaches a set of Google Apps Script web apps to list, read, create and upload remote files and
 * folders, and locates assembly files for a failed resolve. Every operation gets its script
 * address from FindUrl, which probes the built-in address and, if that does not answer, asks the
 * link-lookup script for a replacement. Reads go through DownloadJson as GET requests with a query
 * string, and writes go through PostJson as JSON POST bodies. Both turn an empty address or any
 * exception into null, so callers see null instead of an error. FindAssemblyByResolveEventArgs
 * uses IsGasConnected to choose between downloading candidate files and searching local folders.
 */
using Newtonsoft.Json.Linq;
using Roo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;

namespace PELBETOR.Gas
{
    public static class CommonGas
    {
        public static string FindUrl(v_Gasscript vGasscript)
        {
            string value = "";
            // GetLinkByMethod is returned without a liveness probe, so IsGasConnected tests
            // exactly this address.
            if (vGasscript == v_Gasscript.GetLinkByMethod) return "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_LINK_BY_METHOD/exec";
            else
            {
                // Enum members without a case leave value as the empty string, which is then
                // probed and, failing that, looked up by name below.
                switch (vGasscript)
                {
                    case v_Gasscript.Get_ApplicationExe_FilesByName: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_APPLICATION_EXE_FILES_BY_NAME/exec"; break;
                    case v_Gasscript.GetListFileInFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_LIST_FILE_IN_FOLDER/exec"; break;
                    case v_Gasscript.GetFileInFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_FILE_IN_FOLDER/exec"; break;
                    case v_Gasscript.GetAllFilesOnDrive: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_ALL_FILES_ON_DRIVE/exec"; break;
                    case v_Gasscript.GetFileById: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_FILE_BY_ID/exec"; break;
                    case v_Gasscript.GetDescriptionFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_DESCRIPTION_FOLDER/exec"; break;
                    case v_Gasscript.SetDescriptionByAllFilesInFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_SET_DESCRIPTION_BY_ALL_FILES_IN_FOLDER/exec"; break;
                    case v_Gasscript.GetListFolderInDrive: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_LIST_FOLDER_IN_DRIVE/exec"; break;
                    case v_Gasscript.CreateTextFileInFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_CREATE_TEXT_FILE_IN_FOLDER/exec"; break;
                    case v_Gasscript.Runcode_doPost: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_RUNCODE_DO_POST/exec"; break;
                    case v_Gasscript.UploadFileInFolder: value = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_UPLOAD_FILE_IN_FOLDER/exec"; break;
                }
                if (CommonMethod.CheckAliveUrl(value)) return value;
                else
                {
                    // The lookup is keyed by the enum member name, for example ?name=GetFileById,
                    // and the whole reply body is taken as the candidate address.
                    string urlNew = CommonMethod.DownloadString("https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_LINK_BY_METHOD/exec?name=" + vGasscript.ToString());
                    // A replacement is used only if it parses as a URL and answers the probe;
                    // otherwise the original address is returned even though its probe failed, so
                    // the later request is what fails.
                    if (CommonMethod.CheckIsUrl(urlNew) && CommonMethod.CheckAliveUrl(urlNew)) return urlNew;
                    return value;
                }
            }
        }
        /// <summary>
        /// Gọi script với query, đọc kết quả json; lỗi thì trả null
        /// </summary>
        static T DownloadJson<T>(v_Gasscript vGasscript, string query) where T : class
        {
            try
            {
                var urlNow = FindUrl(vGasscript);
                // The query is appended as it is, so it must start with "?" or be empty, as the
                // callers below pass it.
                if ((urlNow ?? "") != "")
                {
                    var result = CommonMethod.DownloadString(urlNow + query);
                    // Any download or parse error lands in the catch and becomes null.
                    return CommonMethod.DeserializeJson<T>(result);
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gửi json tới urlNow, đọc kết quả là file; lỗi thì trả null
        /// </summary>
        static EGasFile PostJson(string urlNow, object postDo)
        {
            try
            {
                if ((urlNow ?? "") != "")
                {
                    // The property names of the anonymous object become the JSON keys sent to the
                    // script.
                    var json = CommonMethod.SerializeJson(postDo);
                    var result = CommonMethod.DownloadStringByJsonPost(urlNow, json);
                    // The reply is read as a single EGasFile whatever operation was posted.
                    return CommonMethod.DeserializeJson<EGasFile>(result);
                }
                return null;
            }
            catch { return null; }
        }

        public static List<EGasFile> GetListFileInFolder(string nameFolder)
        {
            // Folder names are URL-encoded so that spaces or '&' in a name do not split the query.
            return DownloadJson<List<EGasFile>>(v_Gasscript.GetListFileInFolder, "?folder=" + HttpUtility.UrlEncode(nameFolder));
        }
        public static EGasFile GetFileById(string id)
        {
            return DownloadJson<EGasFile>(v_Gasscript.GetFileById, "?id=" + HttpUtility.UrlEncode(id));
        }
        public static List<EGasFile> GetDescriptionFolder(string nameFolder)
        {
            return DownloadJson<List<EGasFile>>(v_Gasscript.GetDescriptionFolder, "?folder=" + HttpUtility.UrlEncode(nameFolder));
        }
        public static EGasFile SetDescriptionByAllFilesInFolder(string nameFolder)
        {
            return DownloadJson<EGasFile>(v_Gasscript.SetDescriptionByAllFilesInFolder, "?folder=" + HttpUtility.UrlEncode(nameFolder));
        }
        public static EGasFile GetFileInFolder(string nameFile, string nameFolder)
        {
            // Both values are encoded separately and joined with '&'.
            return DownloadJson<EGasFile>(v_Gasscript.GetFileInFolder, "?name=" + HttpUtility.UrlEncode(nameFile) + "&folder=" + HttpUtility.UrlEncode(nameFolder));
        }
        public static EGasFile GetFileInFolder(string nameFile, v_GasFolder vGasFolder)
        {
            // The enum member name is used as the folder name.
            return GetFileInFolder(nameFile, vGasFolder.ToString());
        }
        public static List<EGasFile> GetListFolderInDrive()
        {
            // This script takes no parameters, so the query is empty.
            return DownloadJson<List<EGasFile>>(v_Gasscript.GetListFolderInDrive, "");
        }
        public static EGasFile CreateTextFileInFolder(string pathFile, string nameFile, string messCode, string contentFile)
        {
            // This variant sends messCode and resolves its address through FindUrl. The ByUrl
            // variant below posts to a caller-supplied address and has no messCode.
            return PostJson(FindUrl(v_Gasscript.CreateTextFileInFolder), new { pathFile = pathFile, nameFile = nameFile, messCode = messCode, contentFile = contentFile });
        }
        public static EGasFile CreateTextFileInFolderByUrl(string url, string pathFile, string nameFile, string contentFile)
        {
            return PostJson(url, new { pathFile = pathFile, nameFile = nameFile, contentFile = contentFile });
        }

        /// <summary>
        /// Returns the raw reply text instead of an EGasFile. It returns "" when the address is
        /// empty or any step throws.
        /// </summary>
        public static string Runcode_doPost(string pathFile, string nameFile, string contentFile)
        {
            try
            {
                var urlNow = FindUrl(v_Gasscript.Runcode_doPost);
                if ((urlNow ?? "") != "")
                {
                    var postDo = new { pathFile = pathFile, nameFile = nameFile, contentFile = contentFile };
                    var json = CommonMethod.SerializeJson(postDo);
                    var result = CommonMethod.DownloadStringByJsonPost(urlNow, json);
                    return result;
                }
                return "";
            }
            catch { return ""; }
        }

        public static EGasFile UploadFileInFolder(string pathFileOnCloud, string pathFileOnLocal)
        {
            return UploadFileInFolderByUrl(FindUrl(v_Gasscript.UploadFileInFolder), pathFileOnCloud, pathFileOnLocal);
        }

        public static EGasFile UploadFileInFolderByUrl(string url, string pathFileOnCloud, string pathFileOnLocal)
        {
            // A missing local file returns null without sending any request.
            if (!CommonMethod.ExistsFile(pathFileOnLocal)) return null;
            // The whole file is read into memory and Base64-encoded into contentFile. It uses the
            // same pathFile/nameFile/contentFile body as text creation, with nameFile taken from
            // the local path.
            return PostJson(url, new { pathFile = pathFileOnCloud, nameFile = CommonMethod.GetFileName(pathFileOnLocal), contentFile = Convert.ToBase64String(File.ReadAllBytes(pathFileOnLocal)) });
        }

        /// <summary>
        /// Each read of this property runs a live network probe.
        /// </summary>
        public static bool IsGasConnected { get => CommonMethod.CheckAliveUrl(FindUrl(v_Gasscript.GetLinkByMethod)); }

        public static List<string> FindAssemblyByResolveEventArgs(ResolveEventArgs args)
        {
            #region Caculation
            var result = new List<string>();
            var resolveArg = new EResolveEventArgs(args);
            // Candidates are kept per running executable under the temp folder, in
            // ResolveError/<exe name>.
            var pathResolveDir = CommonMethod.CombinePath(
                Path.GetTempPath(),
                "ResolveError",
                CommonVar.NameExeRunning
            );
            CommonMethod.CreateDirAndWarnForce(pathResolveDir);
            if (IsGasConnected)
            {
                var pathFileListResolve = new List<string>
                {
                    CommonMethod.CombinePath(pathResolveDir, resolveArg.ResolveName + ".dll"),
                    CommonMethod.CombinePath(pathResolveDir, resolveArg.ResolveName + ".exe")
                };
                // Both the .dll and the .exe candidate are tried. Each one present after the
                // download is copied next to the running executable, and its temp path, not the
                // copy, is added, so the result can hold both.
                pathFileListResolve.ForEach(x =>
                {
                    CommonMethod.CheckAndDownloadFile(x, null);
                    // Existence is checked again after the download attempt, so a candidate that
                    // was not fetched is simply skipped.
                    if (CommonMethod.ExistsFile(x))
                    {
                        CommonMethod.FileCopyToTryOverwrite(x, 
                            CommonMethod.CombinePath(CommonVar.PathDirExeRunning, CommonMethod.GetFileName(x)), 1, 1);
                        result.Add(x);
                    }
                });
            }
            else
            {
                // When offline, the code searches recursively under the directory part of
                // PathDirExeRunning as returned by Path.GetDirectoryName.
                var pathDir = Path.GetDirectoryName(CommonVar.PathDirExeRunning);
                if (Directory.Exists(pathDir))
                {
                    // The "Name*" pattern only pre-filters, so names such as Foo.Extra.dll still
                    // come back here.
                    var resultTemp = Directory.GetFiles(pathDir, resolveArg.ResolveName + "*", SearchOption.AllDirectories).ToList();
                    if (resultTemp != null && resultTemp.Any())
                    {
                        // The name is filled into "{0}.exe|{0}.dll" and upper-cased, and a file is
                        // kept if its upper-cased name occurs inside that text. For Foo, Foo.dll
                        // is kept and Foo.Extra.dll is dropped.
                        resultTemp = resultTemp.Where(x => CommonMethod.ToTUpper(CommonMethod.ToTFormat("{0}.exe|{0}.dll", resolveArg.ResolveName)).Contains(Path.GetFileName(x).ToUpper())).ToList();
                        if (resultTemp != null & resultTemp.Any()) result.AddRange(resultTemp);
                    }
                }
            }
            #endregion Caculation
            // An empty list means no candidate was found either way.
            return result;
        }
    }
}
