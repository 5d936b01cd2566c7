// Stand-in for UnityEngine.Events: UnityAction is a class wrapping a delegate, as in IL2CPP, and
// UnityEvent calls its listeners in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityAction<T0, T1, T2>
    {
        private readonly Action<T0, T1, T2> _action;
        public UnityAction(Action<T0, T1, T2> action) { _action = action; }
        public void Invoke(T0 a, T1 b, T2 c) => _action(a, b, c);
        public static implicit operator UnityAction<T0, T1, T2>(Action<T0, T1, T2> action) =>
            action == null ? null : new UnityAction<T0, T1, T2>(action);
    }

    public class UnityEvent<T0, T1, T2>
    {
        private readonly List<UnityAction<T0, T1, T2>> _listeners = new List<UnityAction<T0, T1, T2>>();
        public void AddListener(UnityAction<T0, T1, T2> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => _listeners.Remove(call);
        public void Invoke(T0 a, T1 b, T2 c) { foreach (var l in _listeners.ToArray()) l.Invoke(a, b, c); }
    }
}
