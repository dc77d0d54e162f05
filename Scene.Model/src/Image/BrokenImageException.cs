/*
 * Represents an image that cannot be used as given, with the Image_Broken resource text as its
 * default message. The parameterless constructor marks it non-retriable, and every overload chains
 * to ImageException, which stores the retriable flag.
 */
using Scene.Resources;
using System;

namespace Scene.Model.Image
{
    public class BrokenImageException : ImageException
    {
        public BrokenImageException()
            : this(ModelTexts.Image_Broken, false)
        {
        }

        public BrokenImageException(bool retriable)
            : this(ModelTexts.Image_Broken, retriable)
        {
        }

        public BrokenImageException(Exception innerException, bool retriable)
            : this(ModelTexts.Image_Broken, innerException, retriable)
        {
        }

        public BrokenImageException(string message, bool retriable)
            : base(message, retriable)
        {
        }

        public BrokenImageException(string message, Exception innerException, bool retriable)
            : base(message, innerException, retriable)
        {
        }
    }
}
