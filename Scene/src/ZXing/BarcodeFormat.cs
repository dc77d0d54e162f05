using System;

namespace ZXing
{
    /// <summary>
    /// Flags with one bit per format, so formats combine and test with bitwise operators. AZTEC is
    /// 1 and each next value doubles, so CODE_39 is 4 and QR_CODE is 2048.
    /// </summary>
    [Flags]
    public enum BarcodeFormat
    {
        /// <summary> Aztec 2D barcode format.</summary>
        AZTEC = 1,

        /// <summary> CODABAR 1D format.</summary>
        CODABAR = AZTEC << 1,

        /// <summary> Code 39 1D format.</summary>
        CODE_39 = CODABAR << 1,

        /// <summary> Code 93 1D format.</summary>
        CODE_93 = CODE_39 << 1,

        /// <summary> Code 128 1D format.</summary>
        CODE_128 = CODE_93 << 1,

        /// <summary> Data Matrix 2D barcode format.</summary>
        DATA_MATRIX = CODE_128 << 1,

        /// <summary> EAN-8 1D format.</summary>
        EAN_8 = DATA_MATRIX << 1,

        /// <summary> EAN-13 1D format.</summary>
        EAN_13 = EAN_8 << 1,

        /// <summary> ITF (Interleaved Two of Five) 1D format.</summary>
        ITF = EAN_13 << 1,

        /// <summary> MaxiCode 2D barcode format.</summary>
        MAXICODE = ITF << 1,

        /// <summary> PDF417 format.</summary>
        PDF_417 = MAXICODE << 1,

        /// <summary> QR Code 2D barcode format.</summary>
        QR_CODE = PDF_417 << 1,

        /// <summary> RSS 14</summary>
        RSS_14 = QR_CODE << 1,

        /// <summary> RSS EXPANDED</summary>
        RSS_EXPANDED = RSS_14 << 1,

        /// <summary> UPC-A 1D format.</summary>
        UPC_A = RSS_EXPANDED << 1,

        /// <summary> UPC-E 1D format.</summary>
        UPC_E = UPC_A << 1,

        /// <summary> UPC/EAN extension format. Not a stand-alone format.</summary>
        UPC_EAN_EXTENSION = UPC_E << 1,

        /// <summary>Modified Plessy code</summary>
        MSI = UPC_EAN_EXTENSION << 1,

        /// <summary>Anagram of plessey</summary>
        PLESSEY = MSI << 1,

        /// <summary>
        /// A mask of the linear formats only. It leaves out AZTEC, DATA_MATRIX, MAXICODE, PDF_417,
        /// QR_CODE, UPC_EAN_EXTENSION, MSI and PLESSEY, so (f &amp; All_1D) != 0 is false for
        /// those.
        /// </summary>
        All_1D = UPC_A | UPC_E | EAN_13 | EAN_8 | RSS_14 | RSS_EXPANDED | CODABAR | CODE_39 | CODE_93 | CODE_128 | ITF
    }
}
