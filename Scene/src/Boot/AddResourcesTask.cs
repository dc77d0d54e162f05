/*
 * Boot step that registers resources with the shared ResourceRegistry. It registers two
 * localizable sets and the assembly holding ModelResources, then each assembly passed to the
 * constructor.
 */
using System.Reflection;
using Scene.Resources;
using Zalritia.Common.Globalization;
using Zalritia.Common.Resources;

namespace Scene.Boot {
    public class AddResourcesTask : BootTaskBase {
        BootTaskContext _context;
        Assembly[] _assemblies;

        public AddResourcesTask(BootTaskContext context, Assembly[] assemblies) {
            _context=context;
            _assemblies=assemblies;
        }

        protected override void DoExecute() {
            ResourceRegistry.RegisterLocalizable(new RxResources());
            ResourceRegistry.RegisterLocalizable(new ModelNet40Resources());
            ResourceRegistry.RegisterAssembly(typeof(ModelResources).Assembly);

            foreach (var assembly in _assemblies) {
                // Null entries in the array are skipped and never reach the registry.
                if (assembly==null) continue;
                ResourceRegistry.RegisterAssembly(assembly);
            }
        }
    }
}
