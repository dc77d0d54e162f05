/*
 * Model exception for a failed read, whose parameterless and error-only constructors use the
 * localized ModelTexts.Model_Read message.
 */
using System;
using Scene.Resources;

namespace Scene.Model {
	public class ModelReadException : ModelException {

		public ModelReadException()
			: this(ModelTexts.Model_Read) {
		}

		public ModelReadException(Exception error)
			: this(ModelTexts.Model_Read, error) {
		}

		public ModelReadException(string message)
			: base(message) {
		}

		public ModelReadException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
