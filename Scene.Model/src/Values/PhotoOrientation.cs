/*
 * Defines orientation codes 0–8 matching the EXIF orientation tag, where 0 means unspecified,
 * along with helpers that classify them. MATRIX[old, adjust] gives the orientation that results
 * from applying adjustment code adjust to orientation old. AddAdjust reads that table directly,
 * and GetAdjust searches it in reverse.
 */
using System;

namespace Scene.Model.Values
{
    public static class PhotoOrientation 
    {
        public const byte Unspecified = 0;
        public const byte Normal = 1;
        public const byte FlipHorizontal = 2;
        public const byte Rotate180 = 3;
        public const byte FlipRotate180 = 4;
        public const byte FlipRotate270 = 5;
        public const byte Rotate90 = 6;
        public const byte FlipRotate90 = 7;
        public const byte Rotate270 = 8;

        /// <summary>
        /// True for codes 2 to 8. Codes 0 and 1 and anything out of range need no change.
        /// </summary>
        public static bool IsAdjustRequired(int orientation)
        {
            return orientation >= PhotoOrientation.FlipHorizontal && orientation <= PhotoOrientation.Rotate270;
        }

        /// <summary>
        /// Codes 5 to 8 swap width and height.
        /// </summary>
        public static bool IsSizeInverted(int orientation)
        {
            return orientation == PhotoOrientation.Rotate270 || orientation == PhotoOrientation.FlipRotate270 || 
                   orientation == PhotoOrientation.Rotate90 || orientation == PhotoOrientation.FlipRotate90;
        }

        /// <summary>
        /// The 270° cases are reported as -90. Codes 0, 1 and 2 and unknown values give 0.
        /// </summary>
        public static int GetRotateDegrees(int orientation)
        {
            switch (orientation)
            {
                case Rotate90:
                case FlipRotate90:
                {
                    return 90;
                }
                case Rotate180:
                case FlipRotate180:
                {
                    return 180;
                }
                case Rotate270:
                case FlipRotate270:
                {
                    return -90;
                }
                default:
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Any value outside 1 to 8, including 0, maps to Normal.
        /// </summary>
        public static byte Normalize(int orientation)
        {
            return orientation >= Normal && orientation <= Rotate270 ? (byte) orientation : Normal;
        }

        /// <summary>
        /// Both arguments index MATRIX directly, so each must be 0 to 8. For example, MATRIX[6,6] =
        /// 3 means Rotate90 plus a Rotate90 adjustment gives Rotate180.
        /// </summary>
        public static byte AddAdjust(int orientation, int adjust)
        {
            return MATRIX[orientation,adjust];
        }

        /// <summary>
        /// Returns the first adjustment from 1 to 8 whose row entry equals the target. For old 6
        /// and new 1, row 6 has 1 at index 8, so the answer is Rotate270.
        /// </summary>
        public static byte GetAdjust(byte oldOrientation, byte newOrientation)
        {
            if (newOrientation == Unspecified)
            {
                newOrientation = PhotoOrientation.Normal;
            }
            // Column 0 repeats column 1, so starting at 1 never returns the Unspecified code.
            for (byte adjust = 1; adjust < 9; adjust++)
            {
                if (MATRIX[oldOrientation,adjust] == newOrientation)
                {
                    return adjust;
                }
            }
            // Every row holds each of the codes 1 to 8 in columns 1 to 8, so this is reached only
            // when newOrientation is above 8.
            throw new ArgumentException("old=" + oldOrientation + " new=" + newOrientation);
        }

        /// <summary>
        /// Rows are the old orientation and columns the adjustment. Row 0 and column 0 behave like
        /// Normal.
        /// </summary>
        private static readonly byte[,] MATRIX = 
        { 
            /* ORG(old)=0 */ { 1, 1, 2, 3, 4, 5, 6, 7, 8 }, 
            /* ORG(old)=1 */ { 1, 1, 2, 3, 4, 5, 6, 7, 8 },
            /* ORG(old)=2 */ { 2, 2, 1, 4, 3, 8, 7, 6, 5 }, 
            /* ORG(old)=3 */ { 3, 3, 4, 1, 2, 7, 8, 5, 6 }, 
            /* ORG(old)=4 */ { 4, 4, 3, 2, 1, 6, 5, 8, 7 }, 
            /* ORG(old)=5 */ { 5, 5, 6, 7, 8, 1, 2, 3, 4 }, 
            /* ORG(old)=6 */ { 6, 6, 5, 8, 7, 4, 3, 2, 1 }, 
            /* ORG(old)=7 */ { 7, 7, 8, 5, 6, 3, 4, 1, 2 }, 
            /* ORG(old)=8 */ { 8, 8, 7, 6, 5, 2, 1, 4, 3 }
        };
    }
}
