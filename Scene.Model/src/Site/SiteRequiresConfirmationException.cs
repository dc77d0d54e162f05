/*
 * Site error used where the site asks for confirmation, defaulting to its own localized text.
 */
using Scene.Resources;
using Scene.Model.Site;
using System;

namespace Scene.Model.Site
{
    public class SiteRequiresConfirmationException : SiteException
    {
        public SiteRequiresConfirmationException() : this(ModelTexts.Site_RequiresConfirmation) { }
        public SiteRequiresConfirmationException(Exception innerException) : this(ModelTexts.Site_RequiresConfirmation, innerException) { }
        public SiteRequiresConfirmationException(String message) : base(message) { }
        public SiteRequiresConfirmationException(String message, Exception innerException) : base(message, innerException) { }
    }
}
