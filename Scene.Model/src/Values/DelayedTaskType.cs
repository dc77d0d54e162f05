/*
 * Kinds of delayed task: directory delete (0) and local pixnail delete (10).
 */
namespace Scene.Model.Values
{

    public enum DelayedTaskType
    {

        DirectoryDelete     = 0,

        LocalPixnailDelete  = 10

    }
}
