/*
 * Server state read by the UI: whether the network is available.
 */
namespace Scene.Model.UI {
    public interface IUIServer {
        bool IsNetworkAvailable { get; }
    }
}
