/*
 * Boot task that keeps the boot context passed to its constructor; its execute step has an empty
 * body, so running it does nothing.
 */
using System.Windows;
using System.Windows.Threading;
using Zalritia.Common.Util;

namespace Scene.Runtime
{
    /// <summary>
    /// 事前準備タスク
    /// </summary>
    public class PreloadTask : Scene.Boot.BootTaskBase {
        private Scene.Boot.BootTaskContext _context;
        
        public PreloadTask(Scene.Boot.BootTaskContext context) {
            _context = context;
        }


        protected override void DoExecute() {
        }
    }
}
