// Stand-in for the Unity engine: Animator and its controller, held as data.
namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object { }

    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }
}
