/*
 * Static helpers for logic classes: choosing a sort key for a new name and classifying server
 * errors.
 */
using System;
using System.Collections.Generic;
using Zalritia.Common;
using Zalritia.Common.Util;
using Scene.Model.Core.Db;
using Scene.Model.Server;
using Scene.Model.Util;

namespace Scene.Model.Core.Logic
{
	static class LogicUtil
	{
		internal static string GetSortKey(IList<ISortEntry> sorts, string name)
		{
			string newKey = null;
			if (sorts.Count == 0) {
				// 초기 key.
				newKey = RxSortKeyUtil.GetSortKey(null, null);
			} else {
				for (int i = 0, n = sorts.Count; i < n; i++) {
					ISortEntry m = sorts[i];
					// The list must be ordered by name; the new key goes between the first entry
					// named after name and its predecessor. With names b and d, the name c gets a
					// key between their keys, and the name e falls through to a key after d.
					if (name.CompareTo(m.Name) < 0) {
						string prev = i > 0 ? sorts[i - 1].SortKey : null;
						string next = m.SortKey;
						newKey = RxSortKeyUtil.GetSortKey(prev, next);
						break;
					}
				}
				if (newKey == null) {
					newKey = RxSortKeyUtil.GetSortKey(sorts[sorts.Count - 1].SortKey, null);
				}
			}
			return newKey;
		}

		internal static bool CanRetryServer(Exception error)
		{
			ServerException se = error as ServerException;
			// Errors that are not a ServerException count as retriable.
			if (se == null)
				return true;
			return se.IsRetriable;
		}

		internal static bool IsServiceUnavailable(Exception error, bool includeServerError = false)
		{
			ServerException se = error as ServerException;
			if (se == null)
				return false;
			return se.IsServiceUnavailable(includeServerError);
		}

		internal static bool IsQuotaExceeded(Exception error)
		{
			return ServerException.GetErrorType(error) == ServerErrorType.QuotaExceeded;
		}
	}
}
