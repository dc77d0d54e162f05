namespace Scene.Model.Values
{

    public enum PhotoInfoLevel
    {

        Basic = 1,
        Full,

        // Names the sync logic uses: values without EXIF are the basic level, with EXIF the full.
        Values = Basic,
        ValuesWithEXIF = Full,
        Properties = Basic,
        Partial = Basic

    }
}
