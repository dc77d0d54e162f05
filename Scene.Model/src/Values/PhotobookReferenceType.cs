/*
 * Photobook reference kinds, each given a two-letter name through EnumName.
 */
using Zalritia.Common.Util;

namespace Scene.Model.Values
{

    public enum PhotobookReferenceType
    {

        [EnumName("PD")]    Pixnail,
        [EnumName("UR")]    SourceFolder

    }
}
