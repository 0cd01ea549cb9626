// Stand-in for Unity's UnityEngine.Assertions namespace: the game imports it but calls none of its assertions.
namespace UnityEngine.Assertions
{
    /// <summary>
    /// Has no members, unlike Unity's Assert with IsTrue and AreEqual.
    /// </summary>
    public static class Assert { }
}
