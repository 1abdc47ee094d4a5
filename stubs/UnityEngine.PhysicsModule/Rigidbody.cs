// Stand-in for Unity's UnityEngine.PhysicsModule: a body that keeps the velocity it is given.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
    }
}
