/*
 * Network availability levels, ordered from None (0) through Low to High (2).
 */
namespace Scene.Model.Values
{

    public enum NetworkAvailability
    {

        None    = 0,

        Low     = 1,
        High    = 2

    }
}
