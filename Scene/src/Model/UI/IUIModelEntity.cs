using System.ComponentModel;

namespace Scene.Model.UI {
    /// <summary>
    /// Base of the UI model objects (account, client, import source, source folder). They raise
    /// PropertyChanged on the UI thread, which the model and view-model binders subscribe to.
    /// </summary>
    public interface IUIModelEntity : INotifyPropertyChanged {
    }
}
