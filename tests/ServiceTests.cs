/*
 * These xUnit tests drive the built service over HTTP and look at its data and log folders on
 * disk. Most tests share one Service fixture process and use their own keys so they do not disturb
 * each other. The quota and cleanup tests start separate processes with their own settings.
 * Helpers build the JSON and multipart request bodies and check a stored file's status, media type
 * and bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltara.Client.SharedDataService.Tests
{
    public class ServiceTests : IClassFixture<Service>
    {
        /// <summary>
        /// Bytes the tests expect the service to report as image/png, even when no MIME type is
        /// sent with them.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        /// <summary>
        /// The public properties of ASP.NET Core's IFormFile. The Swagger test checks that none of
        /// them appears in the upload form schema, so the form shows a single binary field rather
        /// than the expanded interface.
        /// </summary>
        private static readonly string[] FormFilePropertyNames = { "ContentType", "ContentDisposition", "Headers", "Length", "Name", "FileName" };

        private readonly Service service;
        private HttpClient Http => service.Http;

        /// <summary>
        /// xUnit builds one Service for the whole class and hands it to every test instance. A null
        /// client means the process has not been started yet, so only the first test starts it and
        /// the rest reuse it.
        /// </summary>
        public ServiceTests(Service service)
        {
            this.service = service;
            if (service.Http == null) service.Start();
        }

        [Fact]
        public async Task JsonDocumentsAreStoredListedAndDeleted()
        {
            // A key may contain slashes; it is sent as the rest of the URL path after api/json/.
            Assert.Equal(HttpStatusCode.Created, (await PutJson(Http, "json/with/slash", "Sliding", 100, new { a = 1 })).StatusCode);
            Assert.Equal(HttpStatusCode.Created, (await PutJson(Http, "json-absolute", "Absolute", 50, new { b = "x" })).StatusCode);

            var sliding = JObject.Parse(await Http.GetStringAsync("api/json/json/with/slash"));
            Assert.Equal(1, (int)sliding["value"]["a"]);
            // The type is sent as its name but read back as a number: Sliding is 1 and Absolute is
            // 0.
            Assert.Equal(1, (int)sliding["expirationType"]);
            var absolute = JObject.Parse(await Http.GetStringAsync("api/json/json-absolute"));
            Assert.Equal("x", (string)absolute["value"]["b"]);
            Assert.Equal(0, (int)absolute["expirationType"]);
            // The answer counts down what is left of an absolute expiry, so 50 seconds stored
            // reads back a little under 50; the lower bound of 40 allows for a slow run.
            Assert.InRange((int)absolute["expirationSeconds"], 40, 50);

            var keys = JsonConvert.DeserializeObject<List<string>>(await Http.GetStringAsync("api/json"));
            Assert.Contains("json/with/slash", keys);
            Assert.Contains("json-absolute", keys);

            Assert.Equal(HttpStatusCode.OK, (await Http.DeleteAsync("api/json/json-absolute")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/json/json-absolute")).StatusCode);
            // Deleting a key that is already gone answers 404, not 200.
            Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync("api/json/json-absolute")).StatusCode);
        }

        [Fact]
        public async Task FilesAreStoredAsBase64ReadBackListedAndDeleted()
        {
            Assert.Equal(HttpStatusCode.Created, (await PutFile(Http, "base64/picture", Png, null)).StatusCode);
            var text = Encoding.UTF8.GetBytes("plain text");
            Assert.Equal(HttpStatusCode.Created, (await PutFile(Http, "base64/note.txt", text, "text/plain")).StatusCode);

            await AssertFile(Http, "base64/picture", Png, "image/png");
            await AssertFile(Http, "base64/note.txt", text, "text/plain");
            var keys = JsonConvert.DeserializeObject<List<string>>(await Http.GetStringAsync("api/files"));
            Assert.Contains("base64/picture", keys);
            Assert.Contains("base64/note.txt", keys);

            // The count is taken beforehand because the shared data folder also holds files from
            // other tests. The delete must remove exactly one file on disk.
            var filesBefore = Directory.GetFiles(service.FilesDir, "*", SearchOption.AllDirectories).Length;
            Assert.Equal(HttpStatusCode.OK, (await Http.DeleteAsync("api/files/base64/picture")).StatusCode);
            Assert.Equal(filesBefore - 1, Directory.GetFiles(service.FilesDir, "*", SearchOption.AllDirectories).Length);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/files/base64/picture")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/files/never/stored")).StatusCode);
        }

        [Fact]
        public async Task FilesAreUploaded()
        {
            var csv = Encoding.UTF8.GetBytes("a,b\n1,2\n");
            Assert.Equal(HttpStatusCode.Created, (await Upload(Http, "upload/table.csv", csv, "text/csv")).StatusCode);
            // An empty MIME type field in the upload is expected to give image/png back, the same
            // as a null type in the JSON store.
            Assert.Equal(HttpStatusCode.Created, (await Upload(Http, "upload/picture", Png, "")).StatusCode);

            await AssertFile(Http, "upload/table.csv", csv, "text/csv");
            await AssertFile(Http, "upload/picture", Png, "image/png");
        }

        /// <summary>
        /// Sliding for 10 s and read 2.5 s later would leave 7 or 8 s without a push back. The
        /// expected 9 to 10 shows that the read restarted the window. The two 1 s entries get no
        /// read in between, so both are gone by then.
        /// </summary>
        [Fact]
        public async Task SlidingExpirationIsPushedBackAndAbsoluteExpirationEnds()
        {
            await PutJson(Http, "expiry/sliding", "Sliding", 10, new { a = 1 });
            await PutFile(Http, "expiry/absolute", Png, null, "Absolute", 1);
            await PutJson(Http, "expiry/json", "Sliding", 1, new { a = 1 });
            await Task.Delay(2500);

            var sliding = JObject.Parse(await Http.GetStringAsync("api/json/expiry/sliding"));
            Assert.InRange((int)sliding["expirationSeconds"], 9, 10);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/files/expiry/absolute")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/json/expiry/json")).StatusCode);
        }

        [Fact]
        public async Task ControllerErrorsAnswer500WithTheErrorBody()
        {
            // An empty object as the body must fail the store.
            var response = await Http.PutAsync("api/json/error", new StringContent("{}", Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var error = JObject.Parse(await response.Content.ReadAsStringAsync());
            // The body carries only a generic message, with no detail or stack trace. The GET that
            // follows shows that nothing was stored under the key.
            Assert.Equal("A server error occurred.", (string)error["message"]);
            Assert.Null((string)error["detailedMessage"]);
            Assert.Null((string)error["stackTrace"]);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/json/error")).StatusCode);
        }

        [Fact]
        public async Task SwaggerDocumentsTheRoutesAndTheUploadForm()
        {
            var swagger = JObject.Parse(await Http.GetStringAsync("swagger/v1/swagger.json"));

            var paths = ((JObject)swagger["paths"]).Properties().Select(x => x.Name).ToList();
            Assert.Contains("/api/Json/{key}", paths);
            Assert.Contains("/api/Files/{key}", paths);
            // The upload operation must appear as a multipart form with a required binary field
            // named file.
            var form = swagger["paths"]["/api/Files/upload"]["post"]["requestBody"]["content"]["multipart/form-data"]["schema"];
            Assert.Equal("binary", (string)form["properties"]["file"]["format"]);
            Assert.Contains("file", form["required"].Values<string>());
            Assert.Empty(((JObject)form["properties"]).Properties().Select(x => x.Name).Intersect(FormFilePropertyNames));
        }

        [Fact]
        public async Task EachRequestIsAudited()
        {
            // The audit line keeps the query string.
            await Http.GetAsync("api/json/audit?x=1");
            // A request for a key that does not exist is still logged.
            await Http.DeleteAsync("api/files/audit");

            var log = service.LogText();
            Assert.Contains("GET /api/json/audit?x=1", log);
            Assert.Contains("DELETE /api/files/audit", log);
        }

        /// <summary>
        /// The quota is 1 MB, or 1024 KB. The first 700 KB file fits, but a second would bring the
        /// total to 1400 KB, so the service answers 507 Insufficient Storage to both the JSON store
        /// and the upload. LogLevel=4 is needed because WaitForCleanup looks for the storage size
        /// line in the log.
        /// </summary>
        [Fact]
        public async Task StoresThatWouldPassTheQuotaAnswer507()
        {
            using var quota = new Service();
            quota.Start("MaxStorageSizeMegaBytes=1", "LogLevel=4");
            quota.WaitForCleanup();
            var big = new byte[700 * 1024];

            Assert.Equal(HttpStatusCode.Created, (await PutFile(quota.Http, "first", big, null)).StatusCode);
            Assert.Equal((HttpStatusCode)507, (await PutFile(quota.Http, "second", big, null)).StatusCode);
            Assert.Equal((HttpStatusCode)507, (await Upload(quota.Http, "second", big, null)).StatusCode);
            // A rejected store leaves nothing behind: only one key is listed and only one file is
            // on disk.
            Assert.Equal(new[] { "first" }, JsonConvert.DeserializeObject<List<string>>(await quota.Http.GetStringAsync("api/files")));
            Assert.Single(Directory.GetFiles(quota.FilesDir, "*", SearchOption.AllDirectories));

            await quota.Http.DeleteAsync("api/files/first");
            // After the delete frees the space, the same 700 KB upload fits.
            Assert.Equal(HttpStatusCode.Created, (await Upload(quota.Http, "second", big, null)).StatusCode);
        }

        /// <summary>
        /// The first run stores entries while the service is stopped. The second run, started on
        /// the same folders, must remove the expired entries, the unknown file, the empty folder
        /// and the old log on its first cleanup pass.
        /// </summary>
        [Fact]
        public async Task CleanupRemovesWhatHasExpiredOrIsLeftOver()
        {
            using var cleanup = new Service();
            cleanup.Start();
            await PutJson(cleanup.Http, "expired", "Absolute", 1, new { a = 1 });
            await PutJson(cleanup.Http, "kept", "Absolute", 600, new { a = 2 });
            await PutFile(cleanup.Http, "expired-file", Png, null, "Absolute", 1);
            var kept = new byte[200 * 1024];
            await PutFile(cleanup.Http, "kept-file", kept, null, "Absolute", 600);
            cleanup.Stop();

            // The 200 KB file is the only stored file of that length, which is how its path on
            // disk is found.
            var keptFile = Directory.GetFiles(cleanup.FilesDir, "*", SearchOption.AllDirectories).Single(x => new FileInfo(x).Length == kept.Length);
            Directory.CreateDirectory(Path.Combine(cleanup.FilesDir, "ab"));
            // A file under a two-letter folder whose name starts with those two letters, but which
            // no stored key refers to.
            File.WriteAllText(Path.Combine(cleanup.FilesDir, "ab", "ab" + Guid.NewGuid().ToString().Substring(2)), "orphan");
            Directory.CreateDirectory(Path.Combine(cleanup.FilesDir, "empty"));
            var oldLog = Path.Combine(cleanup.LogDir, "20200101.log");
            File.WriteAllText(oldLog, "old");
            // It is made 20 days old, so KeepLogsXDays=10 must delete it.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-20));
            // The delay lets the 1 second absolute entries run out before the service is started
            // again.
            await Task.Delay(1000);

            cleanup.Start("LogLevel=4", "KeepLogsXDays=10");
            cleanup.WaitForCleanup();

            Assert.Equal(new[] { "kept" }, JsonConvert.DeserializeObject<List<string>>(await cleanup.Http.GetStringAsync("api/json")));
            Assert.Equal(new[] { "kept-file" }, JsonConvert.DeserializeObject<List<string>>(await cleanup.Http.GetStringAsync("api/files")));
            Assert.Equal(new[] { keptFile }, Directory.GetFiles(cleanup.FilesDir, "*", SearchOption.AllDirectories));
            // GetDirectories lists only the top level, so the folder holding the kept file must be
            // the only one left; both the orphan's folder and the empty folder are gone.
            Assert.Equal(new[] { Path.GetDirectoryName(keptFile) }, Directory.GetDirectories(cleanup.FilesDir));
            Assert.False(File.Exists(oldLog));
            // The pattern also accepts exponent notation such as 1.9E-01. The size is logged in
            // MB, so it is turned back into bytes and compared with the kept file.
            var megaBytes = double.Parse(Regex.Match(cleanup.LogText(), "Storage size: ([0-9.E-]+) MB").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.True(megaBytes * 1024 * 1024 >= kept.Length);
        }

        /// <summary>
        /// The anonymous type's property names become the JSON field names. The expiration type
        /// goes over as its name.
        /// </summary>
        private static Task<HttpResponseMessage> PutJson(HttpClient http, string key, string expirationType, int expirationSeconds, object value)
        {
            var body = JsonConvert.SerializeObject(new { expirationType, expirationSeconds, value });
            return http.PutAsync("api/json/" + key, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Newtonsoft writes the byte array as a base64 string. The default of 600 s Sliding keeps
        /// a file alive for the whole run.
        /// </summary>
        private static Task<HttpResponseMessage> PutFile(HttpClient http, string key, byte[] data, string mimeType, string expirationType = "Sliding", int expirationSeconds = 600)
        {
            var body = JsonConvert.SerializeObject(new { expirationType, expirationSeconds, mimeType, data });
            return http.PutAsync("api/files/" + key, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        private static Task<HttpResponseMessage> Upload(HttpClient http, string key, byte[] data, string mimeType)
        {
            // The part named file carries the bytes under the name upload.bin, yet the text/csv
            // upload is expected back as text/csv. A null MIME type is sent as an empty field,
            // since StringContent does not accept null.
            var form = new MultipartFormDataContent
            {
                { new StringContent(key), "key" },
                { new StringContent("Sliding"), "expirationType" },
                { new StringContent("600"), "expirationSeconds" },
                { new ByteArrayContent(data), "file", "upload.bin" },
                { new StringContent(mimeType ?? ""), "mimeType" }
            };
            return http.PostAsync("api/files/upload", form);
        }

        private static async Task AssertFile(HttpClient http, string key, byte[] data, string mimeType)
        {
            var response = await http.GetAsync("api/files/" + key);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The media type is compared without any charset parameter the response may carry.
            Assert.Equal(mimeType, response.Content.Headers.ContentType.MediaType);
            Assert.Equal(data, await response.Content.ReadAsByteArrayAsync());
        }
    }
}
