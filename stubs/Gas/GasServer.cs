// Stand-in for the deployed Google Apps Script web apps ("Gas") that PELBETOR.Gas.CommonGas calls, which
// cannot be reached from here. It plays them over a local folder standing for Google Drive: each top-level
// sub-folder is a Drive folder, each file in it a Drive file. Scripts answer at /macros/s/<deployment id>/exec,
// file contents at /download?id=. A script that was deployed again (a line "Name=NewId" in <root>/.deployments)
// no longer answers at its old id; GetLinkByMethod?name=Name gives its current URL.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PELBETOR.Stubs.Gas
{
    public class GasServer
    {
        const string ScriptPrefix = "https://script.google.com/macros/s/";
        static readonly string[] Scripts =
        {
            "GetLinkByMethod", "GetListFileInFolder", "GetFileInFolder", "GetFileById", "GetListFolderInDrive",
            "SetDescriptionByAllFilesInFolder", "GetDescriptionFolder", "CreateTextFileInFolder", "UploadFileInFolder", "Runcode_doPost"
        };
        const string DescriptionFile = ".description";

        readonly HttpListener listener = new HttpListener();
        readonly string root;
        readonly string urlSelf;

        public GasServer(int port, string root)
        {
            this.root = Path.GetFullPath(root);
            urlSelf = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(urlSelf + "/");
            foreach (var folder in new[] { "HosAllReferencesDll", "ApplicationExe", "HosApplication" })
                Directory.CreateDirectory(Path.Combine(this.root, folder));
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        static string DefaultId(string script)
        {
            return "YOUR_DEPLOYMENT_ID_" + Regex.Replace(script, "(?<=[a-z])(?=[A-Z])", "_").Replace("__", "_").ToUpper();
        }

        string CurrentId(string script)
        {
            var pathDeployments = Path.Combine(root, ".deployments");
            var redeployed = File.Exists(pathDeployments)
                ? File.ReadAllLines(pathDeployments).Select(x => x.Split('=')).FirstOrDefault(x => x.Length == 2 && x[0].Trim() == script)
                : null;
            return redeployed != null ? redeployed[1].Trim() : DefaultId(script);
        }

        void Handle(HttpListenerContext context)
        {
            var status = 200;
            byte[] answer;
            try
            {
                var query = context.Request.QueryString;
                var match = Regex.Match(context.Request.Url.AbsolutePath, "^/macros/s/([^/]+)/exec$");
                var script = match.Success ? Scripts.FirstOrDefault(x => CurrentId(x) == match.Groups[1].Value) : null;
                if (context.Request.Url.AbsolutePath == "/download" && File.Exists(FromId(query["id"])))
                    answer = File.ReadAllBytes(FromId(query["id"]));
                else if (script == null)
                {
                    status = 404;
                    answer = Encoding.UTF8.GetBytes("Not found");
                }
                else
                {
                    var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    answer = Encoding.UTF8.GetBytes(Run(script, query, body));
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        string Run(string script, System.Collections.Specialized.NameValueCollection query, string body)
        {
            var post = JsonConvert.DeserializeObject<Dictionary<string, string>>(body) ?? new Dictionary<string, string>();
            string Post(string key) => post.TryGetValue(key, out var value) ? value : null;
            var folder = query["folder"] == null ? null : InRoot(query["folder"]);
            object result = null;
            switch (script)
            {
                case "GetLinkByMethod":
                    return query["name"] == null ? "OK" : ScriptPrefix + CurrentId(query["name"]) + "/exec";
                case "GetListFileInFolder":
                    if (folder != null) result = ListFiles(folder);
                    break;
                case "GetFileInFolder":
                    // A name can match only one file here, as a folder on disk holds one file of a
                    // name; a Google Drive folder can hold several files with the same name.
                    if (folder != null && query["name"] != null && File.Exists(Path.Combine(folder, query["name"]))) result = ToFile(Path.Combine(folder, query["name"]));
                    break;
                case "GetFileById":
                    if (File.Exists(FromId(query["id"]))) result = ToFile(FromId(query["id"]));
                    break;
                case "GetListFolderInDrive":
                    result = Directory.GetDirectories(root).OrderBy(x => x).Select(ToFolder).ToList();
                    break;
                case "SetDescriptionByAllFilesInFolder":
                    if (folder != null && Directory.Exists(folder))
                    {
                        File.WriteAllText(Path.Combine(folder, DescriptionFile), JsonConvert.SerializeObject(ListFiles(folder)));
                        result = ToFolder(folder);
                    }
                    break;
                case "GetDescriptionFolder":
                    if (folder != null && File.Exists(Path.Combine(folder, DescriptionFile))) return File.ReadAllText(Path.Combine(folder, DescriptionFile));
                    break;
                case "CreateTextFileInFolder":
                case "UploadFileInFolder":
                case "Runcode_doPost":
                    if (Post("pathFile") == null || Post("nameFile") == null) break;
                    var pathFile = Path.Combine(InRoot(Post("pathFile")), Post("nameFile"));
                    Directory.CreateDirectory(Path.GetDirectoryName(pathFile));
                    if (script == "UploadFileInFolder") File.WriteAllBytes(pathFile, Convert.FromBase64String(Post("contentFile") ?? ""));
                    else File.WriteAllText(pathFile, Post("contentFile") ?? "");
                    if (script == "Runcode_doPost") return ToId(pathFile);
                    result = ToFile(pathFile);
                    break;
            }
            return JsonConvert.SerializeObject(result);
        }

        string InRoot(string folder)
        {
            return Path.Combine(root, folder.Trim('/'));
        }

        /// <summary>
        /// An id here is the file's path below the root in base64, with '+' and '/' swapped for '-'
        /// and '_' and the '=' padding cut, so a rename or move changes it and a file recreated at
        /// the same path gets the old id back; Google Drive keeps one id per file through renames
        /// and moves and gives a new file a new id.
        /// </summary>
        string ToId(string path)
        {
            var relative = path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        string FromId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var base64 = id.Replace('-', '+').Replace('_', '/');
            return Path.Combine(root, Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='))));
        }

        List<Dictionary<string, string>> ListFiles(string folder)
        {
            if (!Directory.Exists(folder)) return new List<Dictionary<string, string>>();
            return Directory.GetFiles(folder).Where(x => !Path.GetFileName(x).StartsWith(".")).OrderBy(x => x).Select(ToFile).ToList();
        }

        Dictionary<string, string> ToFile(string path)
        {
            using (var md5 = MD5.Create())
            {
                return new Dictionary<string, string>
                {
                    { "id", ToId(path) },
                    { "name", Path.GetFileName(path) },
                    { "md5checksum", BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLower() },
                    { "url", urlSelf + "/download?id=" + ToId(path) }
                };
            }
        }

        Dictionary<string, string> ToFolder(string path)
        {
            var pathDescription = Path.Combine(path, DescriptionFile);
            return new Dictionary<string, string>
            {
                { "id", ToId(path) },
                { "name", Path.GetFileName(path) },
                { "description", File.Exists(pathDescription) ? File.ReadAllText(pathDescription) : "" }
            };
        }

        /// <summary>GasStub PORT DRIVE_FOLDER: serves the scripts on http://127.0.0.1:PORT until ended.</summary>
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: mono GasStub.exe PORT DRIVE_FOLDER");
                return;
            }
            new GasServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Gas stand-in on http://127.0.0.1:" + args[0] + " over " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
