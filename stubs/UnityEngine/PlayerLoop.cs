// Замена Unity: цикл плеера. Каждый кадр вызывает Start у новых MonoBehaviour, выполняет
// продолжения async, отправленные в главный поток, и продвигает сопрограммы.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class PlayerLoop : SynchronizationContext
    {
        internal static PlayerLoop current = new PlayerLoop();
        internal readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        internal bool quit;

        // Новый плеер: объекты, созданные после этого, живут в нём
        public PlayerLoop() => current = this;

        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));

        // Кадры, пока что-то ждёт; false, когда Application.Quit завершил плеер
        public bool Run()
        {
            var previous = SynchronizationContext.Current;
            SetSynchronizationContext(this);
            try
            {
                while (!quit && (starting.Count > 0 || !posted.IsEmpty || coroutines.Count > 0))
                {
                    Frame();
                    Thread.Sleep(1);
                }
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
            return !quit;
        }

        void Frame()
        {
            var behaviours = starting.ToArray();
            starting.Clear();
            foreach (var behaviour in behaviours)
                Try(() => ((Action)Delegate.CreateDelegate(typeof(Action), behaviour, "Start", false, false))?.Invoke());

            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var action); count--)
                Try(action);

            foreach (var routine in coroutines.ToArray())
                if (!(routine.Current is CustomYieldInstruction wait && wait.keepWaiting) && !Step(routine))
                    coroutines.Remove(routine);
        }

        // Шаг сопрограммы; false, когда она кончилась или упала
        internal static bool Step(IEnumerator routine)
        {
            bool goesOn = false;
            Try(() => goesOn = routine.MoveNext());
            return goesOn;
        }

        // Как в Unity: исключение пишется в лог и завершает только свою задачу
        static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
