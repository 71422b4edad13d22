// Замена Unity (UnityEngine): объекты сцены, Application, Debug и то, что о них знают скрипты лаунчера.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Клон объекта со всеми компонентами и детьми под parent
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var clone = new GameObject();
            clone.SetActive(original.activeSelf);
            foreach (var component in original.components)
                clone.Attach(component.Clone());
            clone.transform.parent = parent;
            foreach (Transform child in original.transform)
                Instantiate(child.gameObject, clone.transform);
            return clone;
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject() => transform = new Transform { gameObject = this };

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                PlayerLoop.current.starting.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This searches the object itself and then its children depth-first, inactive ones
        /// included. Unity's overload without includeInactive skips inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() =>
            transform.Cast<Transform>().Select(child => child.gameObject.GetComponentInChildren<T>())
                .Prepend(GetComponent<T>()).FirstOrDefault(found => found != null);

        /// <summary>
        /// This only records the flag. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        // Как в Unity: сопрограмма сразу идёт до первого yield, дальше её ведёт PlayerLoop
        public void StartCoroutine(IEnumerator routine)
        {
            if (PlayerLoop.Step(routine))
                PlayerLoop.current.coroutines.Add(routine);
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSeconds : CustomYieldInstruction
    {
        readonly DateTime end;
        public WaitForSeconds(float seconds) => end = DateTime.Now.AddSeconds(seconds);
        /// <summary>
        /// This is measured on the wall clock, while Unity's WaitForSeconds counts scaled game
        /// time.
        /// </summary>
        public override bool keepWaiting => DateTime.Now < end;
    }

    public class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public static class Application
    {
        static string data = AppContext.BaseDirectory;

        // Папка данных плеера; как у собранного плеера, она существует
        public static string dataPath
        {
            get => data;
            // The setter exists only in this stub, since Unity's dataPath is read-only.
            set => data = Directory.CreateDirectory(value).FullName;
        }

        // Вместо браузера печатает адрес
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        public static void Quit() => PlayerLoop.current.quit = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public class Texture2D : Object
    {
        public readonly int width, height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        /// <summary>
        /// Only rect is kept, and texture and pivot are dropped, unlike Unity's Sprite, which holds
        /// both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Vector2(float x, float y);

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
    }
}
