// Stands in for UnityEngine.TextAsset: a text file held as an asset (Resources.Load<TextAsset>).
namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }
}
