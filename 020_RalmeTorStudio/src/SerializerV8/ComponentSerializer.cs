using UnityEngine;
using xsm;

namespace RalmeTor.Studio.SerializerV8
{
    public abstract class ComponentSerializer<T> : IComponentSerializer where T : Component
    {

        // Serialization size of an instance of the given Component
        public abstract int Size(T value);

        // Serialize the given Component in the destination buffer from the specified offset. Return the size of the serialized value.
        public abstract int Serialize(byte[] dest, T value, int offset);

        // Deserialize the component in the given GameObject
        // useful if we need to deserialize before creating a new instance. Return deserialized size.
        public abstract int Deserialize(byte[] src, T value, int offset);

        // Some components (like recorders) will be attached automatically by the system.
        // This function indicate we should try to get an eqivalent component on the object first.
        public virtual int Create(byte[] src, GameObject value, int offset)
        {
            // Adding only when no T is present keeps components the system attached itself, so a
            // second copy is never created. Nothing is read from src here, so the base always
            // reports 0 consumed bytes.
            if (value.GetComponent<T>() == null)
            {
                value.AddComponent<T>();
            }
            return 0;
        }

        /// If only one instance of this component is allowed on a GameObject
        public virtual bool IsSingleton()
        {
            return false;
        }

        /// Recorder shouldn't specify the exact type (for instance derived class TranformRectRecorder from RectTransform should be serialized as TransformRecorder)
        public virtual bool UseExactType()
        {
            return true;
        }



        /// <summary>
        /// When UseExactType is false the component passed in may be a different type on the same
        /// object, so T is looked up on its GameObject instead of cast; a failed cast with the
        /// exact type yields null.
        /// </summary>
        public int Size(Component value)
        {
            if (UseExactType())
            {
                return Size(value as T);
            }
            else
            {
                return Size(value.GetComponent<T>());
            }
        }


        public int Serialize(byte[] dest, Component value, int offset)
        {
            return Serialize(dest, UseExactType() ? value as T : value.GetComponent<T>(), offset);
        }


        public int Deserialize(byte[] src, Component value, int offset)
        {
            return Deserialize(src, UseExactType() ? value as T : value.GetComponent<T>(), offset);
        }
    }
}
