// Stand-in for a player using the helper library's settings menu (harness): print the tree, find an
// element by its page path, and press it (run a function, toggle a bool, step a float or an enum).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BoneLib.BoneMenu;

namespace BoneLib.Headless
{
    public static class Menu
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The whole tree below Page.Root, one line per element, sub-pages indented, with current values.</summary>
        public static string Print()
        {
            var sb = new StringBuilder();
            PrintPage(Page.Root, 0, sb);
            return sb.ToString();
        }

        /// <summary>The element at "Page/Sub/Element" below Page.Root (exact names; names may contain '/').
        /// A path that names a linked page gives its link element. Null if there is none.</summary>
        public static Element Find(string path) => Resolve(Page.Root, path);

        /// <summary>Presses an element as a player would: dir null runs a function, toggles a bool, steps an
        /// enum on ("+" also steps an enum on, "-" back); "+" / "-" step a float up or down.
        /// Returns e.g. "Speed x = 1.6". Throws KeyNotFoundException for an unknown path,
        /// ArgumentException for a direction the element does not take.</summary>
        public static string Select(string path, string dir = null)
        {
            Element e = Find(path) ?? throw new KeyNotFoundException("no menu element '" + path + "'");
            int step = dir == null ? 0 : dir == "+" ? 1 : dir == "-" ? -1
                : throw new ArgumentException("direction must be null, \"+\" or \"-\", not '" + dir + "'");
            switch (e)
            {
                case FunctionElement f when step == 0: f.Run(); return e.ElementName + " ran";
                case BoolElement b when step == 0: b.Toggle(); break;
                case EnumElement en: en.Step(step == 0 ? 1 : step); break;
                case FloatElement fl when step != 0: fl.Step(step); break;
                case PageLinkElement link when step == 0: return link.LinkedPage.Name + ":\n" + PrintPage(link.LinkedPage, 1, new StringBuilder());
                default: throw new ArgumentException("'" + path + "' (" + e.GetType().Name + ") does not take direction " + (dir ?? "null"));
            }
            return e.ElementName + " = " + ValueText(e);
        }

        private static Element Resolve(Page page, string rest)
        {
            foreach (var e in page.Elements)
                if (e.ElementName == rest) return e;
            foreach (var e in page.Elements)
                if (e is PageLinkElement l && rest.StartsWith(l.LinkedPage.Name + "/", StringComparison.Ordinal))
                {
                    Element found = Resolve(l.LinkedPage, rest.Substring(l.LinkedPage.Name.Length + 1));
                    if (found != null) return found;
                }
            foreach (var p in page.SubPages)   // pages made without a link are still reachable by path
                if (rest.StartsWith(p.Name + "/", StringComparison.Ordinal))
                {
                    Element found = Resolve(p, rest.Substring(p.Name.Length + 1));
                    if (found != null) return found;
                }
            return null;
        }

        private static string PrintPage(Page page, int depth, StringBuilder sb)
        {
            string pad = new string(' ', depth * 2);
            foreach (var e in page.Elements)
            {
                if (e is PageLinkElement l) { sb.Append(pad).Append('[').Append(l.LinkedPage.Name).Append("]\n"); PrintPage(l.LinkedPage, depth + 1, sb); }
                else sb.Append(pad).Append(e.ElementName).Append(Describe(e)).Append('\n');
            }
            foreach (var p in page.SubPages)
                if (!page.Elements.Exists(e => e is PageLinkElement l && l.LinkedPage == p))
                {
                    sb.Append(pad).Append('[').Append(p.Name).Append("] (no link)\n");
                    PrintPage(p, depth + 1, sb);
                }
            return sb.ToString();
        }

        private static string Describe(Element e) => e switch
        {
            FloatElement f => " = " + ValueText(e) + "  (" + F(f.MinValue) + ".." + F(f.MaxValue) + " step " + F(f.Increment) + ")",
            FunctionElement => " ()",
            _ => " = " + ValueText(e),
        };

        private static string ValueText(Element e) => e switch
        {
            FloatElement f => F(f.Value),
            BoolElement b => b.Value ? "true" : "false",
            EnumElement en => en.Value?.ToString() ?? "null",
            _ => "",
        };

        private static string F(float v) => v.ToString("R", Inv);
    }
}
