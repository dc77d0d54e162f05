/*
 * Declares creation of a resource bundle from a ResourceManager or from a Type.
 */
using System;
using System.Resources;

namespace Zalritia.Common.Globalization.Impl {
	public interface IResourceBundleFactory {
		IResourceBundle FromManager(ResourceManager manager);
		IResourceBundle FromType(Type type);
	}
}
