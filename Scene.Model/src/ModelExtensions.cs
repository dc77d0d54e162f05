/*
 * Extension helpers over model enums and views. PhotoImageLevel values are treated as bit masks
 * that can be tested, set or cleared within an int. ClientType and Gender get the strings sent to
 * the server, and upload statistics can be checked for emptiness or summed.
 */
using System;
using Scene.Model.Core.Entities;
using Scene.Model.Values;

namespace Scene.Model {
	public static class ModelExtensions {

		public static bool IsAvailable(this NetworkAvailability avail) {
			return !NetworkAvailability.None.Equals(avail);
		}

		public static bool IsAvailable(this PhotoImageLevel level, int avail) {
			// True only if every bit of level is set in avail: level 6 with avail 7 gives true,
			// with avail 5 it gives false.
			return ((int) level & avail) == (int) level;
		}

		public static bool IsRegistered(this AccountStatus status) {
			return (status == AccountStatus.Verified) || (status == AccountStatus.NotVerified);
		}

		public static int Add(this PhotoImageLevel level, int avail) {
			// Sets the bits of level in avail, for example level 2 with avail 5 gives 7.
			return ((int) level) | avail;
		}

		/// <summary>
		/// Keeps only those bits of avail that are not in level, for example level 2 with
		/// avail 7 gives 5.
		/// </summary>
		public static int Remove(this PhotoImageLevel level, int avail) {
			return (~(int) level) & avail;
		}

		public static string ToServerValue(this ClientType type) {
			if (ClientType.Unknown.Equals(type)) {
				// Unknown goes to the server as null rather than as its name.
				return null;
			}
			return type.ToString();
		}

		public static string ToServerValue(this Gender gender) {
			// An unknown gender is sent to the server as Gender.None.
			if (Gender.Unknown.Equals(gender)) {
				return Gender.None.ToString();
			}
			return gender.ToString();
		}

		public static bool IsInServer(this IPixnailView pixnail) {
			// Any non-null ServerId makes the pixnail count as stored on the server.
			return (pixnail.ServerId != null);
		}

		public static bool IsEmpty(this IPhotoUploadStatistics stat) {
			return (stat.Unknown == 0)
				&& (stat.Preparing == 0)
				&& (stat.Unavailable == 0)
				&& (stat.WaitUpload == 0)
				&& (stat.Uploading == 0)
				&& (stat.Uploaded == 0);
		}

		public static int GetTotal(this IPhotoUploadStatistics stat) {
			// Sums all six counters, while IsEmpty above instead checks that each counter is zero.
			return stat.Unknown + stat.Preparing + stat.Unavailable + stat.WaitUpload + stat.Uploading + stat.Uploaded;
		}


	}
}
