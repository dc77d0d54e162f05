namespace Scene.Model.UI {
    /// <summary>
    /// A list that raises change notifications for use in bindings.
    /// </summary>
    public interface IReadOnlyObservableList<T> : System.Collections.Generic.IList<T>, System.ComponentModel.INotifyPropertyChanged, System.Collections.Specialized.INotifyCollectionChanged {
        /// <summary>
        /// Copies collection entries to array safely, and returns their null if index is out of range.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        bool TryGetByIndex(int index, out T value);

        /// <summary>
        /// Copies collection entries to array safely.
        /// </summary>
        /// <returns></returns>
        T[] ToArray();
    }
}
