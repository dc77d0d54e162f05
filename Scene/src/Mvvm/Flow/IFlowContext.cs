using Zalritia.Common.Configuration;

namespace Scene.Mvvm.Flow
{
     /// <summary>
     /// The container that a flow resolves its services from.
     /// </summary>
     public interface IFlowContext : IRxContainer
     {
     }
}
