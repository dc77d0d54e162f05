/*
 * Process-wide access point to one validator factory, chosen once and then used by every lookup.
 */
using System;
using Zalritia.Common.Configuration;
using Zalritia.Common.Validation.Impl;

namespace Zalritia.Common.Validation
{
    public static class ValidatorFactory
    {
        private static IValidatorFactory _factory;

        /// <summary>
        /// The container's factory is used when the container is initialized and resolves one;
        /// otherwise, or when resolution fails, the attribute-based factory is used. Being a static
        /// constructor, this runs once.
        /// </summary>
        static ValidatorFactory()
        {
            if (Containers.IsInitialized)
            {
                try
                {
                    _factory = Containers.Root.Resolve<IValidatorFactory>();
                }
                catch (ResolveFailedException)
                {
                }
            }

            if (_factory == null)
            {
                _factory = new AttributeValidatorFactory();
            }
        }

        public static IValidatorCollection GetValidators(Type type)
        {
            return _factory.GetValidators(type);
        }
    }
}
