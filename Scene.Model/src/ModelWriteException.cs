/*
 * Model exception for a failed write, whose parameterless and error-only constructors use the
 * localized ModelTexts.Model_Write message.
 */
using System;
using Scene.Resources;

namespace Scene.Model {
	public class ModelWriteException : ModelException {

		public ModelWriteException()
			: this(ModelTexts.Model_Write) {
		}

		public ModelWriteException(Exception error)
			: this(ModelTexts.Model_Write, error) {
		}

		public ModelWriteException(string message)
			: base(message) {
		}

		public ModelWriteException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
