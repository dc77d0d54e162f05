using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    /// <summary>
    /// a generic writer interface for writing barcodes
    /// </summary>
    public interface IBarcodeWriterGeneric<out TOutput>
    {
        /// <summary>
        /// Encodes the specified contents.
        /// </summary>
        /// <param name="contents">The contents. (only text based content can be encoded)</param>
        /// <returns></returns>
        BitMatrix Encode(string contents);

        /// <summary>
        /// Writes the specified contents in barcode format and returns
        /// a renderer specific output
        /// </summary>
        /// <param name="contents">The contents.</param>
        /// <returns></returns>
        TOutput Write(string contents);

        /// <summary>
        /// Writes a raw ZXing BitMatrix in barcode format and returns
        /// a renderer specific output
        /// </summary>
        /// <param name="matrix">The bit matrix.</param>
        /// <returns></returns>
        TOutput Write(BitMatrix matrix);
    }
}
