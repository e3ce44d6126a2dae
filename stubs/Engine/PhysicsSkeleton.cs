namespace UnityEngine {
public class Collider : Component {} public class SphereCollider : Collider {} public class BoxCollider : Collider {} public class CapsuleCollider : Collider {} public class Rigidbody : Component {}
public static class Physics {} public struct RaycastHit {} public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide } public struct LayerMask {}
}
