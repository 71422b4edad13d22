// Замена Unity: UnityEngine.Events, UnityEngine.UI и TMPro, только то, что вызывают скрипты лаунчера и пример.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in listeners.ToArray())
                call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }

    public class Slider : MonoBehaviour
    {
        /// <summary>
        /// Unlike Unity's Slider, value is not clamped to minValue..maxValue.
        /// </summary>
        public float value;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();

        // Клик, который доставляет хост: доходит до onClick, только пока кнопка доступна
        public void Click()
        {
            if (interactable)
                onClick.Invoke();
        }

        // У каждого клона свой onClick
        internal override Component Clone()
        {
            var clone = (Button)base.Clone();
            clone.onClick = new UnityEvent();
            return clone;
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public Color color;
    }
}
