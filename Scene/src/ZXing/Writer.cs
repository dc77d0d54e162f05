using System;
using System.Collections.Generic;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    /// <summary>
    /// the writer interface which all barcode writers must implement
    /// </summary>
    public interface Writer
    {
        /// <summary>
        /// Encode a barcode using the default settings.
        /// </summary>
        /// <param name="contents">The contents to encode in the barcode</param>
        /// <param name="format">The barcode format to generate</param>
        /// <param name="width">The preferred width in pixels</param>
        /// <param name="height">The preferred height in pixels</param>
        /// <returns></returns>
        BitMatrix encode(String contents, BarcodeFormat format, int width, int height);

        /// <summary>
        /// Encode a barcode using the given settings
        /// </summary>
        /// <param name="contents">The contents to encode in the barcode</param>
        /// <param name="format">The barcode format to generate</param>
        /// <param name="width">The preferred width in pixels</param>
        /// <param name="height">The preferred height in pixels</param>
        /// <param name="hints">Additional parameters to specify the output</param>
        /// <returns></returns>
        BitMatrix encode(String contents,
            BarcodeFormat format,
            int width, int height,
            IDictionary<EncodeHintType, object> hints);
    }
}
