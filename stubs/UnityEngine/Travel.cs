// Stand-in for the Unity engine: sprites (an image asset; nothing is drawn).
namespace UnityEngine
{
    public class Sprite : Object { }
}
