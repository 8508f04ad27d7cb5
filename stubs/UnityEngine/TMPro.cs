// Stand-in for the text renderer (Il2CppTMPro): a TextMeshPro component that keeps its settings and
// counts characters, a font asset type with one default font, and the settings holder.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;

        public static TMP_FontAsset defaultFontAsset { get { EnsureDefaultFont(); return _default; } }

        internal static void EnsureDefaultFont()
        {
            if (!_default) _default = new TMP_FontAsset { name = "LiberationSans SDF" };
        }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    // Adding it turns the object's Transform into a RectTransform and adds a MeshRenderer, as the engine does.
    public class TextMeshPro : MonoBehaviour
    {
        private string _text = "";
        private readonly Mesh _mesh = new Mesh { name = "TextMeshPro Mesh" };
        private readonly TMP_TextInfo _info = new TMP_TextInfo();

        public TextMeshPro()
        {
            if (gameObject == null) return;
            gameObject.UseRectTransform();
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }

        // Four vertices per visible character.
        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                _info.characterCount = _text.Length;
                int visible = 0;
                foreach (char c in _text) if (!char.IsWhiteSpace(c)) visible++;
                _mesh.vertices = new Vector3[visible * 4];
            }
        }

        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public Mesh mesh => _mesh;
        public TMP_TextInfo textInfo => _info;
        public RectTransform rectTransform => gameObject?.UseRectTransform();
    }
}
