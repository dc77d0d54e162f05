using ZXing.Common;

namespace ZXing.Rendering
{
    /// <summary>
    /// A renderer interface for rendering barcode bitmaps in a generic output type
    /// </summary>
    public interface IBarcodeRenderer<out TOutput>
    {
        /// <summary>
        /// Renders the specified matrix to the renderer specific output
        /// </summary>
        /// <param name="matrix">The matrix.</param>
        /// <param name="format">The format.</param>
        /// <param name="content">The content.</param>
        /// <returns>The renderer specific output</returns>
        TOutput Render(BitMatrix matrix, BarcodeFormat format, string content);

        /// <summary>
        /// Renders the specified matrix to the renderer specific output
        /// </summary>
        /// <param name="matrix">The matrix.</param>
        /// <param name="format">The format.</param>
        /// <param name="content">The content.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        TOutput Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options);
    }
}
