/*
 * Builds validator collections for a type from its attributes and caches them per type. A cache
 * entry is either a finished, frozen ValidatorCollection, an error message string from a failed
 * build, or a placeholder object whose monitor the building thread holds. Builds are serialized by
 * _createLock. References to other types are resolved through getValidatorsImpl with errorLocked
 * set, so a reference cycle hits its own placeholder and fails instead of deadlocking. Threads
 * that find a placeholder wait on its monitor, then reread the cache.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Zalritia.Common.Validation.Impl
{
    public class AttributeValidatorFactory : IValidatorFactory
    {
        private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(AttributeValidatorFactory));

        /// <summary>
        /// Returns null for a null type. Failed builds surface as InvalidOperationException, both
        /// on the first attempt and on every later lookup.
        /// </summary>
        public virtual IValidatorCollection GetValidators(Type type)
        {
            return getValidatorsImpl(type, false);
        }

        /// <summary>
        /// errorLocked is true when called while building another type's validators; seeing a
        /// placeholder then means the type refers back to itself through a chain of references.
        /// </summary>
        private ValidatorCollection getValidatorsImpl(Type type, bool errorLocked)
        {
            if (type == null)
            {
                return null;
            }

            object cached;
            lock (_validatorCache)
            {
                _validatorCache.TryGetValue(type, out cached);
            }

            // createValidatorImpl checks the cache again under _createLock, so it may return an
            // entry another thread stored meanwhile, including a placeholder.
            if (cached == null)
            {
                cached = createValidatorImpl(type);
            }

            var validator = cached as ValidatorCollection;

            // result
            if (validator != null)
            {
                return validator;
            }

            // error
            var error = cached as string;
            if (error != null)
            {
                // A failed build is cached as its message and never retried; every later lookup of
                // the type rethrows it.
                throw new InvalidOperationException(error);
            }

            // recursive
            // Is there any recursive references?
            if (errorLocked)
            {
                throw new InvalidOperationException("Recursive references." + type.Name);
            }

            // It's locked by the others now.
            // Wait for the created value or error message.
            lock (cached)
            {
            }

            lock (_validatorCache)
            {
                // The indexer is used rather than TryGetValue because placeholders are replaced,
                // never removed, so the entry exists once one was seen.
                cached = _validatorCache[type];
            }

            validator = cached as ValidatorCollection;
            if (validator != null)
            {
                return validator;
            }

            // Here the entry can only be the error message stored by the failed build.
            throw new InvalidOperationException((string)cached);
        }

        private object createValidatorImpl(Type type)
        {
            // _createLock is a reentrant monitor, so the same thread can re-enter it when building
            // one type recursively builds a referenced type, while other threads wait.
            lock (_createLock)
            {
                // It may have been created in another thread.
                // So check again.
                object locker = null;
                lock (_validatorCache)
                {
                    _validatorCache.TryGetValue(type, out locker);
                    if (locker != null)
                    {
                        return locker;
                    }

                    locker = new object();
                    // The placeholder's monitor is entered before the placeholder is published, so
                    // any thread that finds it waits until this build finishes.
                    Monitor.Enter(locker);
                    _validatorCache[type] = locker;
                }

                // Build validators for the type.
                try
                {
                    var validator = CreateValidators(type);
                    lock (_validatorCache)
                    {
                        _validatorCache[type] = validator;
                        // locker is cleared before Monitor.Exit, which tells the catch block that
                        // the monitor is already released and must not be exited twice.
                        var owned = locker;
                        locker = null;
                        Monitor.Exit(owned);
                    }

                    return validator;
                }
                catch (Exception e)
                {
                    // On failure the message replaces the placeholder before the monitor is
                    // released, so waiting threads read the message and throw it.
                    if (locker != null)
                    {
                        lock (_validatorCache)
                        {
                            _validatorCache[type] = e.Message;
                            Monitor.Exit(locker);
                        }
                    }

                    LogUtil.Error(LOG, e, "Failed to initialize validators for {0}, cause={1}",
                                  type.Name, e.Message);
                    // The original exception propagates to this caller, while other threads see it
                    // as InvalidOperationException carrying the cached message.
                    throw;
                }
            }
        }

        /// <summary>
        /// Assembles the collection in a fixed order: the ValidationTypeRef base, then
        /// NamedValidationFieldRef, NamedValidation, and per property the field reference then the
        /// inline attribute. A later entry with the same case-insensitive name overwrites an
        /// earlier one, so an inline attribute wins over a reference on the same property. The
        /// result is frozen before it is cached.
        /// </summary>
        protected virtual ValidatorCollection CreateValidators(Type type)
        {
            ValidatorCollection validators;
            var validationRef = (ValidationTypeRefAttribute)Attribute.GetCustomAttribute(type,
                                                   typeof(ValidationTypeRefAttribute), true);
            if (validationRef != null)
            {
                // The referenced collection is frozen and shared through the cache, so it is
                // cloned before entries are added.
                validators = ensureValidators(type, validationRef.RefType).Clone();
            }
            else
            {
                validators = new ValidatorCollection();
            }

            // Add named fields from the validator class
            foreach (NamedValidationFieldRefAttribute validationFieldRef
                    in Attribute.GetCustomAttributes(type, typeof(NamedValidationFieldRefAttribute), true))
            {
                var refType = validationFieldRef.RefType;
                var refField = validationFieldRef.RefField;
                var src = ensureValidator(type, refType, refField);
                var named = CreateValidator(src, validationFieldRef.Message,
                                            validationFieldRef.NullMessage);
                // The entry name comes from the attribute and defaults to RefField when the
                // attribute is built with the two-argument constructor.
                validators[validationFieldRef.Name] = named;
            }

            // Add inline named fields from the validator class
            foreach (NamedValidationAttribute namedValidation
                    in Attribute.GetCustomAttributes(type, typeof(NamedValidationAttribute), true))
            {
                // Class-level validations have no property, so their value type is taken from the
                // attribute.
                var named = CreateValidator(namedValidation, namedValidation.ValueType);
                validators[namedValidation.Name] = named;
            }

            // Add validators from the declaring class
            foreach (var prop in type.GetProperties())
            {
                // Touch validators from type reference for property of getter or setter.
                foreach (ValidationFieldRefAttribute validationFieldRef
                            in Attribute.GetCustomAttributes(prop, typeof(ValidationFieldRefAttribute), true))
                {
                    var refType = validationFieldRef.RefType;
                    var refField = validationFieldRef.RefField;
                    var src = ensureValidator(type, refType, refField);

                    var fieldValidator = src as FieldValidator;
                    // The check applies only when the referenced validator is a FieldValidator and
                    // requires exact type equality, so an int property referencing an int?
                    // validator throws.
                    if (fieldValidator != null
                        && fieldValidator.ValueType != prop.PropertyType)
                    {
                        throw new InvalidOperationException("Value type unmatch. Referencing=[type=" +
                            prop.PropertyType + ", property=" + prop + ", ref=" + refField + " in " + refType
                            + "]. Referenced=" + fieldValidator.ValueType);
                    }

                    var named = CreateValidator(src, validationFieldRef.Message,
                                                        validationFieldRef.NullMessage);
                    validators[prop.Name] = named;
                }

                // Touch validators for property of getter or setter.
                foreach (ValidationAttribute validation
                             in Attribute.GetCustomAttributes(prop, typeof(ValidationAttribute), true))
                {
                    var named = CreateValidator(validation, prop.PropertyType);
                    validators[prop.Name] = named;
                }
            }

            // Freezing makes the cached, shared collection reject later writes through its
            // indexer.
            validators.Freeze();
            return validators;
        }

        /// <summary>
        /// Override hook for validator creation; the ValidatorCollection indexer casts stored
        /// values to FieldValidator, so results must derive from it.
        /// </summary>
        protected virtual IFieldValidator CreateValidator(ValidationAttribute config, Type valueType)
        {
            return new FieldValidator(config, valueType);
        }

        protected virtual IFieldValidator CreateValidator(IFieldValidator src, string message,
                                                          string nullMessage)
        {
            // The default implementation casts src to FieldValidator, so it fails for referenced
            // validators of other types unless this overload is overridden too.
            return ((FieldValidator)src).Clone(message, nullMessage);
        }

        private IFieldValidator ensureValidator(Type type, Type refType, string refField)
        {
            // Looks up the field case-insensitively in the referenced type's collection, building
            // that collection first if it is not cached.
            var referenced = ensureValidators(type, refType)[refField];
            if (referenced == null)
            {
                throw new InvalidOperationException("No validator(" + refField + ") referenced by " + type
                                            + " found in " + refType + ".");
            }
            return referenced;
        }

        private ValidatorCollection ensureValidators(Type type, Type refType)
        {
            // Passing errorLocked as true turns a placeholder for refType, meaning a cyclic
            // reference, into an exception.
            var src = getValidatorsImpl(refType, true);
            if (src == null)
            {
                throw new InvalidOperationException("The validators referenced by " + type
                                                    + " doesn't defined in " + refType + ".");
            }
            return src;
        }

        #region Object member

        /// <summary>
        /// Maps each type to its finished collection, an error message, or the placeholder of an
        /// ongoing build; access is guarded by locking on this dictionary.
        /// </summary>
        private IDictionary<Type, object> _validatorCache = new Dictionary<Type, object>();
        // Is is here just for updating cache.
        private object _createLock = new object();

        #endregion

        #region Local type

        // Not thread safe
        protected class ValidatorCollection : IValidatorCollection
        {
            /// <summary>
            /// Keys ignore case, so a NamedValidation called "name" and a property called Name
            /// share one entry.
            /// </summary>
            private IDictionary<string, IFieldValidator> _validators =
                new Dictionary<string, IFieldValidator>(StringComparer.OrdinalIgnoreCase);

            private bool _frozen;

            public IEnumerable<string> Fields
            {
                get { return _validators.Keys; }
            }

            public IFieldValidator this[string name]
            {
                // A null or unknown name yields null rather than throwing.
                get
                {
                    if (name == null)
                    {
                        return null;
                    }

                    IFieldValidator validator;
                    return !_validators.TryGetValue(name, out validator) ? null : validator;
                }
                // Setting throws once frozen and for a null name. A null value removes the entry.
                // Any value that is not a FieldValidator throws InvalidCastException.
                set
                {
                    if (_frozen)
                    {
                        throw new InvalidOperationException("read only");
                    }

                    if (name == null)
                    {
                        throw new ArgumentNullException("name");
                    }

                    if (value == null)
                    {
                        _validators.Remove(name);
                        return;
                    }

                    _validators[name] = (FieldValidator)value;
                }
            }

            /// <summary>
            /// The clone gets its own case-insensitive dictionary and starts unfrozen, so adding to
            /// it leaves the source untouched; the validator objects themselves are shared.
            /// </summary>
            public ValidatorCollection Clone()
            {
                var clone = (ValidatorCollection)MemberwiseClone();
                clone._validators =
                    new Dictionary<string, IFieldValidator>(_validators, StringComparer.OrdinalIgnoreCase);
                clone._frozen = false;
                return clone;
            }

            public void Freeze()
            {
                _frozen = true;
            }
        }

        #endregion
    }
}
