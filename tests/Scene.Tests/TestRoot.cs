/*
 * Performs the process-wide setup the library needs, once: it installs the framework bridge,
 * registers resource, validator and table-schema factories in a dictionary-backed container, hands
 * that container to Containers as root, and registers the resource sources. Ensure triggers the
 * lazy setup, so repeated and concurrent calls run it only once. NewTempDir gives each caller its
 * own folder under the system temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Scene.Resources;
using Zalritia.Common.Configuration;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Globalization;
using Zalritia.Common.Globalization.Impl;
using Zalritia.Common.Resources;
using Zalritia.Common.Util;
using Zalritia.Common.Validation.Impl;

namespace Scene.Tests
{
    /// <summary>
    /// Sets up the process-wide root container and resources once, with the registrations that
    /// SceneRuntime.Prepare, CoreRuntime.Prepare/StartRuntime and AddResourcesTask make (the program's own
    /// StaticContext lives in the WPF project, so a dictionary container stands in for it).
    /// </summary>
    public static class TestRoot
    {
        private static readonly Lazy<bool> _init = new Lazy<bool>(() =>
        {
            FrameworkBridge.Initialize(new Net40Bridge());
            // The lambda runs only at the first Ensure, after the type's static fields are set, so
            // Root is not null here even though it is declared below.
            var root = Root;
            root.RegisterInstance(typeof(IResourceBundleFactory), new ResourceBundleFactory());
            root.RegisterInstance(typeof(IValidatorFactory), new AttributeValidatorFactory());
            root.RegisterInstance(typeof(ITableSchemaRegistry), new AttributeTableSchemaRegistry());
            Containers.Initialize(root);

            ResourceRegistry.RegisterLocalizable(new RxResources());
            ResourceRegistry.RegisterAssembly(typeof(ModelResources).Assembly);
            return true;
        });

        /// <summary>
        /// The process-wide root container (Containers takes one root per process).
        /// </summary>
        public static readonly IRxConfigurableContainer Root = new Container();

        public static void Ensure()
        {
            // Reading Value runs the setup on the first call only; if the setup throws, Lazy keeps
            // the exception and throws it again on later calls.
            _ = _init.Value;
        }

        public static string NewTempDir()
        {
            // A new GUID in N format (32 hex digits, no dashes) keeps repeated and concurrent runs
            // from sharing a folder.
            var dir = Path.Combine(Path.GetTempPath(), "scene-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private class Container : IRxConfigurableContainer
        {
            /// <summary>
            /// Holds one instance per type; registering a type again replaces the earlier instance.
            /// </summary>
            private readonly Dictionary<Type, object> _map = new Dictionary<Type, object>();

            public bool TryResolve(Type type, out object service)
            {
                // Every access locks the map, since the one root is shared by all tests and the
                // runtime threads they start.
                lock (_map)
                {
                    // A type that was never registered gives false and a null service.
                    return _map.TryGetValue(type, out service);
                }
            }

            public void RegisterInstance(Type type, object instance)
            {
                lock (_map)
                {
                    _map[type] = instance;
                }
            }

            public void UnregisterInstance(Type type)
            {
                lock (_map)
                {
                    _map.Remove(type);
                }
            }
        }
    }
}
