/*
 * Exercises CommonGas and the Drive helpers of CommonMethod against a GasServer over the folder
 * held in drive. xUnit builds a new instance for each test, so every test gets its own folder and
 * server. The constructor takes a free port by binding a TcpListener to port 0, releases it,
 * starts the server there and points CommonVar.UrlGas at it, so script URLs built on
 * script.google.com reach the local server. Several tests stop the server midway to check what the
 * calls give when no script can be reached.
 */
using PELBETOR.Stubs.Gas;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PELBETOR.Gas.Tests
{
    public class CommonGasTests : IDisposable
    {
        readonly string drive = Pg.NewDir();
        readonly GasServer server;

        public CommonGasTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = new GasServer(port, drive);
            server.Start();
            CommonVar.UrlGas = "http://127.0.0.1:" + port;
        }

        public void Dispose() => server.Stop();

        /// <summary>
        /// Gives the path of name in a Drive folder, writing content there only when it is given;
        /// without content it just builds the path for reading what a call wrote. The folder must
        /// already exist.
        /// </summary>
        string OnDrive(string folder, string name, string content = null)
        {
            var path = Path.Combine(drive, folder, name);
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void FindUrl_TakesTheLiveUrl_ElseTheOneGetLinkByMethodGives()
        {
            // The default id comes from DefaultId: GetFileById gets an underscore before each
            // capital that follows a small letter, Get_File_By_Id, and is upper-cased to
            // GET_FILE_BY_ID.
            const string urlFileById = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_GET_FILE_BY_ID/exec";
            Assert.True(CommonGas.IsGasConnected);
            Assert.Equal(urlFileById, CommonGas.FindUrl(v_Gasscript.GetFileById));
            var id = CommonGas.Runcode_doPost("HosApplication", "run.txt", "mã");
            Assert.Equal("mã", File.ReadAllText(OnDrive("HosApplication", "run.txt")));

            // From here the server no longer answers at the default GetFileById id, so the asserts
            // expect FindUrl to report the new URL and GetFileById to reach the file through it.
            File.WriteAllText(Path.Combine(drive, ".deployments"), "GetFileById=NEW_FILE_BY_ID");

            Assert.Equal("https://script.google.com/macros/s/NEW_FILE_BY_ID/exec", CommonGas.FindUrl(v_Gasscript.GetFileById));
            Assert.Equal("run.txt", CommonGas.GetFileById(id).name);

            // With the server down the asserts expect IsGasConnected false, FindUrl back on the
            // default URL although .deployments still names the new id, null from the lookups and
            // an empty string from Runcode_doPost.
            server.Stop();

            Assert.False(CommonGas.IsGasConnected);
            Assert.Equal(urlFileById, CommonGas.FindUrl(v_Gasscript.GetFileById));
            Assert.Null(CommonGas.GetFileById(id));
            Assert.Null(CommonGas.GetListFileInFolder("HosApplication"));
            Assert.Equal("", CommonGas.Runcode_doPost("HosApplication", "run.txt", "x"));
        }

        [Fact]
        public void ListingAndLookup_AnswerFromTheDriveFolders()
        {
            OnDrive("HosAllReferencesDll", "a.dll", "A");
            OnDrive("HosAllReferencesDll", "b.dll", "B");

            var files = CommonGas.GetListFileInFolder("HosAllReferencesDll");
            Assert.Equal(new[] { "a.dll", "b.dll" }, files.Select(x => x.name));
            Assert.Equal(CommonMethod.GetMD5Checksum(OnDrive("HosAllReferencesDll", "b.dll")), files[1].md5checksum);
            Assert.Equal(files[0].id, CommonGas.GetFileInFolder("a.dll", v_GasFolder.HosAllReferencesDll).id);
            Assert.Equal("b.dll", CommonGas.GetFileById(CommonGas.GetFileInFolder("b.dll", "HosAllReferencesDll").id).name);
            Assert.Null(CommonGas.GetFileInFolder("c.dll", "HosAllReferencesDll"));
            // A missing folder gives an empty list, not null: the server answers with an empty
            // JSON array, while null is what the calls give with the server down.
            Assert.Empty(CommonGas.GetListFileInFolder("NoSuchFolder"));
            Assert.Equal(new[] { "ApplicationExe", "HosAllReferencesDll", "HosApplication" }, CommonGas.GetListFolderInDrive().Select(x => x.name));

            Assert.Null(CommonGas.GetDescriptionFolder("HosAllReferencesDll"));
            Assert.Equal("HosAllReferencesDll", CommonGas.SetDescriptionByAllFilesInFolder("HosAllReferencesDll").name);
            // c.dll arrives after the description was saved, so the next asserts show the
            // description is a snapshot holding only a.dll and b.dll, and that the folder listing
            // carries the same text.
            OnDrive("HosAllReferencesDll", "c.dll", "C");

            Assert.Equal(new[] { "a.dll", "b.dll" }, CommonGas.GetDescriptionFolder("HosAllReferencesDll").Select(x => x.name));
            Assert.Contains("b.dll", CommonGas.GetListFolderInDrive().Single(x => x.name == "HosAllReferencesDll").description);
        }

        [Fact]
        public void CreateAndUpload_PutTheFilesInTheirFolder()
        {
            var local = Path.Combine(Pg.NewDir(), "bin.dat");
            File.WriteAllBytes(local, Pg.Bytes(70000, 7));
            const string urlUpload = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_UPLOAD_FILE_IN_FOLDER/exec";
            const string urlCreate = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID_CREATE_TEXT_FILE_IN_FOLDER/exec";

            // HosApplication/log does not exist yet; the server creates the folder path before
            // writing.
            var text = CommonGas.CreateTextFileInFolder("HosApplication/log", "a.txt", "01", "Khoa khám bệnh");
            var textByUrl = CommonGas.CreateTextFileInFolderByUrl(urlCreate, "HosApplication", "b.txt", "b");
            var upload = CommonGas.UploadFileInFolder("ApplicationExe", local);
            var uploadByUrl = CommonGas.UploadFileInFolderByUrl(urlUpload, "NewFolder", local);

            Assert.Equal("Khoa khám bệnh", File.ReadAllText(OnDrive("HosApplication/log", "a.txt"), Encoding.UTF8));
            Assert.Equal("a.txt", CommonGas.GetListFileInFolder("HosApplication/log").Single().name);
            Assert.Equal("b", File.ReadAllText(OnDrive("HosApplication", "b.txt")));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(OnDrive("ApplicationExe", "bin.dat")));
            Assert.Equal(CommonMethod.GetMD5Checksum(local), upload.md5checksum);
            Assert.Equal(upload.md5checksum, CommonGas.GetFileInFolder("bin.dat", "NewFolder").md5checksum);
            Assert.Equal(new[] { "a.txt", "b.txt", "bin.dat", "bin.dat" }, new[] { text, textByUrl, upload, uploadByUrl }.Select(x => x.name));
            Assert.Null(CommonGas.UploadFileInFolder("ApplicationExe", local + ".missing"));
            // Replacing CREATE with NONE gives the id YOUR_DEPLOYMENT_ID_NONE_TEXT_FILE_IN_FOLDER,
            // which matches no script, so the server answers 404 and the call must give null.
            Assert.Null(CommonGas.CreateTextFileInFolderByUrl(urlCreate.Replace("CREATE", "NONE"), "HosApplication", "c.txt", "c"));
        }

        [Fact]
        public void CheckAndDownloadFile_DownloadsOnlyAMissingOrDifferentFile()
        {
            var path = Path.Combine(Pg.NewDir(), "x.dll");
            OnDrive("HosAllReferencesDll", "x.dll", "v1");

            // The local file is absent and no file info is passed, so the call must fetch x.dll
            // from HosAllReferencesDll by its name.
            Assert.Equal(path, CommonMethod.CheckAndDownloadFile(path, null));
            Assert.Equal("v1", File.ReadAllText(path));
            // The write time is set back and checked afterwards to prove that the second call,
            // with the file present and no info, leaves the file untouched.
            File.SetLastWriteTime(path, new DateTime(2001, 1, 1));
            Assert.Equal(path, CommonMethod.CheckAndDownloadFile(path, null));
            Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTime(path));

            OnDrive("HosAllReferencesDll", "x.dll", "v2");
            // With the Drive file's info, whose md5 now differs from the local copy, the file must
            // be downloaded again.
            Assert.Equal(path, CommonMethod.CheckAndDownloadFile(path, CommonGas.GetFileInFolder("x.dll", "HosAllReferencesDll")));
            Assert.Equal("v2", File.ReadAllText(path));
            Assert.Equal("", CommonMethod.CheckAndDownloadFile(Path.Combine(Pg.NewDir(), "none.dll"), null));
        }

        [Fact]
        public void LoadNpgsql_GetsTheDllFromTheDrive_WhenNoneIsNearTheProgram()
        {
            // The npgsql folder beside the running program holds the Npgsql.dll used by the other
            // tests; it is copied to the Drive folder and moved away, so the connection can only
            // get the dll by downloading it.
            var dirStub = Path.Combine(CommonVar.PathDirExeRunning, "npgsql");
            var pathLoaded = Path.Combine(Path.GetTempPath(), "PELBETOR", "LoadNpgsql", "Npgsql.dll");
            File.Copy(Path.Combine(dirStub, "Npgsql.dll"), OnDrive("HosAllReferencesDll", "Npgsql.dll"));
            Directory.Move(dirStub, dirStub + ".away");
            try
            {
                File.Delete(pathLoaded);
                var pg = Pg.Connect("postgres");
                Assert.Equal(CommonMethod.GetMD5Checksum(OnDrive("HosAllReferencesDll", "Npgsql.dll")), CommonMethod.GetMD5Checksum(pathLoaded));
                Assert.Equal("1", pg.GetString("SELECT 1", v_PGDatabase.MainDb));
            }
            finally
            {
                // Moved back in finally so later tests still find the dll beside the program even
                // when an assert fails.
                Directory.Move(dirStub + ".away", dirStub);
            }
        }

        [Fact]
        public void FindAssemblyByResolveEventArgs_DownloadsWhenUp_SearchesNearTheProgramWhenDown()
        {
            var pathBeside = Path.Combine(CommonVar.PathDirExeRunning, "ResolveMe.dll");
            OnDrive("HosAllReferencesDll", "ResolveMe.dll", "dll");
            var args = new ResolveEventArgs("ResolveMe, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
            try
            {
                var pathDownloaded = Path.Combine(Path.GetTempPath(), "ResolveError", CommonVar.NameExeRunning, "ResolveMe.dll");
                // With the server up the asserts expect the dll downloaded to a temp folder named
                // after the running program, and a copy also written beside the program.
                Assert.Equal(new[] { pathDownloaded }, CommonGas.FindAssemblyByResolveEventArgs(args));
                Assert.Equal("dll", File.ReadAllText(pathBeside));
                Assert.True(File.Exists(pathDownloaded));

                server.Stop();

                // With the server down, the file left beside the program by the first call is the
                // one returned.
                Assert.Equal(new[] { pathBeside }, CommonGas.FindAssemblyByResolveEventArgs(args));
            }
            finally
            {
                File.Delete(pathBeside);
            }
        }
    }
}
