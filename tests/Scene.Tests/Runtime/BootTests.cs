using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Scene.Model.Core.Db.Entities;
using Scene.Resources;
using Xunit;
using Zalritia.Common.Util;

namespace Scene.Tests.Runtime
{
    /// <summary>
    /// Runtimes booted on one temporary data folder; they are shut down and the folder removed
    /// after the test.
    /// </summary>
    public abstract class RuntimeTestBase : IDisposable
    {
        protected readonly string DataDir = TestRoot.NewTempDir();
        private readonly List<TestRuntime> _runtimes = new List<TestRuntime>();

        protected TestRuntime Boot(string installId)
        {
            var rt = new TestRuntime(installId);
            _runtimes.Add(rt);
            Assert.True(rt.Boot(DataDir), string.Join("\n", rt.Errors));
            return rt;
        }

        public virtual void Dispose()
        {
            foreach (var rt in _runtimes)
            {
                if (rt.IsStarted)
                {
                    rt.ShutdownRuntime(10000);
                }
            }
            SQLiteConnection.ClearAllPools();
            Directory.Delete(DataDir, true);
        }
    }

    [Collection("Runtime")]
    public class BootTests : RuntimeTestBase
    {
        /// <summary>
        /// The Client row of the running account, as ModelInitLogic wrote it.
        /// </summary>
        private static DbClient ClientRow(TestRuntime rt)
        {
            using (var mgr = rt.Mappers.CreateBuilder().Create(rt.CoreService.Account.Id))
            using (rt.Mappers.BeginRead())
            {
                return mgr.Client.GetClientById(rt.CoreService.ThisClient.Id);
            }
        }

        [Fact]
        public void Start_OnAnEmptyDataFolder_CreatesTheDatabase_BindsTheClient_AndStartsCoreService()
        {
            var rt = Boot("device-1");
            Assert.True(File.Exists(Path.Combine(DataDir, "scene.db")));
            Assert.True(rt.CoreService.IsStarted);
            Assert.Equal("device-1", ClientRow(rt).UniqueDeviceId);
            Assert.Empty(rt.Errors);
            Assert.True(rt.ShutdownRuntime(10000));
        }

        /// <summary>
        /// SQLiteTask.initAccount: the same install opens the database again with its account; a
        /// database bound to another install id is shown as error B003, deleted and made anew, and
        /// the runtime still starts.
        /// </summary>
        [Theory]
        [InlineData("device-1")]
        [InlineData("device-2")]
        public void SecondStart_ReopensForTheSameInstall_AndRebuildsForAnother(string secondInstallId)
        {
            var first = Boot("device-1");
            string firstLocalId = first.CoreService.Account.LocalId;
            Assert.True(first.ShutdownRuntime(10000));

            var second = Boot(secondInstallId);
            bool sameInstall = secondInstallId == "device-1";
            Assert.Equal(sameInstall, second.CoreService.Account.LocalId == firstLocalId);
            Assert.Equal(sameInstall ? new string[0] : new[] { RxStringUtil.SafeFormat(ModelNet40Texts.Boot_Data_InvalidAccount, "B003") }, second.Errors);
            Assert.True(second.CoreService.IsStarted);
            Assert.Equal(secondInstallId, ClientRow(second).UniqueDeviceId);
        }
    }
}
