/*
 * Stand-in for the few UnityEngine types that the plug-in and the stand-in game use.
 */
namespace UnityEngine
{
    public class MonoBehaviour { }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static Vector3 zero => new Vector3();
    }
}
