// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
// Not [Serializable] on purpose: Instantiate must not copy listeners added at run time.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners run in the order added, over a copy, so a listener may add or remove others.</summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
        internal void Add(Delegate call) { if (call != null) listeners.Add(call); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}
