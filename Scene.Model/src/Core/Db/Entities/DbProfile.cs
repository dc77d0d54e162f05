/*
 * Holds one row of the Profile table as a mutable record bound to columns through DbColumn
 * attributes, with a shallow Clone and a Properties class of name constants; it has no logic
 * beyond its field defaults.
 */
using System;

using Zalritia.Common;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Schema;
using Zalritia.Common.Util;

using Scene.Model.Values;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core.Db.Entities
{
    /*
     * サーバーに送信する DB のエンティティを定義。
     * 
     * プロパティの型には C# プリミティブ型で使用可能なものと値クラスで DB プロバイダで対応しているもの以外は使用しない。
     * 
     * ここで使用不可な型：RxCookieKey, RxGlobalId, CookieToken
     * 
     * DbColumn の DataType の指定は便宜上のものなので、値は何でもいい。カラムが追加された時は必ず指定する。
     * 
     */


    [DbTable("Profile")]
    public class DbProfile
    {
        /// <summary>
        /// Holds ModelConstants.NullSysId until a value is assigned, as DbPixnail does.
        /// </summary>
        [DbColumn("sysId", DataType.Int32, Nullable = false, Unique = true, AutoIncrement = true)]
		public int SysId
		{
			get { return _sysId; }
			set { _sysId = value; }
		}
		private int _sysId = ModelConstants.NullSysId;
        
		[DbColumn("accountId", DataType.Int32, Nullable = false)]
		public int AccountId
		{
			get { return _accountId; }
			set { _accountId = value; }
		}
		private int _accountId;

		/// <summary>
		/// Nullable, while LocalId and SortKey are not, so a row can be stored without a server
		/// user id but needs a local id and a sort key.
		/// </summary>
		[DbColumn("userServerId", DataType.String, Nullable = true)]
		public string UserServerId
		{
			get { return _userServerId; }
			set { _userServerId = value; }
		}
		private string _userServerId;

		[DbColumn("name", DataType.String, Nullable = true)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		private string _name;

		[DbColumn("nickname", DataType.String, Nullable = true)]
		public string Nickname
		{
			get { return _nickname; }
			set { _nickname = value; }
		}
		private string _nickname;

		[DbColumn("sortKey", DataType.String, Nullable = false)]
		public string SortKey
		{
			get { return _sortKey; }
			set { _sortKey = value; }
		}
		private string _sortKey;

		/// <summary>
		/// Blocked and Friend are separate non-nullable flags, so a profile can hold both or
		/// neither; nothing here keeps them exclusive.
		/// </summary>
		[DbColumn("blocked", DataType.Boolean, Nullable = false)]
		public bool Blocked
		{
			get { return _blocked; }
			set { _blocked = value; }
		}
		private bool _blocked;

		[DbColumn("friend", DataType.Boolean, Nullable = false)]
		public bool Friend
		{
			get { return _friend; }
			set { _friend = value; }
		}
		private bool _friend;

		[DbColumn("imageId", DataType.String, Nullable = true)]
		public string ImageId
		{
			get { return _imageId; }
			set { _imageId = value; }
		}
		private string _imageId;

		[DbColumn("color", DataType.String, Nullable = true)]
		public string Color
		{
			get { return _color; }
			set { _color = value; }
		}
		private string _color;

		[DbColumn("localId", DataType.String, Nullable = false)]
		public string LocalId
		{
			get { return _localId; }
			set { _localId = value; }
		}
		private string _localId;

		[DbColumn("lastFetch", DataType.DateTime2, Nullable = false)]
        public DateTime LastFetch
        {
            get { return _lastFetch; }
            set { _lastFetch = value; }
        }
        /// <summary>
        /// Starts at ModelConstants.NullDate because the column is not
        /// nullable; that value means the profile has never been fetched, so an age check against
        /// it always finds the profile stale.
        /// </summary>
        private DateTime _lastFetch = ModelConstants.NullDate;

        /// <summary>
        /// Shallow copy via MemberwiseClone; all fields are strings, ints, bools or DateTime
        /// values, so the copy can be edited without touching the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Constants matching the property names, for code that refers to properties as strings;
        /// keep them in step when a property is renamed, because the compiler does not check them.
        /// </summary>
        public static class Properties
        {
            public const string SysId = "SysId";
            public const string AccountId = "AccountId";
            public const string UserServerId = "UserServerId";
            public const string Name = "Name";
            public const string Nickname = "Nickname";
            public const string SortKey = "SortKey";
            public const string Blocked = "Blocked";
            public const string Friend = "Friend";
            public const string ImageId = "ImageId";
            public const string Color = "Color";
            public const string LocalId = "LocalId";
            public const string LastFetch = "LastFetch";
        }
    }

}
