namespace Scene.Model.Values
{

    public enum PhotoInfoLevel
    {

        Basic = 1,
        Full

    }
}
