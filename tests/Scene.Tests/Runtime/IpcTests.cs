using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Scene.Runtime;
using Xunit;

namespace Scene.Tests.Runtime
{
    /// <summary>
    /// The machine-wide IPC server that CoreServiceHost starts: another start of the program asks
    /// it for INFO, a launch asks it to ACTIVATE. The local server is only its argument here; its
    /// Prepare needs named events, which this platform lacks.
    /// </summary>
    [Collection("Runtime")]
    public class IpcTests : RuntimeTestBase
    {
        private static NamedPipeClientStream Connect()
        {
            var pipe = new NamedPipeClientStream(".", "SCENE_CONNECT!app", PipeDirection.InOut);
            pipe.Connect(5000);
            return pipe;
        }

        /// <summary>
        /// One command and its answer in the wire format of RuntimeIpcServer.SendCommand
        /// (UTF-8 "COMMAND:params" and a NUL).
        /// </summary>
        private static string Exchange(Stream pipe, string command)
        {
            var bytes = Encoding.UTF8.GetBytes(command + ":\0");
            pipe.Write(bytes, 0, bytes.Length);
            var read = Task.Run(() =>
            {
                var reply = new MemoryStream();
                for (int b; (b = pipe.ReadByte()) > 0;)
                {
                    reply.WriteByte((byte)b);
                }
                return Encoding.UTF8.GetString(reply.ToArray());
            });
            Assert.True(read.Wait(10000), command + " got no answer");
            return read.Result;
        }

        [Fact]
        public void GlobalServer_AnswersInfo_ThenActivates_AClientQueuedBehindIt()
        {
            var rt = Boot("device-1");
            using (var server = new RuntimeIpcServer.GlobalServer(rt, new RuntimeIpcServer.LocalServer(rt)))
            {
                Assert.True(server.Prepare());
                server.BeginListen();
                // The second client comes while the first is served, as a launch does during
                // another start's INFO; it is taken when the first has closed its pipe.
                var first = Connect();
                using (var second = Connect())
                {
                    string info;
                    using (first)
                    {
                        info = Exchange(first, "INFO");
                    }
                    Assert.StartsWith("OK:", info);
                    var app = JsonConvert.DeserializeObject<RuntimeIpcServer.AppInfo>(info.Substring(3));
                    Assert.Equal(("Scene", "Scene Test"), (app.Name, app.ProductVariant));
                    Assert.Equal(0, rt.Activations);

                    Assert.Equal("OK:", Exchange(second, "ACTIVATE"));
                    Assert.Equal(1, rt.Activations);
                }
            }
        }
    }
}
