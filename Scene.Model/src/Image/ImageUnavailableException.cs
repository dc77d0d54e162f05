/*
 * Image error for an image that cannot be obtained, defaulting to the Image_Unavailable resource
 * text. The parameterless constructor is non-retriable, and every overload reaches an
 * ImageException constructor that stores the retriable flag.
 */
using Scene.Resources;
using System;

namespace Scene.Model.Image
{
    public class ImageUnavailableException : ImageException
    {
        /// <summary>
        /// Passes false here, the opposite of the ImageException default.
        /// </summary>
        public ImageUnavailableException()
            : this(ModelTexts.Image_Unavailable, false)
        {
        }

        public ImageUnavailableException(bool retriable)
            : this(ModelTexts.Image_Unavailable, retriable)
        {
        }

        public ImageUnavailableException(Exception innerException, bool retriable)
            : this(ModelTexts.Image_Unavailable, innerException, retriable)
        {
        }

        public ImageUnavailableException(string message, bool retriable)
            : base(message, retriable)
        {
        }

        public ImageUnavailableException(string message, Exception innerException, bool retriable)
            : base(message, innerException, retriable)
        {
        }
    }
}
