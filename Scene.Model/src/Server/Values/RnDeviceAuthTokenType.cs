/*
 * Device auth token types; URL, value 0, is the only member.
 */
namespace Scene.Model.Server.Values
{

    public enum RnDeviceAuthTokenType
    {

        URL = 0
        
    }
}
