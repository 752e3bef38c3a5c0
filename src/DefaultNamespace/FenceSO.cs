/*
 * Declares an empty ScriptableObject type with no fields or behaviour.
 */
using UnityEngine;

namespace DefaultNamespace
{
    public class FenceSO : ScriptableObject
    {
    }
}
