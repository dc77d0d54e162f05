/*
 * Base of the model exceptions, a UserException whose parameterless and error-only constructors
 * use the localized ModelTexts.Model message.
 */
using System;
using Scene.Resources;
using Zalritia.Common;

namespace Scene.Model {
	public class ModelException : UserException {

		public ModelException()
			: this(ModelTexts.Model) {
		}

		public ModelException(Exception error)
			: this(ModelTexts.Model, error) {
		}

		public ModelException(string message)
			: base(message) {
		}

		public ModelException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
