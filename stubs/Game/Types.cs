// Stand-in for the game: the types the plug-in resolves by name, with their base types. Each
// type's members are in the file of the part of the game that uses them; the classes are partial.
using UnityEngine;

public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid
{
    public static Player m_localPlayer;
}
