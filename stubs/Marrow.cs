// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow): the gun, projectile, rig and
// controller components the mod reads. The host builds them into its scene and sets the
// controllers' buttons from its commands.
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }

    public class Projectile : MonoBehaviour
    {
        public UnityEvent<Collider, Vector3, Vector3> onCollision = new UnityEvent<Collider, Vector3, Vector3>();
    }

    public class RigManager : MonoBehaviour { }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis;
    }

    public class Hand : MonoBehaviour { }

    public class BaseController : MonoBehaviour
    {
        public Vector2 Axis;
        public bool A, B, Stick, Trigger, Grip;

        public Vector2 GetThumbStickAxis() => Axis;
        public bool GetThumbStick() => Stick;
        public bool GetAButton() => A;
        public bool GetBButton() => B;
        public bool GetPrimaryInteractionButton() => Trigger;
        public bool GetGripButton() => Grip;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}
