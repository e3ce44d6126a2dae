/*
 * Moves its object in a straight line from start to end over PrimaryTraceDuration seconds, then
 * destroys it; Initialize must set both points first.
 */
using UnityEngine;

namespace Lacia.RoR2Mod
{
    public sealed class LaciaPrimaryTrace : MonoBehaviour
    {
        private Vector3 start, end;
        private float age;
        public void Initialize(Vector3 from, Vector3 to) { start = from; end = to; }
        private void Update()
        {
            age += Time.deltaTime;
            transform.position = Vector3.Lerp(start, end, age / LaciaNativeCombatEffects.PrimaryTraceDuration);
            if (age >= LaciaNativeCombatEffects.PrimaryTraceDuration) Destroy(gameObject);
        }
    }
}
