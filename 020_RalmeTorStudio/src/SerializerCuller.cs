/*
 * Declares SerializerCuller, a MonoBehaviour component with no fields or methods of its own.
 */
using UnityEngine;

namespace RalmeTor.Studio 
{
    public class SerializerCuller : MonoBehaviour
    {

    }
}
