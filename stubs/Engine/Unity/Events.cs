// Stand-in for UnityEngine.Events (UnityAction, UnityEvent with runtime listeners) and UnityEngine.SceneManagement.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (var l in m_listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.SceneManagement
{
    // Only named by `using` in the mod; scenes are not modelled.
    public static partial class SceneManager { }
}
