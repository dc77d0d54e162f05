using Zalritia.Common.Configuration;
using Zalritia.Common.Globalization.Impl;
using Zalritia.Common.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace Zalritia.Common.Globalization {
  public static class ResourceRegistry {
    private static readonly object _lock = new object();
    /// <summary>
    /// Names are compared ignoring case, so "Zalritia.Common" and "zalritia.common" are the same
    /// entry.
    /// </summary>
    private static readonly IDictionary<string, IResourceBundle> _namedResources = new Dictionary<string, IResourceBundle>(StringComparer.OrdinalIgnoreCase);
    private static readonly IList<ILocalizableResource> _localizables = new List<ILocalizableResource>();
    private static ILogger _log;
    private static IResourceBundleFactory _resourceFactory;
    private static readonly Object[] EmptyObjects = new Object[0];

    private static ILogger Log {
      get {
        // Concurrent first calls may each create a logger; either one is fine, since the result is
        // a lazy proxy.
        ILogger log = _log;
        if (log == null) {
          log = LoggerFactory.GetLogger(typeof(ResourceRegistry));
          _log = log;
        }
        return log;
      }
    }

    internal static IResourceBundleFactory ResourceFactory {
      get {
        IResourceBundleFactory factory = _resourceFactory;
        if (factory == null) {
          // Resolved on first use; concurrent callers may resolve several times, but only the
          // first factory is stored and all return it.
          factory = Containers.Root.Resolve<IResourceBundleFactory>();
          Interlocked.CompareExchange(ref _resourceFactory, factory, null);
          factory = _resourceFactory;
        }
        return factory;
      }
    }

    /// <summary>
    /// get the resources by given name or null.
    /// </summary>
    /// <param name="resName">name of resources to get</param>
    /// <returns>IResourceBundle if registered</returns>
    public static IResourceBundle GetResources(string resName) {
      // A null name returns null, because the dictionary would throw on a null key.
      if (resName == null) {
        return null;
      }
      IResourceBundle value;
      lock (_lock) {
        if (!_namedResources.TryGetValue(resName, out value)) {
          return null;
        }
      }
      return value;
    }

    /// <summary>
    /// get string value of given resource name, if found.<br/>
    /// throws MissingManifestResourceException if not found.
    /// </summary>
    /// <param name="resName">the resource name</param>
    /// <param name="key">the resource key</param>
    /// <returns>resource value</returns>
    /// <exception cref="MissingManifestResourceException"></exception>
    public static string GetString(string resName, string key) {
      IResourceBundle res = GetResources(resName);
      if (res == null) {
        throw new MissingManifestResourceException("No named resource=" + resName);
      }
      // A missing key is handled by the bundle; only a missing resource name throws here.
      return res.GetString(key);
    }

    /// <summary>
    /// get string value of given resource name, if found to the *out* parameter.<br/>
    /// if not found, return false.
    /// </summary>
    /// <param name="resName">the resource name</param>
    /// <param name="key">the resource key</param>
    /// <param name="value">the resource value to store if found</param>
    /// <returns>true if found</returns>
    public static bool TryGetString(string resName, string key, out string value) {
      value = null;
      // Any failure, including from the bundle, is logged as a warning and gives false.
      try {
        IResourceBundle res = GetResources(resName);
        if (res == null) {
          return false;
        }
        value = res.GetString(key);
        return true;
      } catch (Exception e) {
        Log.Warn(e, "Failed to get resource value {0}-{1}. Cause={2}", resName, key, e.Message);
        return false;
      }
    }

    /// <summary>
    /// register ResourceManager with given name.
    /// </summary>
    /// <param name="name">the name to register</param>
    /// <param name="manager">the ResourceManager instance to register</param>
    public static void RegisterManager(string name, ResourceManager manager) {
      // validate
      if (name == null) {
        throw new ArgumentNullException("name");
      }
      if (manager == null) {
        throw new ArgumentNullException("manager");
      }

      // The bundle is created outside the lock, so the lock is held only for the dictionary write.
      IResourceBundle res = ResourceFactory.FromManager(manager);
      lock (_lock) {
        // Registering a name again replaces the earlier bundle.
        _namedResources[name] = res;
      }
    }

    public static void RegisterType(string name, Type type) {
      // validate
      if (name == null) {
        throw new ArgumentNullException("name");
      }
      if (type == null) {
        throw new ArgumentNullException("type");
      }

      IResourceBundle res = ResourceFactory.FromType(type);
      lock (_lock) {
        _namedResources[name] = res;
      }
    }

    public static void RegisterAssembly(Assembly assembly) {
      if (assembly == null) {
        throw new ArgumentNullException("assembly");
      }

      // A mapping type that is also ILocalizableResource is registered as localizable as well.
      foreach (ResourceMappingAttribute mapping in assembly.GetCustomAttributes(typeof(ResourceMappingAttribute), inherit: true)) {
        RegisterType(mapping.Name, mapping.Type);
        if (typeof(ILocalizableResource).IsAssignableFrom(mapping.Type)) {
          registerLocalizable(mapping.Type);
        }
      }

      // A type named both here and by a mapping is added to the list twice, so its SetCulture runs
      // twice.
      foreach (LocalizableResourceAttribute loc in assembly.GetCustomAttributes(typeof(LocalizableResourceAttribute), inherit: true)) {
        registerLocalizable(loc.Type);
      }
    }

    /// <summary>
    /// Failures are logged, not thrown, so one bad type does not stop registration of the rest of
    /// the assembly.
    /// </summary>
    private static void registerLocalizable(Type type) {
      try {
        // Non-public constructors count too; the first one without parameters is used.
        foreach (ConstructorInfo c in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
          if (c.GetParameters().Length == 0) {
            RegisterLocalizable(res: (ILocalizableResource)c.Invoke(EmptyObjects));
            return;
          }
        }
        throw new ArgumentException("No constructor found in " + type.FullName);
      } catch (Exception e) {
        Log.Warn(e, "Failed to get ILocalizableResource from {0}.", type.FullName);
      }
    }

    public static void RegisterLocalizable(ILocalizableResource res) {
      // Duplicates are not checked; the same instance added twice receives each culture twice.
      lock (_localizables) {
        _localizables.Add(res);
      }
    }

    /// <summary>
    /// set culture to all localizable
    /// </summary>
    /// <param name="culture"></param>
    public static void SetCulture(CultureInfo culture) {
      if (culture == null) {
        throw new ArgumentNullException("culture");
      }

      ILocalizableResource[] all;
      lock (_localizables) {
        // A copy is taken so that SetCulture calls run outside the lock and registration during
        // the loop cannot break it.
        all = _localizables.ToArray();
      }
      foreach (ILocalizableResource i in all) {
        i.SetCulture(culture);
      }
    }
  }
}
