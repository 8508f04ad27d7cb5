// Stand-in for the helper library's in-game settings menu (BoneMenu): pages of float, bool, enum and
// function elements. BoneLib.Headless.Menu lets the host and tests use it as a player would.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>
    /// Pages here are only lists of elements and sub-pages held in memory, and nothing draws them.
    /// The helper library shows them as an in-game menu, but here they are reached only through
    /// BoneLib.Headless.Menu.
    /// </summary>
    public class Page
    {
        private static Page _root;
        public static Page Root => _root ??= new Page("Root", Color.white, 0, null);

        internal readonly List<Element> Elements = new List<Element>();
        internal readonly List<Page> SubPages = new List<Page>();

        internal Page(string name, Color color, int maxElements, Page parent)
        {
            Name = name; Color = color; MaxElements = maxElements; Parent = parent;
        }

        public string Name { get; set; }
        public Color Color { get; set; }
        public int MaxElements { get; }
        public Page Parent { get; }


        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name, color, maxElements, this);
            SubPages.Add(p);
            if (createLink) Elements.Add(new PageLinkElement(p));
            return p;
        }

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
            => Add(new BoolElement(name, color, value, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
            => Add(new EnumElement(name, color, value, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement(name, color, callback));

        private T Add<T>(T e) where T : Element { Elements.Add(e); return e; }
    }

    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback;
        }

        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        /// <summary>One step up (+1) or down (-1), rounded to 4 decimals and clamped; fires the callback.</summary>
        internal void Step(int dir)
        {
            float v = (float)Math.Round((double)Value + dir * (double)Increment, 4);
            Value = Math.Min(MaxValue, Math.Max(MinValue, v));
            _callback?.Invoke(Value);
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value; _callback = callback;
        }

        public bool Value { get; set; }

        internal void Toggle() { Value = !Value; _callback?.Invoke(Value); }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value; _callback = callback;
        }

        public Enum Value { get; set; }

        /// <summary>The next (+1) or previous (-1) declared value, wrapping round; fires the callback.</summary>
        internal void Step(int dir)
        {
            Array all = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(all, Value);
            Value = (Enum)all.GetValue(((i + dir) % all.Length + all.Length) % all.Length);
            _callback?.Invoke(Value);
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

        internal void Run() => _callback?.Invoke();
    }

    /// <summary>The button on a page that opens one of its sub-pages.</summary>
    internal sealed class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }
        internal Page LinkedPage { get; }
    }
}
