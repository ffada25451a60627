// Stand-in for the Unity engine: what the example host reads of the frame loop.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        public static int RunningCoroutines => Coroutine.s_running.Count;
    }
}
