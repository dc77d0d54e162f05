/*
 * The kinds of flow the program can start with.
 */
namespace Scene.Runtime
{
     public enum InitialFlowType
     {
          QrCode,
          ActivationCode_QrCode,
          Login,
     }
}
