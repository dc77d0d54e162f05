/*
 * Code-behind for a flow view that draws the view model's Url as a QR code. ZXing renders the Url
 * as vector Geometry sized to the image control, and a background element is sized to wrap it with
 * a small border. Attach subscribes to PropertyChanged so that a new Url redraws the code. Detach
 * is the only place that unsubscribes, so it must run before the next Attach.
 */
using Scene.Mvvm.View;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Scene.Mvvm;
using Scene.ViewModels.Initial.ShowQrCode;
using ZXing;
using ZXing.Common;
using ZXing.Presentation;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Scene.Views.Initial.ShowQrCode
{
    /// <summary>
    /// ShowQrCodeView.xaml の相互作用ロジック
    /// </summary>
    public partial class ShowQrCodeView : UserControl, IFlowView
    {
        public interface IHost : IViewHost
        {
        }

        //============================================================
        //	Host
        //============================================================
        private IHost _host;

        //============================================================
        //	Constructor
        //============================================================
        public ShowQrCodeView()
        {
            this.InitializeComponent();
            // The designer has no view model, so a fixed sample URL is drawn instead.
            if (this.IsInDesignMode())
            {
                imgQrCode.Data = getQrImage("http://www.sample.example");
            }
        }

        public ShowQrCodeView(IHost host)
        {
            if (this.IsInDesignMode() == false && (host == null))
                throw new ArgumentNullException("host");

            _host = host;

            InitializeComponent();
        }

        //============================================================
        //	Attach/Detach
        //============================================================
        public void Attach(IViewModel viewModel)
        {
            var r = (ShowQrCodeViewModel)viewModel;
            this.DataContext = r;
            r.Next.BindProgress(_host.ViewService);
            r.RefreshQrCode.BindError(_host.ViewService);
            r.PropertyChanged += this.onPropertyChanged;
            // Draws immediately, because onPropertyChanged reacts only to later Url changes.
            this.UpdateQrCode();
        }

        public void UpdateQrCode()
        {
            var r = (ShowQrCodeViewModel)this.DataContext;
            var url = r != null ? r.Url : null;
            // A null view model or an empty Url clears the image and hides the background instead
            // of encoding anything.
            if(string.IsNullOrEmpty(url))
            {
                imgQrCode.Data = null;
                bkQrCode.Visibility = Visibility.Hidden;
                return;
            }
            var geo = getQrImage(url);
            imgQrCode.Data = geo;
            var bounds = geo.Bounds;
            // The background extends up to 12 units beyond the code on each side, but never starts
            // before the geometry's origin. With Left 20, Top 20 and Width 160, dx and dy are 12,
            // so the margin is (8,8,0,0) and the size is 184 by 184. With Left 5, dx is 5, the
            // left margin is 0 and the width is 170.
            double dx = Math.Min(bounds.Left, 12);
            double dy = Math.Min(bounds.Top, 12);

            bkQrCode.Margin = new Thickness(bounds.Left - dx, bounds.Top - dy, 0, 0);
            bkQrCode.Width = bounds.Width + dx * 2;
            bkQrCode.Height = bounds.Height + dy * 2;
            bkQrCode.Visibility = Visibility.Visible;
        }

        private Geometry getQrImage(string url)
        {
            var writer = new BarcodeWriterGeometry
            {
                Format = BarcodeFormat.QR_CODE,
                Encoder = new QRCodeWriter()
            };

            // The control's size is truncated to whole units for the encoder, and Margin asks the
            // writer for a blank border around the code.
            var option = new EncodingOptions
            {
                Width = (int)imgQrCode.Width,
                Height = (int)imgQrCode.Height,
                Margin = 4
            };
            // Level L keeps the modules few and large; the encoder picks the smallest version that
            // holds the URL.
            option.Hints[EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.L;

            writer.Options = option;
            return writer.Write(url);
        }

        void onPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Url changes cause a redraw; other view model properties are ignored.
            if(e.PropertyName == "Url")
            {
                UpdateQrCode();
            }
        }

        public void Detach()
        {
            // The view model is read before DataContext is cleared so that its handler can be
            // removed; otherwise it would keep calling into this detached view.
            var r = (ShowQrCodeViewModel) this.DataContext;
            this.DataContext = null;
            if(r != null)
            {
                r.PropertyChanged -= this.onPropertyChanged;
            }
        }
    }
}
