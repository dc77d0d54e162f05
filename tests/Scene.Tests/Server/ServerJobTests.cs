/*
 * Drives sign-in, source registration and synchronisation, source deletion, logout and the support
 * calls through a booted TestRuntime against the HTTP server that SceneServerFixture supplies,
 * then checks the result in the runtime's model and database and in what the server's own
 * endpoints return. Each test boots its own runtime into a fresh temp directory, most sign in
 * through SignedIn, which also waits for the server's sources to be applied, and each calls
 * Shutdown in a finally block. Asynchronous operations are awaited through WaitDone, which blocks
 * on the Completed event up to Timeout, and Wait, which also requires success and returns the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using Scene.Model;
using Scene.Model.Core;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Server;
using Scene.Model.UI;
using Scene.Model.Values;
using Scene.Tests.Runtime;
using Zalritia.Common;
using Zalritia.Common.Util;
using Xunit;

namespace Scene.Tests.Server
{
    /// <summary>
    /// The jobs that talk to the server, each run through CoreService and the entities as the UI calls
    /// them, against the stand-in server; what the server then holds is read through its endpoints.
    /// </summary>
    [Collection("Runtime")]
    public class ServerJobTests : IClassFixture<SceneServerFixture>
    {
        /// <summary>
        /// One limit for every wait here: the completion wait in WaitDone and the client-deleted
        /// event wait.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly SceneServerFixture _server;

        public ServerJobTests(SceneServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SignInByQrCode_RegistersAccountAndClient_TellsTheHostOfTheLogin_AndNextBeforeApprovalIsRefused()
        {
            // Booted without signing in, so the QR flow below does the registration.
            var rt = Boot(TestRoot.NewTempDir());
            try
            {
                var core = rt.CoreService;
                // The token URL must point at the fixture's server, since the test fetches it
                // there to approve the login.
                DeviceAuthToken token = Wait(core.ThisClient.GetDeviceAuthToken(TaskPriority.High));
                Assert.StartsWith(_server.Url, token.DeviceAuthTokenUrl);

                // Through the UI model's account, as the QR code page calls it.
                var early = WaitDone(rt.UIModel.Account.RegisterByDeviceTokenSecret(token.DeviceAuthTokenSecret));
                // Before the token URL has been fetched, registering with its secret fails as
                // DeviceUnauthorized, leaves the account unregistered and counts no login.
                Assert.Equal(AsyncOperationStatus.Failed, early.Status);
                Assert.Equal(ServerErrorType.DeviceUnauthorized, ServerException.GetErrorType(early.Error));
                Assert.False(core.Account.AccountStatus.IsRegistered());
                Assert.Equal(0, rt.LoggedIn);

                // Fetching the token URL without auth approves the token; the same secret then
                // registers, and the host's login count reaches 1.
                _server.Send(HttpMethod.Get, token.DeviceAuthTokenUrl, auth: false);
                Wait(rt.UIModel.Account.RegisterByDeviceTokenSecret(token.DeviceAuthTokenSecret));
                Assert.Equal(1, rt.LoggedIn);

                Assert.True(core.Account.AccountStatus.IsRegistered());
                Assert.Equal(SceneServerFixture.Email, core.Account.Email);
                Assert.True(core.Account.IsAuthorized);
                Assert.Equal(ServerClientId(rt), core.ThisClient.ServerId);
                // The refresh token the account holds must be the one stored as the account row's
                // AuthToken, read back under a read scope.
                string refreshToken = ((IServerContext)core.Account).RefreshToken;
                Assert.False(string.IsNullOrEmpty(refreshToken));
                using (rt.Mappers.BeginRead())
                    Assert.Equal(refreshToken, rt.Mappers.CreateBuilder().GetAccountById(core.Account.Id).AuthToken);
            }
            finally
            {
                Shutdown(rt);
            }
        }

        [Fact]
        public void SignInByPassword_WrongPasswordFails_ThenSignsIn_AndReauthorizes()
        {
            // The directory and install id are kept for the second boot, so it opens the same
            // database as the same device.
            string dir = TestRoot.NewTempDir(), installId = "device-" + Guid.NewGuid().ToString("N");
            var rt = Boot(dir, installId);
            try
            {
                var account = rt.CoreService.Account;
                // WaitDone instead of Wait because this failure is expected; its message is the
                // model's login-failed text.
                var wrong = WaitDone(account.Login(SceneServerFixture.Email, "password2", TaskPriority.High));
                Assert.Equal(AsyncOperationStatus.Failed, wrong.Status);
                Assert.Equal(Scene.Resources.ModelTexts.Model_Account_LoginFailed, wrong.Error.Message);
                Assert.False(account.AccountStatus.IsRegistered());

                Wait(account.Login(SceneServerFixture.Email, SceneServerFixture.Password, TaskPriority.High));
                Assert.True(account.AccountStatus.IsRegistered());
                // Login also registers this client, whose server id matches what the server
                // answers for this install id.
                Assert.Equal(ServerClientId(rt), rt.CoreService.ThisClient.ServerId);
                string refresh = ((IServerContext)account).RefreshToken;

                // Started again without its token, the account shows unauthorized until it is
                // reauthorized.
                Shutdown(rt);
                // With the runtime stopped, the stored AuthToken is cleared straight in the
                // database, so the next boot starts with no token.
                using (rt.Mappers.BeginWrite())
                using (var tx = rt.Mappers.BeginTransaction())
                {
                    var row = rt.Mappers.CreateBuilder().GetAccountById(account.Id);
                    row.AuthToken = null;
                    rt.Mappers.CreateBuilder().UpdateAccount(row, new[] { "AuthToken" });
                    tx.Commit();
                }
                rt = Boot(dir, installId);
                account = rt.CoreService.Account;
                // Booting without a stored token leaves the account in place but unauthorised,
                // which the model state reports.
                Assert.True(rt.CoreService.ModelState.IsUnauthorized);

                Wait(account.Reauthorize(SceneServerFixture.Email, SceneServerFixture.Password, TaskPriority.High));
                Assert.True(account.IsAuthorized);
                Assert.False(rt.CoreService.ModelState.IsUnauthorized);
                // Reauthorising gets a new refresh token instead of restoring the earlier one.
                Assert.NotEqual(refresh, ((IServerContext)account).RefreshToken);
            }
            finally
            {
                Shutdown(rt);
            }
        }

        [Fact]
        public void AddFolder_RegistersTheSourceWithItsRootFolderOnTheServer_AndSynchronizesIt()
        {
            string folder = NewPhotoFolder();
            var rt = SignedIn(TestRoot.NewTempDir());
            try
            {
                // The create request built from the folder is used for the registration and,
                // through request.DeviceId, for the client_property check on the server.
                var request = Wait(rt.SiteManager.BeginCreateLocalSite(folder, TaskPriority.High));
                // Through the UI model's client and source, as the add-folder confirmation and the
                // source's "Synchronize" call them.
                IUIImportSource added = Wait(rt.UIModel.ThisClient.RegisterImportSource(request));
                // The core entity behind the UI's source is found by their shared Id, to read
                // ServerId, Path, Caption and Root after the sync.
                CImportSource source = rt.CoreService.ThisClient.Sources.Single(i => i.Id == added.Id);
                Assert.NotNull(Wait(added.Synchronize()));

                Assert.True(source.IsInServer);
                // The server's record must hold the local path, the caption as its name, and a
                // client_property with the fixed prefix and the device id; its root folder carries
                // the local root's ServerId and the file name "root".
                JsonElement s = ServerSource(rt, source.ServerId);
                Assert.Equal("LocalFolder", s.GetProperty("type").GetString());
                Assert.Equal(source.Path, s.GetProperty("path").GetString());
                Assert.Equal(source.Caption, s.GetProperty("name").GetString());
                Assert.StartsWith("w.sf-0:", s.GetProperty("client_property").GetString());
                Assert.Contains(request.DeviceId, s.GetProperty("client_property").GetString());
                JsonElement root = s.GetProperty("root_folder");
                Assert.Equal(source.Root.ServerId, root.GetProperty("id").GetInt32());
                Assert.Equal("root", root.GetProperty("file_name").GetString());
                Assert.StartsWith("w.sf-0:", root.GetProperty("client_property").GetString());
            }
            finally
            {
                Shutdown(rt);
            }
        }

        /// <summary>
        /// A folder of a synchronised source that the server holds, with the photo of a local file, is
        /// taken up when the source is synchronised again after a restart: the local folder gets the
        /// server's id, the photo and its pixnail reach the local database (folder delta, bulk_get) and
        /// stay, as the scan finds the file unchanged. Deleted locally, the folder is then deleted on the
        /// server. (The client makes a folder on the server itself only once it holds photos waiting for
        /// upload, which needs the WPF imaging; so the test puts folder and photo there, as an earlier
        /// install of this client would have.)
        /// </summary>
        [Fact]
        public void SynchronizeAgain_TakesUpTheServersFolderAndPhotos_AndDeletesAFolderDeletedLocally()
        {
            // Kept for both boots, so the restart opens the same local database as the same
            // device.
            string dir = TestRoot.NewTempDir(), installId = "device-" + Guid.NewGuid().ToString("N");
            string folder = NewPhotoFolder("Album");
            string file = Path.Combine(folder, "Album", "Beach.jpg");
            // The file's write time is fixed, and the same value goes into the server photo's
            // client property below, so the rescan finds the file unchanged and the photo stays.
            File.WriteAllBytes(file, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            var rt = SignedIn(dir, installId);
            try
            {
                // Registered and synchronised through the core client, not the UI model.
                CImportSource first = AddAndSynchronize(rt, folder);
                int sourceId = first.Id;
                // The first sync records the Album folder locally without putting it on the
                // server, as the assert shows.
                CSourceFolder local = first.Root.Children.Single();
                int albumId = local.Id;
                Assert.False(local.IsInServer);
                string path = SourcesPath(rt) + "/" + first.ServerId + "/folders/";
                // The server folder is made under the root's server id with the local folder's
                // server name, type and name, so the next sync can match it to the local Album
                // folder.
                int serverFolder = _server.Post(path + first.Root.ServerId + "/mkdir", Form(
                    ("file_name", local.ServerName), ("type", local.ServerType), ("name", local.Name)))
                    .GetProperty("id").GetInt32();
                // The pixnail is uploaded with a declared original size of 3000000000, more than
                // an int holds, which is read back later as the local pixnail's FileSize.
                string pixnailId = _server.Post("/pixnails", Pixnail("cafe01", "Beach.jpg", "20200102030405")).GetProperty("id").GetString();
                // The client property matches the file: its write time through ToJavaTime, a size
                // of 4 bytes, the date taken and the lowercased query name.
                var clientProperty = new SourcePhotoClientProperties
                {
                    FileDate = RxTypeUtil.ToJavaTime(File.GetLastWriteTimeUtc(file)), Size = 4, DateTaken = "20200102030405", QueryName = "beach.jpg",
                }.Serialize();
                string photos = JsonSerializer.Serialize(new[] { new { id = pixnailId, sort_key = "beach", file_name = "Beach.jpg", client_property = clientProperty } });
                // The photo refers to the pixnail by id; the response is an array, and its first
                // element's id is the server photo id looked up locally below.
                int photoId = _server.Post(path + serverFolder + "/photos", Form(("pixnails", photos)))[0].GetProperty("id").GetInt32();
                Shutdown(rt);

                // The new boot over the same directory runs the second sync, which takes up what
                // the server now holds.
                rt = Boot(dir, installId);
                Wait(rt.CoreService.ThisClient.SynchronizeSource(sourceId, true, TaskPriority.High));
                CImportSource source = rt.CoreService.ThisClient.Sources.Single(s => s.Id == sourceId);
                // The local Album folder keeps its local Id and now carries the server folder's
                // id.
                Assert.Equal(serverFolder, source.Root.Children.Single(f => f.Id == albumId).ServerId);
                using (rt.Mappers.BeginRead())
                using (var db = rt.Mappers.CreateBuilder().Create(rt.CoreService.Account.Id))
                {
                    // Looked up by its server id within this source, the photo must sit in the
                    // Album folder and point to the local row of the uploaded pixnail.
                    var photo = db.Photo.GetPhotoByServerId(PhotoType.Source, sourceId, photoId);
                    Assert.NotNull(photo);
                    Assert.Equal(albumId, photo.RefId1);
                    Assert.Equal("Beach.jpg", photo.FileName);
                    var pixnail = db.Pixnail.GetPixnailByServerId(pixnailId);
                    Assert.Equal(pixnail.SysId, photo.PixnailId);
                    Assert.Equal("cafe01", pixnail.Digest);
                    Assert.Equal(3000000000L, pixnail.FileSize);
                }

                // With the directory gone locally, the next sync deletes the server folder,
                // leaving only root in the server's delta.
                Directory.Delete(Path.Combine(folder, "Album"), true);
                Wait(rt.CoreService.ThisClient.SynchronizeSource(sourceId, true, TaskPriority.High));
                Assert.Equal(new[] { "root" }, ServerFolders(rt, source.ServerId).Keys);
            }
            finally
            {
                Shutdown(rt);
            }
        }

        [Fact]
        public void DeleteSource_RemovesItFromTheServer_AndLogout_RemovesTheClientAndTheLocalAccount()
        {
            var rt = SignedIn(TestRoot.NewTempDir());
            try
            {
                var client = rt.CoreService.ThisClient;
                CImportSource source = AddAndSynchronize(rt, NewPhotoFolder());
                // Deleting the source empties both the client's list and the server's source list
                // for this client.
                Wait(client.DeleteSource(source.Id, TaskPriority.High));
                Assert.Empty(client.Sources);
                Assert.Equal(0, _server.Get(SourcesPath(rt)).GetArrayLength());

                // Both ids are saved first, since logout stops the runtime and the account row is
                // then gone.
                string clientId = client.ServerId;
                int accountId = rt.CoreService.Account.Id;
                Wait(rt.Logout());
                // After logout the server refuses the client's id with 403 and the given error
                // code.
                var (status, error) = _server.Send(HttpMethod.Get, "/clients/" + clientId);
                Assert.Equal(403, status);
                Assert.Equal("40310", error.GetProperty("code").GetString());
                Assert.False(rt.IsStarted);
                using (rt.Mappers.BeginRead())
                    Assert.Null(rt.Mappers.CreateBuilder().GetAccountById(accountId));
            }
            finally
            {
                Shutdown(rt);
            }
        }

        /// <summary>
        /// A client deleted on the server: an authorised call that the server refuses as "client not
        /// registered" has the host check, and the model state shows the client deleted.
        /// </summary>
        [Fact]
        public void ClientDeletedOnTheServer_IsFoundByTheNextRefusedCall()
        {
            var rt = Boot(TestRoot.NewTempDir());
            try
            {
                // Signed in by QR code, which starts no synchronisation; the start tasks reload the
                // account one second after the start, so the client is deleted after that.
                var core = rt.CoreService;
                DeviceAuthToken token = Wait(core.ThisClient.GetDeviceAuthToken(TaskPriority.High));
                _server.Send(HttpMethod.Get, token.DeviceAuthTokenUrl, auth: false);
                Wait(core.Account.RegisterByDeviceTokenSecret(token.DeviceAuthTokenSecret, TaskPriority.High));
                // Three seconds leaves margin past that one-second reload.
                Thread.Sleep(3000);
                var deleted = new ManualResetEventSlim();
                // Hooked before the delete so the change cannot be missed; only a ClientDeleted
                // change with IsClientDeleted set releases the wait.
                core.ModelState.StateChanged += type =>
                {
                    if (type == CoreModelStateChangeType.ClientDeleted && core.ModelState.IsClientDeleted)
                        deleted.Set();
                };
                Assert.Equal(200, _server.Send(HttpMethod.Delete, "/clients/" + core.ThisClient.ServerId).Status);

                // Any authorised call serves; its outcome is ignored through WaitDone, and what
                // counts is that the refusal marks the client deleted within Timeout.
                WaitDone(core.ModelServerAccessor.Sync.GetImportSources(core.Account, core.ThisClient.ServerId, TaskPriority.High));
                Assert.True(deleted.Wait(Timeout), "the client was not marked deleted");
                Assert.True(core.ThisClient.IsClientDeleted);
            }
            finally
            {
                Shutdown(rt);
            }
        }

        /// <summary>The settings and support pages: update check, activation code, support id, log dump.</summary>
        [Fact]
        public void CheckUpdate_ActivationCode_SupportId_AndLogDump()
        {
            var rt = SignedIn(TestRoot.NewTempDir());
            try
            {
                var core = rt.CoreService;
                // The server reports the runtime's own version as the latest, so no update is
                // flagged, either in the result or on the client.
                ClientCheckUpdateResult update = Wait(core.ThisClient.CheckUpdate(TaskPriority.High));
                Assert.False(update.HasUpdate);
                Assert.Equal(rt.Constants.ClientVersion, update.LatestVersion);
                Assert.False(core.ThisClient.IsUpdateAvailable);

                // An activation code the server does not know fails with ActivationCodeInvalid.
                var activation = WaitDone(core.ThisClient.SetLicensee(null, "ABCD-1234", TaskPriority.High));
                Assert.Equal(AsyncOperationStatus.Failed, activation.Status);
                Assert.Equal(ServerErrorType.ActivationCodeInvalid, ServerException.GetErrorType(activation.Error));

                // The invitation id from the accessor must equal what the server returns on its
                // invitation endpoint.
                var invitation = Wait(core.ModelServerAccessor.Account.GetInvitation(core.Account, TaskPriority.UserInitiated));
                Assert.Equal(_server.Get("/account/invitation").GetProperty("id").GetString(), invitation.Id);

                string zip = Path.Combine(TestRoot.NewTempDir(), "scene.log.zip");
                // The dump's bytes are fixed so the server's stored copy can be compared byte for
                // byte, along with the sending user's server id and the given file name.
                File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 0x05, 0x06, 1, 2, 3 });
                var dump = new FileInputFileRef(zip, FileShare.Read, true);
                Wait(core.ModelServerAccessor.Internal.SendDumpFile(core.Account, dump, "scn_20200102030405.zip", TaskPriority.UserInitiated));
                dump.Dispose();
                var sent = _server.State.Dumps.Single(d => d.FileName == "scn_20200102030405.zip");
                Assert.Equal(core.Account.ServerId, sent.UserId);
                Assert.Equal(new byte[] { 0x50, 0x4B, 0x05, 0x06, 1, 2, 3 }, sent.Data);
            }
            finally
            {
                Shutdown(rt);
            }
        }

        // ---------------------------------------------------------------- helpers

        private TestRuntime SignedIn(string dir, string installId = null)
        {
            // Boot asserts that start succeeded, so a failed boot ends the test before the login.
            var rt = Boot(dir, installId);
            Wait(rt.CoreService.Account.Login(SceneServerFixture.Email, SceneServerFixture.Password, TaskPriority.High));
            // The login applies the server's sources; a source registered before that apply has read
            // the server's list would be taken as deleted there, so the test waits for it as a user would.
            Wait(rt.CoreService.ThisClient.ApplyServerSources(TaskPriority.High));
            return rt;
        }

        /// <summary>A new local folder with the given sub-folders (relative paths).</summary>
        private static string NewPhotoFolder(params string[] subFolders)
        {
            // Each call gets its own temp directory with a Photos folder inside, so tests never
            // share a folder.
            string folder = Path.Combine(TestRoot.NewTempDir(), "Photos");
            Directory.CreateDirectory(folder);
            foreach (string sub in subFolders)
                Directory.CreateDirectory(Path.Combine(folder, sub));
            return folder;
        }

        private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        {
            // Fields go into the url-encoded body in the order given.
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
        }

        /// <summary>A pixnail upload (P3) as another client makes it: metadata fields and a JPEG part.</summary>
        private static MultipartFormDataContent Pixnail(string digest, string fileName, string dateTaken)
        {
            var content = new MultipartFormDataContent();
            content.Add(new StringContent(digest), "digest");
            content.Add(new StringContent(fileName), "file_name");
            content.Add(new StringContent(dateTaken), "date_taken");
            // Sent as text, a size larger than an int holds.
            content.Add(new StringContent("3000000000"), "original_file_size");
            var jpeg = new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            jpeg.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            // The representation part has the image/jpeg content type and a file name of its own.
            content.Add(jpeg, "representation", "dummyName.jpg");
            return content;
        }

        /// <summary>Adds the folder as the UI's add-folder job does, then synchronises it as the UI's "Synchronize".</summary>
        private static CImportSource AddAndSynchronize(TestRuntime rt, string folder)
        {
            // Calls the core client directly, where the add-folder test goes through the UI model.
            var request = Wait(rt.SiteManager.BeginCreateLocalSite(folder, TaskPriority.High));
            CImportSource source = Wait(rt.CoreService.ThisClient.RegisterSource(request, TaskPriority.High));
            Wait(rt.CoreService.ThisClient.SynchronizeSource(source.Id, true, TaskPriority.High));
            return source;
        }

        private string SourcesPath(TestRuntime rt)
        {
            // The server's list of import sources for this device's client, the base for the
            // source and folder paths.
            return "/clients/" + rt.CoreService.ThisClient.ServerId + "/import_sources";
        }

        private JsonElement ServerSource(TestRuntime rt, int serverId)
        {
            return _server.Get(SourcesPath(rt)).EnumerateArray().Single(s => s.GetProperty("id").GetInt32() == serverId);
        }

        /// <summary>The folders the server holds for a source (Y8 without cursor), by file name.</summary>
        private Dictionary<string, JsonElement> ServerFolders(TestRuntime rt, int sourceServerId)
        {
            // Reads the delta without a cursor and keys each entry's folder by file_name;
            // ToDictionary throws if two folders share a name.
            return _server.Get(SourcesPath(rt) + "/" + sourceServerId + "/delta").GetProperty("delta_entries").EnumerateArray()
                .Select(e => e.GetProperty("folder")).ToDictionary(f => f.GetProperty("file_name").GetString());
        }

        private TestRuntime Boot(string dir, string installId = null)
        {
            // Without an install id a random one is made, so that boot counts as a new device.
            var rt = new TestRuntime(installId ?? "device-" + Guid.NewGuid().ToString("N"), _server.Url);
            // On a failed boot, the runtime's errors are joined into the assert message.
            Assert.True(rt.Boot(dir), string.Join("\n", rt.Errors));
            return rt;
        }

        private static void Shutdown(TestRuntime rt)
        {
            // Skipped when the runtime is already stopped, as after logout or before a reboot, so
            // every finally block can call it.
            if (rt.IsStarted)
                Assert.True(rt.ShutdownRuntime(30000));
        }

        /// <summary>The server id of this device's client, as the server answers GET /clients/this.</summary>
        private string ServerClientId(TestRuntime rt)
        {
            // Asked with this runtime's install id; the answer's id is compared with
            // ThisClient.ServerId.
            return _server.Get("/clients/this", rt.Constants.InstallId).GetProperty("id").GetString();
        }

        private static T Wait<T>(IRxAsyncOperation<T> op)
        {
            WaitDone(op);
            // On failure the message carries the status and the error.
            Assert.True(op.Status == AsyncOperationStatus.Succeeded, op.Status + ": " + op.Error);
            return op.Result;
        }

        private static void Wait(IRxAsyncOperation op)
        {
            WaitDone(op);
            Assert.True(op.Status == AsyncOperationStatus.Succeeded, op.Status + ": " + op.Error);
        }

        private static IRxAsyncOperation WaitDone(IRxAsyncOperation op)
        {
            var done = new ManualResetEventSlim();
            // WaitDone only waits for completion and checks no status, so callers expecting a
            // failure use it directly.
            op.Completed += done.Set;
            Assert.True(done.Wait(Timeout), "no completion within " + Timeout);
            return op;
        }
    }
}
