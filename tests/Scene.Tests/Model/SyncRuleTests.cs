using System.Collections.Generic;
using System.Reflection;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Values;
using Xunit;

namespace Scene.Tests.Model
{
    public class SyncRuleTests
    {
        private static DbPixnail Pixnail(int sysId, PixnailAction action)
        {
            return new DbPixnail { SysId = sysId, ServerId = "p-" + sysId, UploadStatus = PixnailUploadStatus.Uploaded, DelayedAction = action };
        }

        /// <summary>
        /// The pixnail that a merge keeps (SyncUtil.GetMostAvailablePixnail, internal to the model):
        /// of those on the server, one with no pending CancelChange, then the lowest id.
        /// </summary>
        [Fact]
        public void MostAvailablePixnail_PrefersNoCancelChange_ThenTheLowestId()
        {
            MethodInfo pick = typeof(DbPixnail).Assembly.GetType("Scene.Model.Core.Logic.Sync.SyncUtil")
                .GetMethod("GetMostAvailablePixnail", BindingFlags.Static | BindingFlags.NonPublic);
            DbPixnail Pick(params DbPixnail[] pixnails) => (DbPixnail)pick.Invoke(null, new object[] { new List<DbPixnail>(pixnails) });

            Assert.Equal(2, Pick(Pixnail(1, PixnailAction.CancelChange), Pixnail(2, PixnailAction.None)).SysId);
            Assert.Equal(1, Pick(Pixnail(1, PixnailAction.None), Pixnail(2, PixnailAction.None), Pixnail(3, PixnailAction.None), Pixnail(4, PixnailAction.None)).SysId);
        }
    }
}
