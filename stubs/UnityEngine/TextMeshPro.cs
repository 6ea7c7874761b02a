// Stand-in for the Unity engine: the UI text component, which keeps its text (nothing is drawn).
namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; }
    }
}
