/*
 * Site error for an unavailable site, defaulting to its own localized text.
 */
using Scene.Resources;
using Scene.Model.Site;
using System;

namespace Scene.Model.Site
{
    public class SiteUnavailableException : SiteException
    {
        public SiteUnavailableException() : this(ModelTexts.Site_Unavailable) { }
        public SiteUnavailableException(Exception innerException) : this(ModelTexts.Site_Unavailable, innerException) { }
        public SiteUnavailableException(String message) : base(message) { }
        public SiteUnavailableException(String message, Exception innerException) : base(message, innerException) { }
    }
}
