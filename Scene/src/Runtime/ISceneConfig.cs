/*
 * Exposes a model server URL and the UI language setting.
 */
using Scene.Model.UI;

namespace Scene.Runtime
{
     public interface ISceneConfig
     {
          string ModelServerUrl { get; }
          UILanguage UILanguage { get; }
     }
}
