/*
 * A scene that can also write a dump of itself with indentation.
 */
using System.IO;

namespace Scene.Mvvm
{
     public interface IFlow : IScene, ISupportBlockInput
     {
          void Dump(TextWriter w, string indent);
     }
}
