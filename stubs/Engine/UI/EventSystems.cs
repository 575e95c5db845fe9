// Stand-in for Unity's UnityEngine.EventSystems: src only imports the namespace.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour { }
}
