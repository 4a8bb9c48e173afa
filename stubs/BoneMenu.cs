// Stand-in for BoneLib's BoneMenu, the game's in-VR mod menu, which can't be had here: nothing is
// drawn; each element keeps its name, value and callback so that a host can press it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element { public string ElementName; }

    public class Element<T> : Element
    {
        public T Value;
        internal Action<T> Callback;
        internal Func<T, T> Limit = value => value;
        public void Press(T value) => Callback(Value = Limit(value));
    }

    public class Page : Element
    {
        public static Page Root { get; } = new();
        public readonly List<Element> Elements = new();

        T Add<T>(T element) where T : Element { Elements.Add(element); return element; }

        public Page CreatePage(string name, Color color) => Add(new Page { ElementName = name });

        public Element<bool> CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(new Element<bool> { ElementName = name, Value = value, Callback = callback });

        // A float is kept within min and max, as the game's slider keeps it.
        public Element<float> CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new Element<float> { ElementName = name, Value = value, Callback = callback, Limit = v => Math.Clamp(v, min, max) });
    }
}
