// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a tree of named elements with classes and a style.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        public string name;
        public List<VisualElement> children = new List<VisualElement>();
        public HashSet<string> classList = new HashSet<string>();
        public Style style = new Style();
        public bool enabledSelf = true;
        /// <summary>
        /// This Add only appends, so no parent is set and an element added twice appears twice,
        /// unlike Unity, which moves a child out of its previous parent.
        /// </summary>
        public void Add(VisualElement child) => children.Add(child);
        public void Remove(VisualElement child) => children.Remove(child);
        public void AddToClassList(string className) => classList.Add(className);
        public void EnableInClassList(string className, bool enable) => _ = enable ? classList.Add(className) : classList.Remove(className);
        public void SetEnabled(bool value) => enabledSelf = value;
        public T Q<T>(string name) where T : VisualElement =>
            this.name == name && this is T t ? t : children.Select(c => c.Q<T>(name)).FirstOrDefault(c => c != null);
    }

    public class Label : VisualElement
    {
        public string text = "";
    }

    public class Style
    {
        public StyleBackground backgroundImage;
        public StyleLength height;
        public StyleFloat flexShrink;
    }

    public struct StyleBackground
    {
        public Sprite sprite;
        public StyleBackground(Sprite sprite) => this.sprite = sprite;
    }

    public enum StyleKeyword { Auto }

    public struct StyleLength
    {
        public StyleKeyword keyword;
        public StyleLength(StyleKeyword keyword) => this.keyword = keyword;
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float value) => new StyleFloat { value = value };
    }
}
