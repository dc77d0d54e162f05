/*
 * Enums for account registration stage, client platform and gender.
 */
using Zalritia.Common.Util;

namespace Scene.Model.Values
{

    public enum AccountStatus
    {

        NotRegistered = 0,
        NotVerified,
        Verified

    }

    public enum ClientType
    {

        /// <summary>
        /// EnumName attributes attach a string name to each client platform value.
        /// </summary>
        [EnumName("")] Unknown = 0,
        [EnumName("iPhone")]  iPhone = 1,
        [EnumName("Android")]  Android = 2,

        [EnumName("Windows")] Windows = 3,
        [EnumName("Mac")] Mac = 4

    }

    public enum Gender
    {

        Unknown = 0,
        Male,
        Female,
        None

    }
}
