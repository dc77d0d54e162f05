/*
 * Extends IRxContainer with registering and unregistering an instance by its Type.
 */
using System;

namespace Zalritia.Common.Configuration {
	public interface IRxConfigurableContainer : IRxContainer {
		void RegisterInstance(Type type, object instance);
		void UnregisterInstance(Type type);
	}
}
