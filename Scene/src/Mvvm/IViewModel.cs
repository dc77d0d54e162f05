namespace Scene.Mvvm
{
     /// <summary>
     /// The data a view binds to; a view receives it in IFlowView.Attach.
     /// </summary>
     public interface IViewModel
     {
     }
}
