/*
 * Provides a BitmapSource that keeps a full copy of its pixels, either in unmanaged memory copied
 * from another bitmap or in a caller-supplied managed array, and reports size, DPI and format from
 * its own fields. Create picks the path: bitmaps whose internal WIC handles fail the check are
 * returned unchanged, Bgr24 is converted to Pbgra32 and copied, other 32-bit formats are copied
 * directly, and anything else becomes a WriteableBitmap. All the Freezable clone and freeze
 * overrides go through copyTo, which duplicates the unmanaged buffer so that each instance frees
 * its own. Dispose frees the unmanaged memory with matching GC memory pressure and, when called
 * explicitly, releases the base class's internal WIC handle through reflection.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
 
namespace Scene.Model.Image.Util
{
    public class MemoryBitmapSource : BitmapSource, IDisposable
    {
		/// <summary>
		/// Bytes per row, rounded up to whole bytes. Example: Pbgra32 at width 100 gives (32 * 100
		/// + 7) / 8 = 400.
		/// </summary>
		private int _stride;
		/// <summary>
		/// Unmanaged pixel buffer owned by this instance; it is IntPtr.Zero when there is none or
		/// after it has been freed.
		/// </summary>
		private IntPtr _nativeData = IntPtr.Zero;
		/// <summary>
		/// Array given to the byte-array constructor. copyTo shares the reference rather than
		/// copying the array.
		/// </summary>
		private byte[] _managedData = null;
		/// <summary>
		/// Byte size of the pixel buffer, which is also the amount added to and removed from GC
		/// memory pressure.
		/// </summary>
		private int _dataSize;

		private double _dpiY;
		private double _dpiX;
		private int _pixelWidth;
		private int _pixelHeight;
		private PixelFormat _pixelFormat;

        [DllImport( "Kernel32.dll", EntryPoint = "RtlMoveMemory" )]
        internal static extern void CopyMemory( IntPtr dest, IntPtr src, uint size );

        //  WPF が持っている内部フィールド。
        //==================================================================
        private static readonly FieldInfo s_wicSource;
        /// <summary>
        /// Both members are looked up once and stay null if the lookup fails. In that case
        /// canCopyPixels reports false and disposeWICSource does nothing.
        /// </summary>
        private static readonly PropertyInfo s_wicSourceHandle;

        static MemoryBitmapSource()
        {
            try
            {
                s_wicSource = typeof( BitmapSource ).GetField( "_wicSource",
                                BindingFlags.Instance | BindingFlags.NonPublic );
            }
            catch { }
            try
            {
                s_wicSourceHandle = typeof( BitmapSource ).GetProperty( "WicSourceHandle",
                                BindingFlags.Instance | BindingFlags.NonPublic );
            }
            catch { }
        }

        /// <summary>
        /// Empty instance used by CreateInstanceCore; copyTo fills in its fields afterwards.
        /// </summary>
        protected MemoryBitmapSource() : base() { }

        protected internal MemoryBitmapSource( BitmapSource src )
		{
			if ( src == null ) throw new ArgumentNullException( "src" );

			BitmapSource bmp = src;

			_dpiX = bmp.DpiX;
			_dpiY = bmp.DpiY;
			_pixelWidth = bmp.PixelWidth;
			_pixelHeight = bmp.PixelHeight;
			_pixelFormat = bmp.Format;

			_stride = (_pixelFormat.BitsPerPixel * _pixelWidth + 7) / 8;
			// The product is computed in long so it cannot wrap. Example: stride 40,000 times
			// height 60,000 is 2,400,000,000, which exceeds int.MaxValue and throws.
			if ( (long)_stride * (long)_pixelHeight > (long)int.MaxValue ) {
				throw new ArgumentException( "too big image. stride=" + _stride + ", height=" +_pixelHeight );
			}
			_dataSize = _stride * _pixelHeight;
			
			_nativeData = Marshal.AllocHGlobal( _dataSize );
			// Tells the GC about the unmanaged allocation; Dispose removes the same amount when it
			// frees the buffer.
			GC.AddMemoryPressure( _dataSize );
            
			// Int32Rect.Empty copies the whole image into the new buffer at this stride.
			bmp.CopyPixels( Int32Rect.Empty, _nativeData, _dataSize, _stride );
		}

		public static BitmapSource Create( BitmapSource src )
		{
			//  変換と画像生成
			//========================================
            if ( !canCopyPixels( src ) ) {
                Zalritia.Common.Logging.LoggerFactory.GetLogger( typeof( MemoryBitmapSource ) ).Warn( "Invalid bitmap" );
                return src;
            }
            // Bgr24 is converted to Pbgra32 first because only the 32-bit formats are copied
            // directly.
            if ( src.Format == PixelFormats.Bgr24 ) {
				var conv = new FormatConvertedBitmap( src, PixelFormats.Pbgra32, null, 0 );
				return new MemoryBitmapSource( conv );
            }
            else if ( src.Format == PixelFormats.Pbgra32 || src.Format == PixelFormats.Bgr32 || src.Format == PixelFormats.Bgra32 ) {
				return new MemoryBitmapSource( src );
            }
            else {
                return new WriteableBitmap( src );
            }
		}

		/// <summary>
		/// Keeps the array without copying it. DPI is fixed at 96, and the data size comes from the
		/// array length rather than from stride times height.
		/// </summary>
		internal MemoryBitmapSource( byte[] bin, int pixelWidth, int pixelHeight, PixelFormat format )
		{
			_dpiX = 96;
			_dpiY = 96;
			_pixelWidth = pixelWidth;
			_pixelHeight = pixelHeight;
			_pixelFormat = format;

			_stride = ( _pixelFormat.BitsPerPixel * _pixelWidth + 7 ) / 8;
			_dataSize = bin.Length;

			_managedData = bin;
		}

		internal static MemoryBitmapSource CreateImage( byte[] bin, int pixelWidth, int pixelHeight, PixelFormat format )
		{
			return new MemoryBitmapSource( bin, pixelWidth, pixelHeight, format );
		}

		public static long GetDataSize( BitmapSource bm )
		{
			// Example: Bgr24 at width 10 and height 5 gives (240 + 7) / 8 = 30 bytes per row,
			// times 5, for 150 bytes.
			return ( bm.Format.BitsPerPixel * bm.PixelWidth + 7 ) / 8 * bm.PixelHeight;
		}

		~MemoryBitmapSource()
		{
			// Passes false, so only the buffers are released and the WIC handle is left alone.
			Dispose( false );
		}

		/// <summary>
		/// 明示的にリソースを解放する。
		/// </summary>
		public virtual void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// 派生クラスでの Dispose 処理に用いる仮想メソッド。
		/// </summary>
		/// <param name="disposing">明示的に解放するかどうか。</param>
		protected virtual void Dispose( bool disposing )
		{
			// The pointer is reset after freeing, so a second Dispose neither frees nor removes
			// memory pressure again.
			if ( _nativeData != IntPtr.Zero ) {
				Marshal.FreeHGlobal( _nativeData );
				_nativeData = IntPtr.Zero;
				GC.RemoveMemoryPressure( _dataSize );
			}
			_managedData = null;

            if ( disposing ) {
                disposeWICSource();
            }
        }

		///----------------------------------------------------------------------------------------
		/// <summary>
		/// 画素の読み込みを行い、画像全体をメモリに読み込ませる。
		/// </summary>
		/// <param name="bm">画素の読み込みを行う画像。</param>
		/// <returns>読み込みが成功しているかどうか。</returns>
		///----------------------------------------------------------------------------------------
		internal static bool Touch( BitmapSource bm )
		{
            if ( !canCopyPixels( bm ) ) return false;

			try {
				// Buffer for a single pixel: 4 bytes at 32 bpp, and still 1 byte at 1 bpp because
				// of the rounding. Reading the pixel forces the bitmap to load, and any exception
				// means it could not.
				int stride = ( 1 * bm.Format.BitsPerPixel + 7 ) / 8;
				byte[] buffer = new byte[stride];
				bm.CopyPixels( new Int32Rect( 0, 0, 1, 1 ), buffer, stride, 0 );
				return true;
			}
			catch ( Exception ) {
				return false;
			}
		}

        ///----------------------------------------------------------------------
        /// <summary>
        /// 対象画像が動作可能であるかどうか check。
        /// </summary>
        /// <param name="bm">対象画像。</param>
        /// <returns>動作可能であれば true。</returns>
        ///----------------------------------------------------------------------
        private static bool canCopyPixels( BitmapSource bm )
        {
            try {
                // The internal WIC field and handle property must both hold valid SafeHandles. A
                // reflection failure, including a member that was never found, counts as not
                // usable.
                var v = s_wicSource.GetValue( bm ) as System.Runtime.InteropServices.SafeHandle;
                if ( v == null || v.IsInvalid ) return false;

                v = s_wicSourceHandle.GetValue( bm, null ) as System.Runtime.InteropServices.SafeHandle;
                if ( v == null || v.IsInvalid ) return false;

                return true;
            }
            catch ( Exception ) {
                return false;
            }
        }

        /// <summary>
        /// Clears the base class's internal WIC field before disposing the handle it held. Invalid
        /// handles are detached but not disposed, and any exception is ignored.
        /// </summary>
        private void disposeWICSource()
        {
            if ( s_wicSource == null ) return;

            try {
                var v = s_wicSource.GetValue( this ) as System.Runtime.InteropServices.SafeHandle;
                if ( v != null ) {
                    s_wicSource.SetValue( this, null );
                    if ( !v.IsInvalid ) v.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Allocates a fresh unmanaged buffer and copies the bytes, so the source and the copy each
        /// free their own memory. The managed array and image metadata are copied by reference or
        /// value.
        /// </summary>
        private void copyTo( MemoryBitmapSource dst )
        {
            dst._stride = this._stride;
            dst._dataSize = this._dataSize;
            if ( _nativeData != IntPtr.Zero ) {
                dst._nativeData = Marshal.AllocHGlobal( _dataSize );
                GC.AddMemoryPressure( _dataSize );
                CopyMemory( dst._nativeData, _nativeData, (uint)_dataSize );
            }
            else {
                dst._nativeData = IntPtr.Zero;
            }

            dst._managedData = this._managedData;

            dst._dpiY = this._dpiY;
            dst._dpiX = this._dpiX;
            dst._pixelWidth = this._pixelWidth;
            dst._pixelHeight = this._pixelHeight;
            dst._pixelFormat = this._pixelFormat;
        }

        //========================
        #region "Freezable のオーバーライド"
        //========================
        

        //========================
        #region "override CreateInstanceCore"
        //========================

        protected override Freezable CreateInstanceCore()
        {
            // Returns an empty instance; Freezable cloning then fills it through one of the Core
            // overrides below.
            return new MemoryBitmapSource();
        }

        //========================
        #endregion	//  override CreateInstanceCore

        //========================
        #region "override CloneCore"
        //========================

        protected override void CloneCore( Freezable source )
        {
            // The base call copies the Freezable state first, and then the source's pixel buffer
            // and metadata are copied into this instance.
            base.CloneCore( source );
            ( (MemoryBitmapSource)source ).copyTo( this );
        }

        //========================
        #endregion	//  override CloneCore

        //========================
        #region "override CloneCurrentValueCore"
        //========================

        protected override void CloneCurrentValueCore( Freezable source )
        {
            base.CloneCurrentValueCore( source );
            ( (MemoryBitmapSource)source ).copyTo( this );
        }

        //========================
        #endregion	//  override CloneCurrentValueCore

        //========================
        #region "override GetAsFrozenCore"
        //========================

        protected override void GetAsFrozenCore( Freezable source )
        {
            ///  フリーズしても、内容を加工して書き込みなどができるように
            ///    GetAsFrozen は source を SpawnDependentFreezable で
            ///    操作するのではなく、単純なコピーにする。
            base.GetAsFrozenCore( source );
            ( (MemoryBitmapSource)source ).copyTo( this );
        }

        //========================
        #endregion	//  override GetAsFrozenCore

        //========================
        #region "override GetCurrentValueAsFrozenCore"
        //========================

        protected override void GetCurrentValueAsFrozenCore( Freezable source )
        {
            ///  フリーズしても、内容を加工して書き込みなどができるように
            ///    GetAsFrozen は source を SpawnDependentFreezable で
            ///    操作するのではなく、単純なコピーにする。
            base.GetCurrentValueAsFrozenCore( source );
            ( (MemoryBitmapSource)source ).copyTo( this );
        }

        //========================
        #endregion	//  override GetAsFrozenCore

        #endregion	//  Freezable のオーバーライド

        #region "override 画像情報のプロパティ"

        //========================
        #region "override DpiX"
        //========================

        public override double DpiX
        {
            // This property and the image properties that follow return stored fields instead of
            // querying WIC.
            get { return _dpiX; }
        }

        //========================
        #endregion	//  override DpiX

        //========================
        #region "override DpiY"
        //========================

        public override double DpiY
        {
            get { return _dpiY; }
        }

        //========================
        #endregion	//  override DpiY

        //========================
        #region "override Format"
        //========================

        public override PixelFormat Format
        {
            get { return _pixelFormat; }
        }

        //========================
        #endregion	//  override Format

        //========================
        #region "override PixelHeight"
        //========================

        public override int PixelHeight
        {
            get { return _pixelHeight; }
        }

        //========================
        #endregion	//  override PixelHeight

        //========================
        #region "override PixelWidth"
        //========================

        public override int PixelWidth
        {
            get { return _pixelWidth; }
        }

        //========================
        #endregion	//  override PixelWidth

        //========================
        #region "override Palette"
        //========================

        public override BitmapPalette Palette
        {
            // No palette is stored for any format.
            get { return null; }
        }

        //========================
        #endregion	//  override Palette

        #endregion	//  画像情報のプロパティ

        #region "override 操作メソッド"

        public override void CopyPixels( Array pixels, int stride, int offset )
        {
            // Forwards to the rectangle overload with the whole image as the source rectangle.
            CopyPixels( new Int32Rect( 0, 0, _pixelWidth, _pixelHeight ), pixels, stride, offset );
        }

        //========================
        #region "copyImpl"
        //========================

        private unsafe void copyImpl( IntPtr data, IntPtr buffer, int bufferSize,
                                        int stride, int x, int y, int width, int height )
        {
			// Bytes per copied row for the requested width. Example: width 10 at 32 bpp gives 40.
			uint strideImage = (uint)( ( Format.BitsPerPixel * width + 7 ) / 8 );
            if ( stride < strideImage ) throw new ArgumentException( "stride < " + strideImage );

			// Bytes needed through the end of the last row. Example: height 3, stride 48 and a row
			// of 40 bytes gives 2 * 48 + 40 = 136, so the last row needs no padding.
			uint tailImage = (uint)( ( height - 1 ) * stride + strideImage );
            if ( bufferSize < tailImage ) throw new ArgumentException( "bufferSize < " + strideImage );

            //  全域指定の場合における高速化
            //========================================
            if ( bufferSize == _dataSize && x == 0 && y == 0 && 
                                width == PixelWidth && height == PixelHeight && stride == _stride ) {
                // A whole-image request with identical size and stride is done as one block copy.
                CopyMemory( buffer, data, (uint)bufferSize );
                return;
            }

            // Byte offset of column x within a row. Example: x = 5 at 32 bpp gives 20.
            int px0 = ( x * Format.BitsPerPixel + 7 ) / 8;
            if ( _stride < strideImage + px0 ) throw new ArgumentException( "stride < " + ( strideImage + px0 ) );

			//  バッファーの取得。
			byte* pdata = (byte*)data.ToPointer() + _stride * y;
			byte* pbuffer = (byte*)buffer.ToPointer();

			//  転送イメージの作成。
			for ( int i = 0; i < height; i++ ) {
                // Copies one row, then advances the source by the image stride and the destination
                // by the caller's stride, so the two row layouts can differ.
                CopyMemory( (IntPtr)pbuffer, (IntPtr)( pdata + px0 ), strideImage );
                pdata += _stride;
                pbuffer += stride;
			}
		}
		#endregion

        public override bool IsDownloading
        {
			// Pixels are held in memory, so no download is ever in progress.
			get { return false; }
		}

		public override event EventHandler DownloadCompleted {
			add {
				// The image is already loaded, so a handler added here is called immediately and
				// never stored; removing a handler does nothing.
				if ( value != null ) value( this, EventArgs.Empty );
			}
			remove { }
		}
        /// DownloadFailedイベント
        public override event EventHandler<ExceptionEventArgs> DownloadFailed
        {
            // This event and the two below are never raised; adding or removing handlers has no
            // effect.
            add { }
            remove { }
        }
        /// DownloadProgressイベント
        public override event EventHandler<DownloadProgressEventArgs> DownloadProgress
        {
	        add { }
			remove { }
		}
        /// DecodeFailedイベント
        public override event EventHandler<ExceptionEventArgs> DecodeFailed
        {
            add { }
            remove { }
        }

		#endregion	//  操作メソッド

    }
}
