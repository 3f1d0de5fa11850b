/*
 * Declares the untyped serializer contract: byte size, write, create on a GameObject and read,
 * each returning an int, plus a singleton flag.
 */
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8
{
    public interface IComponentSerializer
    {
        int Size(Component value);
        int Serialize(byte[] dest, Component value, int offset);
        int Create(byte[] src, GameObject value, int offset);
        int Deserialize(byte[] src, Component value, int offset);
        bool IsSingleton();
    }
}
