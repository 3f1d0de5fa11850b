/*
 * Declares a MonoBehaviour component that has no fields or methods.
 */
using UnityEngine;
using RalmeTor;
using RalmeTor.Core;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    public class SerializerCuller : MonoBehaviour
    {

    } 
}
