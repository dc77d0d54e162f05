/*
 * Image error for an image in an unsupported form, defaulting to the Image_Unsupported resource
 * text. The overloads chain down to the two message-taking constructors, which pass the message,
 * optional inner exception and retriable flag to ImageException.
 */
namespace Scene.Model.Image
{
    using System;
    using Scene.Resources;

    public class UnsupportedImageException : ImageException
    {
        /// <summary>
        /// With no arguments, the exception is marked non-retriable.
        /// </summary>
        public UnsupportedImageException()
            : this(ModelTexts.Image_Unsupported, false)
        {
        }

        public UnsupportedImageException(bool retriable)
            : this(ModelTexts.Image_Unsupported, retriable)
        {
        }

        public UnsupportedImageException(Exception innerException, bool retriable)
            : this(ModelTexts.Image_Unsupported, innerException, retriable)
        {
        }

        public UnsupportedImageException(string message, bool retriable)
            : base(message, retriable)
        {
        }

        public UnsupportedImageException(string message, Exception innerException, bool retriable)
            : base(message, innerException, retriable)
        {
        }
    }
}
