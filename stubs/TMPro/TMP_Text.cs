// Stand-in for TextMesh Pro's TMP_Text and TextMeshProUGUI: UI text components that keep their state; textInfo counts the text without rich-text tags.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";
        [System.NonSerialized] private TMP_TextInfo m_textInfo;

        public string text
        {
            get => m_text;
            set { m_text = value ?? ""; havePropertiesChanged = true; }
        }

        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public VertexGradient colorGradient = new VertexGradient(Color.white);
        public Material fontSharedMaterial;
        public int maxVisibleCharacters = 99999;
        public int maxVisibleWords = 99999;
        public int maxVisibleLines = 99999;
        public bool havePropertiesChanged;

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        public TMP_TextInfo textInfo
        {
            get { if (havePropertiesChanged || m_textInfo == null) ForceMeshUpdate(); return m_textInfo; }
        }

        public void ForceMeshUpdate()
        {
            havePropertiesChanged = false;
            // Any text between angle brackets is taken out as a tag, where TextMesh Pro shows tags
            // it does not know as plain text.
            string shown = Regex.Replace(m_text, "<[^<>]*>", "");
            TMP_TextInfo info = m_textInfo ??= new TMP_TextInfo();
            info.characterCount = shown.Length;
            info.wordCount = shown.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineCount = shown.Length == 0 ? 0 : shown.Split('\n').Length;
            info.characterInfo = new TMP_CharacterInfo[shown.Length];
            for (int i = 0; i < shown.Length; i++)
                info.characterInfo[i] = new TMP_CharacterInfo { isVisible = !char.IsWhiteSpace(shown[i]), vertexIndex = i * 4 };
            info.meshInfo = new[] { new TMP_MeshInfo { vertices = new Vector3[shown.Length * 4] } };
        }

        /// <summary>
        /// Does nothing in this stub; TextMesh Pro pushes changed vertex data to the mesh.
        /// </summary>
        public void UpdateVertexData() { }

        // Unity UI's UIBehaviour.IsActive.
        public bool IsActive() => isActiveAndEnabled;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_TextInfo
    {
        public int characterCount, wordCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int vertexIndex, materialReferenceIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }
}
