/*
 * Declares GetValidators, which returns the validator collection for a Type.
 */
using System;

namespace Zalritia.Common.Validation.Impl {
	public interface IValidatorFactory {
		IValidatorCollection GetValidators(Type type);
	}
}
