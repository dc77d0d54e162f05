/*
 * Empty Image subclass that adds no members or behavior of its own.
 */
using System.Windows.Controls;

namespace Scene.Controls
{
     public class RxImage : Image
     {
     }
}
