// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// the events UI components raise.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        // Each listener is called in turn; one that throws is logged and the rest still run.
        public void Invoke()
        {
            foreach (var call in calls.ToArray())
                try { call(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (var call in calls.ToArray())
                try { call(arg0); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
