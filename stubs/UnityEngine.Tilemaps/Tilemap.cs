// Stand-in for Unity's UnityEngine.Tilemaps namespace: the game imports it but uses none of its members.
namespace UnityEngine.Tilemaps
{
    /// <summary>
    /// Derives straight from Behaviour; Unity's sealed Tilemap derives from GridLayout.
    /// </summary>
    public class Tilemap : Behaviour { }
}
