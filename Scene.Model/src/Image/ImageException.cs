/*
 * Base image error built on UserException that records whether the failed operation may be
 * retried. Each overload either supplies the ModelTexts.Image message or forwards a caller's
 * message, and all of them end in one of the two constructors that set IsRetriable.
 */
using Zalritia.Common;
using Scene.Resources;
using System;

namespace Scene.Model.Image
{
    public class ImageException : UserException
    {
        /// <summary>
        /// This default is retriable, unlike the parameterless defaults of the image subclasses.
        /// </summary>
        public ImageException()
            : this(ModelTexts.Image, true)
        {
        }

        public ImageException(bool retriable)
            : this(ModelTexts.Image, retriable)
        {
        }

        public ImageException(Exception innerException, bool retriable)
            : this(ModelTexts.Image, innerException, retriable)
        {
        }

        public ImageException(string message, bool retriable)
            : base(message)
        {
            IsRetriable = retriable;
        }

        public ImageException(string message, Exception innerException, bool retriable)
            : base(message, innerException)
        {
            IsRetriable = retriable;
        }

        public bool IsRetriable { get; set; }
    }
}
