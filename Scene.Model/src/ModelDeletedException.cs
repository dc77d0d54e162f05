/*
 * Model exception for a deleted model, with the ModelTexts.Model_Deleted message by default;
 * IsMerged is a settable flag that no constructor sets.
 */
using System;
using Scene.Resources;

namespace Scene.Model {
	public class ModelDeletedException : ModelException {
		
		public bool IsMerged {
			get;
			set;
		}

		public ModelDeletedException()
			: this(ModelTexts.Model_Deleted) {
		}

		public ModelDeletedException(Exception error)
			: this(ModelTexts.Model_Deleted, error) {
		}

		public ModelDeletedException(string message)
			: base(message) {
		}

		public ModelDeletedException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
