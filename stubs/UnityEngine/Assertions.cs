// Stand-in for the Unity engine's UnityEngine.Assertions namespace, which a script names in a
// using directive without calling any of its members.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}
