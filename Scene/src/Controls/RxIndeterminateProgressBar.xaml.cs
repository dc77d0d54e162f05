/*
 * Code-behind for a XAML-defined user control, with no logic beyond setup.
 */
using System.Windows.Controls;

namespace Scene.Controls
{
     /// <summary>
     /// Interaction logic for RxIndeterminateProgressBar.xaml
     /// </summary>
     public partial class RxIndeterminateProgressBar : UserControl
     {
          public RxIndeterminateProgressBar()
          {
               // Loads the control's markup content into this instance.
               InitializeComponent();
          }
     }
}
