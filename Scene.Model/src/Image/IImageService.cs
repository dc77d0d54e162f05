/*
 * Bundles the model and site image accessors with a shutdown bounded in milliseconds.
 */
namespace Scene.Model.Image {
    public interface IImageService {
        IModelImageAccessor ModelAccessor { get; }
        ISiteImageAccessor SiteAccessor { get; }

        bool Shutdown(long waitMillis);
    }
}
