/*
 * Shows the legal text embedded in the resource assembly inside a web browser control. The text is
 * loaded once the control has loaded, and the browser is kept the same size as the control.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Scene.Views.About {

    /// <summary>
    /// LegalView.xaml の相互作用ロジック
    /// </summary>
    public partial class LegalView : UserControl {

        public LegalView() {
            InitializeComponent();
            Loaded += onLoaded;
            SizeChanged += onSizeChanged;
        }

        private void onSizeChanged(object sender, SizeChangedEventArgs e) {
            Size sz = e.NewSize;
            // Empty sizes are skipped, so the browser keeps its last dimensions.
            if(!sz.IsEmpty) {
                webBrowser.Width = sz.Width;
                webBrowser.Height = sz.Height;
            }
        }

        private void onLoaded(object sender, RoutedEventArgs e) {
            // The resource is looked up by its full manifest name in the assembly that holds
            // ResKeys.
            Stream stream = typeof(Resources.ResKeys).Assembly.GetManifestResourceStream("Scene.Resources.Legal.html");
            webBrowser.NavigateToStream(stream);
        }
    }
}
