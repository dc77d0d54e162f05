/*
 * Model exception for an operation canceled as busy; the parameterless and error-only constructors
 * use the localized ModelTexts.Canceled message.
 */
using System;
using Scene.Resources;

namespace Scene.Model {
	public class CanceledByBusyException : ModelException {

		public CanceledByBusyException()
			: this(ModelTexts.Canceled) {
		}

		public CanceledByBusyException(Exception error)
			: this(ModelTexts.Canceled, error) {
		}

		public CanceledByBusyException(string message)
			: base(message) {
		}

		public CanceledByBusyException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
