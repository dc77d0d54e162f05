/*
 * String settings that are read by key and written by key and value.
 */
namespace Scene.Runtime
{
     public interface IUserSettings
     {
          string this[string key] { get; }
          void SetValue(string key, string value);
     }
}
