/*
 * Holds the -1 sentinels for missing server ids, system ids and Java-time dates, and the checks
 * that tell real values from them.
 */
using System;

namespace Scene.Model {
	public static class ModelConstants {
		public const int NullSysId = -1;
		public const int NullServerId = -1;
		public const long NullDateJava = -1;
		public static readonly DateTime NullDate = Zalritia.Common.Util.RxTypeUtil.FromJavaTime(NullDateJava);


		public static bool IsValidServerId(long id) {
			return (id >= 0);
		}

		public static bool IsValidSysId(long id) {
			return (id >= 0);
		}

		public static bool IsValidDateTime(long javaTime) {
			// Rejects only 0 and -1: for example -2 counts as valid, and so does any positive
			// time.
			return (javaTime > 0) || (javaTime < NullDateJava);
		}

		public static bool IsValidDateTime(DateTime dateTime) {
			return IsValidDateTime(Zalritia.Common.Util.RxTypeUtil.ToJavaTime(dateTime));
		}

		public static bool IsValidDateTime(DateTime? dateTime) {
			if (!dateTime.HasValue) {
				return false;
			}
			return IsValidDateTime(dateTime.Value);
		}
	}
}
