/*
 * Holds the list of missing pixnail IDs that an API error carries as an attached service.
 */
using System.Collections.Generic;

namespace Scene.Model.Server.Api {
	public class ProvidesMissingPixnailIds : IProvidesMissingPixnailIds {
		public IList<string> MissingPixnailIds { get; private set; }

		public ProvidesMissingPixnailIds() {
			MissingPixnailIds = new List<string>();
		}
	}
}
