using ZXing.Common;

namespace ZXing
{
    /// <summary>
    /// a writer interface for writing barcodes
    /// </summary>
    public interface IBarcodeWriter
    {
        /// <summary>
        /// Encodes the specified contents.
        /// </summary>
        /// <param name="contents">The contents. (only text based content can be encoded)</param>
        /// <returns></returns>
        BitMatrix Encode(string contents);
    }
}
