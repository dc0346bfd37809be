/*
 * Has no fields or methods, so only its presence on a GameObject carries meaning.
 */
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class WitchDamageBoostMarker : MonoBehaviour
    {
    }
}
