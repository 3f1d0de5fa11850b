/*
 * Collects the components under a root GameObject that have a registered IComponentSerializer and
 * writes them as one msgpack-style array: an array header, a format version, an entry count, then
 * one four-element entry per component holding its type, its GameObject instance id, a payload
 * length and the payload. Size() fills a cache of payload lengths that the writers reuse; without
 * it they ask the serializer again. Reading walks a chunked List<byte[]> through the shared
 * SceneSerializer.batchBuffer window, peeking each entry's header before handling it. Loading
 * creates every component first and configures them in a second pass. Replay first pairs file
 * entries with scene components by type and index, then feeds each payload to its paired
 * component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using xde_types;
using UnityEngine;
using uint8 = System.Byte;
using int32 = System.Int32;
using size_t = System.Int64;

namespace RalmeTor.Studio.SerializerV8
{

    /// <summary>
    /// One instance holds the scanned component list, the replay pairing and the read position for
    /// a single root, so the Init or InitReplay call must come before Size, Serialize or Replay on
    /// the same instance.
    /// </summary>
    public class ComponentListSerializer
    {

        /// <summary>
        /// Only SAVE and RECORD make Init scan the hierarchy (SAVE with the full walk, RECORD with
        /// the per-type walk); LOAD and REPLAY just store the root and the serializer table.
        /// </summary>
        private enum InitMode
        {
            SAVE,
            LOAD,
            RECORD,
            REPLAY
        }

        /// <summary>
        /// Set by Init only; InitReplay with a GameObject does not change it.
        /// </summary>
        private GameObject rootObject;

        /// <summary>
        /// Keyed by the component type written to the file; the same key is looked up again on
        /// read, so a type must be registered on both sides for its payload to be applied.
        /// </summary>
        private Dictionary<Type, IComponentSerializer> serializers = new Dictionary<Type, IComponentSerializer>();

        /// <summary>
        /// Order of this list is the order entries are written, and on replay the order entries are
        /// paired, so it must be stable between record and replay scans.
        /// </summary>
        private List<Tuple<Component, Type>> components = new List<Tuple<Component, Type>>();
        /// <summary>
        /// Per-type lists in discovery order; INIT_REPLAY pairs the n-th file entry of a type with
        /// the n-th component here.
        /// </summary>
        private Dictionary<Type, List<Component>> componentTypes = new Dictionary<Type, List<Component>>();

        /// <summary>
        /// Filled by Size(component) and read by Serialize(entry); ComputeComponents clears it, so
        /// sizes from an earlier scan are never reused.
        /// </summary>
        private Dictionary<Component, int32> componentsSize = new Dictionary<Component, int32>();


        /// <summary>
        /// One tuple per file entry in file order, Item1 being the scene component chosen for it or
        /// null; InitReplay may append an extra (null, null) so the count no longer matches the
        /// file.
        /// </summary>
        private List<Tuple<Component, Type>> replayComponents = new List<Tuple<Component, Type>>();
        /// <summary>
        /// Per-type lists of the chosen scene components, nulls included, used by InitReplay to
        /// compare counts with componentTypes.
        /// </summary>
        private Dictionary<Type, List<Component>> replayComponentTypes = new Dictionary<Type, List<Component>>();

        /// <summary>
        /// Counts of entries per type, filled by ComputeInfos; entries whose type could not be read
        /// are counted under typeof(Component).
        /// </summary>
        private Dictionary<Type, int> infos = new Dictionary<Type, int>();

        /// <summary>
        /// -1 is the value every entry point except Replay and ReplayAsync resets before reading,
        /// and ComputeBatchBuffer updates it through ref along with deserializingBatchOffset, the
        /// read position inside SceneSerializer.batchBuffer.
        /// </summary>
        private int32 deserializingBatchId = -1;
        private size_t deserializingBatchOffset;

        public GameObject RootObject { get { return rootObject; } }

        public Dictionary<Type, IComponentSerializer> Serializers { get { return serializers; } }
        public Dictionary<Type, int> Infos { get { return infos; } }

        /// <summary>
        /// Written as the second element of the outer array; readers handle only 0.
        /// </summary>
        static int32 version = 0;

        public void InitForSave(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers)
        {
            Init(value, newSerializers, InitMode.SAVE);
        }

        public void InitForLoad(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers)
        {
            Init(value, newSerializers, InitMode.LOAD);
        }

        public void InitForRecord(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers)
        {
            Init(value, newSerializers, InitMode.RECORD);
        }

        public void InitForReplay(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers)
        {
            Init(value, newSerializers, InitMode.REPLAY);
        }

        /// <summary>
        /// A null root logs and returns before touching any state, so a previous root, serializer
        /// table and component list stay in place.
        /// </summary>
        private void Init(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers, InitMode initMode)
        {

            if (value == null)
            {
                Debug.Log("Serializer root is null. Aborting initialization.");
                return;
            }
            rootObject = value;
            serializers = newSerializers;

            // The singleton lookup and the component walk use the serializer table just assigned,
            // so serializers must hold the new table before this call.
            if (initMode == InitMode.SAVE)
            {
                ComputeComponents(value);
            }else if(initMode == InitMode.RECORD)
            {
                ComputeComponents(value, true, true);
            }
        }

        /// <summary>
        /// lookForInactiveGOs is passed to GetComponentsInChildren; usePerfOptim picks between one
        /// walk per serializer type and one walk over every component.
        /// </summary>
        private void ComputeComponents(GameObject value, bool lookForInactiveGOs = true, bool usePerfOptim = false)
        {

            // All three collections are reset together so componentsSize never holds sizes for
            // components no longer listed.
            components.Clear();
            componentTypes.Clear();
            componentsSize.Clear();


            // This early return happens before the singleton lookup, so a culled root produces an
            // empty list with no singletons either.
            if (value.GetComponent<SerializerCuller>() != null) { return; }

            // HideFlags.DontSave combines several bits and the mask test requires all of them, so
            // an object with only one of those bits set is still scanned.
            if ((value.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
            {
                return; //editor
            }

            // Singleton types are found with FindObjectOfType over the whole scene, not under the
            // root, and that lookup ignores lookForInactiveGOs.
            foreach (var serializer in serializers)
            {
                if (serializer.Value.IsSingleton())
                {

                    Type t = serializer.Key;

                    Component component = (Component)UnityEngine.Object.FindObjectOfType(t);
                    if (component != null)
                    {
                        components.Add(new Tuple<Component, Type>(component, t));

                        if (!componentTypes.ContainsKey(t))
                        {
                            componentTypes.Add(t, new List<Component>());
                        }
                        componentTypes[t].Add(component);
                    }
           
                }
            }

            // This path calls GetComponentsInChildren once per non-singleton serializer type, so
            // components end up grouped by serializer type in dictionary iteration order rather
            // than in hierarchy order.
            if (usePerfOptim)
            {

                // A component matched by two serializer types (for example a base and a derived
                // registration) is kept only under the first type reached, like the break in the
                // other path.
                HashSet<Component> localComponentsSet = new HashSet<Component>();
                foreach (var serializer in serializers)
                {
                    if (!serializer.Value.IsSingleton())
                    {
                        Type t = serializer.Key;
                        // GetComponentsInChildren includes the root's own components and returns
                        // subclasses of t as well.
                        Component[] componentList = value.GetComponentsInChildren(t, lookForInactiveGOs);
                        foreach (Component component in componentList)
                        {
                            if (localComponentsSet.Contains(component) || component == null) { continue; }

                            // Walks up from the component's own GameObject, so a SerializerCuller
                            // on the object itself or on any ancestor excludes it.
                            if (GetComponentInParent(component.gameObject.transform, typeof(SerializerCuller)) != null)
                            {
                                continue;
                            }

                            if ((component.gameObject.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
                            {
                                continue; //editor
                            }

                            // Stores the serializer key type, not the component's runtime type, so
                            // the file records the registered type.
                            components.Add(new Tuple<Component, Type>(component, t));

                            if (!componentTypes.ContainsKey(t))
                            {
                                componentTypes.Add(t, new List<Component>());
                            }
                            componentTypes[t].Add(component);

                            localComponentsSet.Add(component);
                        }
                    }
                }

            }
            else {

                // Fetches every component under the root once, then tries each serializer type
                // against it; entries come out in hierarchy order.
                Component[] localComponents = value.GetComponentsInChildren<Component>(lookForInactiveGOs);

                foreach (Component component in localComponents)
                {
                    // A null entry here is a component slot whose script could not be loaded.
                    if (component == null) { continue; }

                    if (GetComponentInParent(component.gameObject.transform, typeof(SerializerCuller)) != null)
                    {
                        continue;
                    }

                    if ((component.gameObject.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
                    {
                        continue; //editor
                    }

                    foreach (var serializer in serializers)
                    {
                        if (!serializer.Value.IsSingleton())
                        {

                            Type t = serializer.Key;
                            // IsAssignableFrom lets a serializer registered for a base type take
                            // every subclass; with several matches the first in dictionary
                            // iteration order wins.
                            if (t.IsAssignableFrom(component.GetType()))
                            {
                                components.Add(new Tuple<Component, Type>(component, t));

                                if (!componentTypes.ContainsKey(t))
                                {
                                    componentTypes.Add(t, new List<Component>());
                                }
                                componentTypes[t].Add(component);

                                break; //only one allowed per component
                            }
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// Scans the scene with the per-type walk, reads the file entries in INIT_REPLAY mode to
        /// build the pairing, then checks that per-type counts agree; returns the number of bytes
        /// read from src, or 0 for a null root.
        /// </summary>
        public long InitReplay(GameObject value, Dictionary<Type, IComponentSerializer> newSerializers, List<byte[]> src, long offset, bool lookForInactiveGOs = true)
        {

            if (value == null)
            {
                Debug.Log("Serializer root is null. Aborting replay initialization.");
                return 0;
            }

            // rootObject is left as it was; only the serializer table changes.
            serializers = newSerializers;

            long retSize = ComputeReplayComponents(value, src, offset, lookForInactiveGOs);


            bool isReplayValid = true;
            // Example: the scene has 3 components of type A but the file has 2, so 3 != 2 flags
            // the replay as invalid and the loop stops at the first mismatch.
            foreach (var typeList in replayComponentTypes)
            {
                // Types present in the file but absent from the scene are not compared; their
                // entries keep a null target and only log during replay.
                if (componentTypes.ContainsKey(typeList.Key))
                {
                    isReplayValid = componentTypes[typeList.Key].Count == typeList.Value.Count;
                    if (!isReplayValid) {
                        Debug.Log("Replay inconsistency for target " + value.name + " for types " + typeList.Key + " (" + componentTypes[typeList.Key].Count + " in scene vs " + typeList.Value.Count + " in file). Replay will be skipped for this target.");
                        break;
                    }
                }
                
            }
            // The extra (null, null) makes replayComponents.Count differ from the entry count in
            // the file, which is what switches Replay into SKIP mode for every entry.
            if (!isReplayValid){
                replayComponents.Add(new Tuple<Component, Type>(null, null)); //tag replay as invalid
            }

            return retSize;

        }

        /// <summary>
        /// Both replay collections are cleared and the scene scan redone before the file is read,
        /// since INIT_REPLAY indexes into componentTypes as it goes.
        /// </summary>
        private long ComputeReplayComponents(GameObject value, List<byte[]> src, long offset, bool lookForInactiveGOs)
        {

            replayComponents.Clear();
            replayComponentTypes.Clear();

            ComputeComponents(value, lookForInactiveGOs, true);

            long retSize = InitReplay(src, offset);

            return retSize;
        }



        /// <summary>
        /// Returns the total byte length of what Serialize writes, paired with the largest single
        /// entry. Example with 3 components: an array header for 5 elements, the version, the count
        /// 3, then the three entry sizes added up; max is the biggest of those three.
        /// </summary>
        public KeyValuePair<size_t, size_t> Size()
        {
            //length of array in msgpack format
            size_t retSize = 0;

            int32 numComponents = components.Count;
            // The outer array holds the version and count plus one element per component, hence 2
            // + numComponents.
            retSize += xsm.serialization.msgpack.xsm_headers.headerSize3(2 + numComponents);
            retSize += xde_int.size(ref version);
            retSize += xde_int.size(ref numComponents);

            // SerializeAsync can overrun its yield step by up to one entry, so this maximum tells
            // how much room beyond the step a batch may need.
            int32 maxSize = 0;
            for (int32 i = 0; i < components.Count; i++)
            {
                int32 size = Size(components[i].Item1, components[i].Item2);
                if (maxSize < size)
                {
                    maxSize = size;
                }
                retSize += size;
            }

            return new KeyValuePair<size_t, size_t>(retSize, (size_t)maxSize);
        }

        /// <summary>
        /// Mirrors Serialize(entry) field by field: a 4-element header, the type, the GameObject
        /// id, the payload length and the payload; any change to one must be made to the other.
        /// </summary>
        private int32 Size(Component value, Type allowedType)
        {
            int32 retSize = 0;

            retSize += xsm.serialization.msgpack.xsm_headers.headerSize3(4);

            retSize += SystemTypeSerializer.Size(allowedType);

            // The id is the GameObject's instance id, so components on the same object share it;
            // the loader maps it back through SceneSerializer.oldUidToNewGO.
            int32 guid = value.gameObject.GetInstanceID();
            retSize += xde_int.size(ref guid);

            int32 valueSize = 0;
            // The payload size is cached here so Serialize can write the length prefix without
            // asking the serializer twice.
            if (serializers.ContainsKey(allowedType))
            {
                valueSize = serializers[allowedType].Size(value);
                componentsSize[value] = valueSize;

            }
            else
            {
                Debug.Log("Did not find serializer for " + allowedType);
                // A type with no serializer still produces an entry, holding a msgpack nil, so the
                // entry count stays equal to components.Count.
                valueSize = xsm.serialization.msgpack.xmp_nil.size();
            }
            retSize += xde_int.size(ref valueSize);
            retSize += valueSize;
            

            return retSize;
        }

        /// <summary>
        /// Writes the whole list into dest starting at offset and returns the bytes written; dest
        /// must be at least as large as the first value from Size().
        /// </summary>
        public int32 Serialize(byte[] dest, int32 offset)
        {
            //length of array in msgpack format
            int32 beginOffset = offset;

            int32 numComponents = components.Count;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2 + numComponents, offset);

            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, numComponents, offset);

            // Entries are written in components order, which is the order replay later pairs them
            // in.
            for (int32 i = 0; i < components.Count; i++)
            {
                offset += Serialize(dest, components[i].Item1, offset, components[i].Item2);
            }

            return offset - beginOffset;
        }

        /// <summary>
        /// About ten million bytes per batch before SerializeAsync yields.
        /// </summary>
        private static int32 serializingYieldStep = 10000000;

        public long SerializingOffset { get { return serializingOffset; } }
        long serializingOffset;

        public int32 SerializingBatchSize { get { return serializingBatchSize; } }
        int32 serializingBatchSize;

        public static int32 SerializingYieldStep { get { return serializingYieldStep; } }

        /// <summary>
        /// Writes into SceneSerializer.batchBuffer from index 0 and yields each time the written
        /// length passes the yield step. Between resumptions the caller has SerializingBatchSize
        /// bytes to consume, because the next resumption writes from index 0 again and overwrites
        /// them.
        /// </summary>
        public IEnumerator SerializeAsync()
        {

            // serializingOffset is the running total across batches and ends equal to the full
            // serialized length.
            serializingOffset = 0;
            int32 offset = 0;

            int32 numComponents = components.Count;
            // The outer header, version and count go into the first batch only.
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(SceneSerializer.batchBuffer, 2 + numComponents, offset);
            offset += xde_int.serialize(SceneSerializer.batchBuffer, version, offset);
            offset += xde_int.serialize(SceneSerializer.batchBuffer, numComponents, offset);

            for (int32 i = 0; i < components.Count; i++)
            {
                offset += Serialize(SceneSerializer.batchBuffer, components[i].Item1, offset, components[i].Item2);

                // The test runs after a whole entry, so a batch holds at most the step plus one
                // entry, e.g. 9,999,000 bytes plus a 50,000-byte entry gives a 10,049,000-byte
                // batch.
                if (offset > serializingYieldStep) {
                    serializingBatchSize = offset;
                    serializingOffset += offset;
                    offset = 0;
                    yield return null;
                }
            }

            // The last, possibly short, batch is left for the caller after the enumerator
            // finishes, without a final yield.
            serializingBatchSize = offset;
            serializingOffset += offset;

        }

        /// <summary>
        /// Writes one entry and returns its length. Only the payload is checked against dest's
        /// length; the header fields before it are written unchecked.
        /// </summary>
        private int32 Serialize(byte[] dest, Component value, int32 offset, Type allowedType)
        {
            int32 beginOffset = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4, offset);

            offset += SystemTypeSerializer.Serialize(dest, allowedType, offset);

            int32 guid = value.gameObject.GetInstanceID();
            offset += xde_int.serialize(dest, guid, offset);

            if (serializers.ContainsKey(allowedType))
            {

                IComponentSerializer serializer = serializers[allowedType];

                // Falls back to asking the serializer when Size() has not cached this component.
                int32 valueSize = componentsSize.ContainsKey(value) ? componentsSize[value] : serializer.Size(value);

                offset += xde_int.serialize(dest, valueSize, offset);
                // Throws before writing the payload so nothing is written past the end of dest.
                if (offset + valueSize > dest.Length)
                {
                    Debug.LogError(" valueSize " + valueSize + " dest.size " + dest.Length + " | " + (offset + valueSize));
                    throw new System.OutOfMemoryException("The buffer is too small. Please resize SceneSerializer.batchBuffer before retrying the save");
                }

                offset += serializer.Serialize(dest, value, offset);

            }
            else
            {
                // Writes the nil's own size as the length prefix so readers can skip the entry
                // like any other.
                Debug.Log("Did not find serializer for " + allowedType);

                int32 valueSize = xsm.serialization.msgpack.xmp_nil.size();
                offset += xde_int.serialize(dest, valueSize, offset);

                offset += xsm.serialization.msgpack.xmp_nil.serialize(dest, offset);

            }
            return offset - beginOffset;

        }

        /// <summary>
        /// CREATE and CONFIGURE are the two load passes, INIT_REPLAY builds the replay pairing,
        /// REPLAY applies payloads to paired components, INFOS counts types, and SKIP only reads an
        /// entry's header to learn its size.
        /// </summary>
        private enum DeserializeMode
        {
            CREATE,
            CONFIGURE,
            REPLAY,
            SKIP,
            INIT_REPLAY,
            INFOS
        }

        /// <summary>
        /// Loads components onto the GameObjects in SceneSerializer.oldUidToNewGO and returns the
        /// number of bytes read from src.
        /// </summary>
        public long Deserialize(List<byte[]> src, long offset)
        {

            deserializingBatchId = -1;
            return Deserialize(src, offset, DeserializeMode.CREATE);

        }

        /// <summary>
        /// Needs the pairing built by InitReplay beforehand; with a count mismatch every entry is
        /// read but none applied.
        /// </summary>
        public long Replay(List<byte[]> src, long offset)
        {

            return Deserialize(src, offset, DeserializeMode.REPLAY);

        }

        /// <summary>
        /// Appends to the replay collections without clearing them; ComputeReplayComponents clears
        /// them before calling this.
        /// </summary>
        public long InitReplay(List<byte[]> src, long offset)
        {
            deserializingBatchId = -1;
            return Deserialize(src, offset, DeserializeMode.INIT_REPLAY);
        }

        /// <summary>
        /// Clears infos first, so the counts describe only the block read by this call.
        /// </summary>
        public long ComputeInfos(List<byte[]> src, long offset)
        {
            infos.Clear();
            deserializingBatchId = -1;
            return Deserialize(src, offset, DeserializeMode.INFOS);
        }

        /// <summary>
        /// Reads the outer array header and version through the batch window, then hands the rest
        /// to DeserializeV0; returns bytes consumed from offset.
        /// </summary>
        private long Deserialize(List<byte[]> src, long offset, DeserializeMode mode)
        {

            long beginOffset = offset;


            // offset is an absolute position across all chunks of src, while
            // deserializingBatchOffset is where that position lands inside batchBuffer; the window
            // is recomputed before each read.
            SceneSerializer.ComputeBatchBuffer(src, offset, 
                ref deserializingBatchId, 
                ref deserializingBatchOffset, 
                ref SceneSerializer.batchBuffer,
                3, 0); //safety : components serializer block can be huge
            int32 size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int32)deserializingBatchOffset, ref size);

            SceneSerializer.ComputeBatchBuffer(src, offset,
                ref deserializingBatchId,
                ref deserializingBatchOffset,
                ref SceneSerializer.batchBuffer,
                3, 0);

            int32 version = -1;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref version, (int32)deserializingBatchOffset);

            // Only version 0 is understood; any other value logs an error and returns just the
            // bytes of the header and version.
            if (version == 0)
            {
                offset += DeserializeV0(src, offset, mode);
            }
            else
            {
                Debug.LogError("Cannot deserialize Components : version " + version + " not supported");
            }

            return offset - beginOffset;

        }

        /// <summary>
        /// Reads the entry count, then loops over entries according to mode and returns the bytes
        /// consumed by the first pass over the entries.
        /// </summary>
        private long DeserializeV0(List<byte[]> src, long offset, DeserializeMode mode)
        {
            long beginOffset = offset;

            SceneSerializer.ComputeBatchBuffer(src, offset,
                ref deserializingBatchId,
                ref deserializingBatchOffset,
                ref SceneSerializer.batchBuffer,
                3, 0); //safety : components serializer block can be huge
            // numComponents comes from the file, not from components.Count, so a file with a
            // different count is read to its own end.
            int32 numComponents = 0;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref numComponents, (int32)deserializingBatchOffset);

            if (mode == DeserializeMode.CREATE)
            {
                //create all GOs first, so that gameobjects are already there when components get instanciated!
                long configOffset = offset;


                for (int32 i = 0; i < numComponents; i++)
                {

                    // Each entry is read twice: a SKIP read of its header gives compSize, and the
                    // window is then recomputed with the entry's end position before the real
                    // read.
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    // Only this first pass advances offset, so the returned length covers the
                    // entries once even though they are read twice.
                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.CREATE, out compSize);

                }

                // Configure pass over the same entries; every component now exists, so a payload
                // that refers to another object can find it.
                for (int i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, configOffset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, configOffset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);
                    configOffset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.CONFIGURE, out compSize);

                }
            }
            else if (mode == DeserializeMode.INIT_REPLAY)
            {
                // Builds replayComponents and replayComponentTypes, one tuple per file entry,
                // without applying any payload.
                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.INIT_REPLAY, out compSize);
                }
            }
            else if (mode == DeserializeMode.INFOS)
            {
                // Counts entry types into infos, applying no payload.
                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.INFOS, out compSize);
                }
            }
            else if (mode == DeserializeMode.REPLAY)
            {

                DeserializeMode dMode = DeserializeMode.REPLAY;
                // replayComponents must hold exactly one tuple per file entry; a missing
                // InitReplay or the invalid tag makes the counts differ and the block is only
                // skipped over.
                if (replayComponents.Count != numComponents)
                {
                    Debug.Log("The current scene and the replay content dont match. Skipping components deserialization.");
                    dMode = DeserializeMode.SKIP;
                }

                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    // Entry i goes to replayComponents[i].Item1, so pairing relies on the file
                    // order matching the order INIT_REPLAY saw.
                    offset += DeserializeV0(SceneSerializer.batchBuffer, dMode == DeserializeMode.REPLAY ? replayComponents[i].Item1 : null, (int32)deserializingBatchOffset, dMode, out compSize);

                }

                

            }

            // In CREATE mode configOffset ends at the same place as offset, so returning offset
            // covers both passes.
            return offset - beginOffset;


        }

        /// <summary>
        /// Drives the private enumerator and yields once for each of its yields, so callers can run
        /// it as a coroutine.
        /// </summary>
        public IEnumerator DeserializeAsync(List<byte[]> src, long offset)
        {
            deserializingBatchId = -1;

            IEnumerator tmp = DeserializeAsync(src, offset, DeserializeMode.CREATE);
            while (tmp.MoveNext())
            {
                yield return null;
            }

        }

        /// <summary>
        /// Like Replay, this keeps deserializingBatchId from the previous call instead of resetting
        /// it.
        /// </summary>
        public IEnumerator ReplayAsync(List<byte[]> src, long offset)
        {

            IEnumerator tmp = DeserializeAsync(src, offset, DeserializeMode.REPLAY);
            while (tmp.MoveNext())
            {
                yield return null;
            }

        }

        public IEnumerator InitReplayAsync(List<byte[]> src, long offset)
        {
            deserializingBatchId = -1;

            IEnumerator tmp = DeserializeAsync(src, offset, DeserializeMode.INIT_REPLAY);
            while (tmp.MoveNext())
            {
                yield return null;
            }
        }

        public IEnumerator ComputeInfosAsync(List<byte[]> src, long offset)
        {
            deserializingBatchId = -1;

            IEnumerator tmp = DeserializeAsync(src, offset, DeserializeMode.INFOS);
            while (tmp.MoveNext())
            {
                yield return null;
            }
        }

        /// <summary>
        /// Shared between DeserializeAsync and DeserializeV0Async so progress is measured from the
        /// start of the block, outer header included.
        /// </summary>
        long beginOffset;

        /// <summary>
        /// Same steps as the synchronous Deserialize, but the entry loops run inside an enumerator
        /// that yields between entries.
        /// </summary>
        private IEnumerator DeserializeAsync(List<byte[]> src, long offset, DeserializeMode mode)
        {
            beginOffset = offset;

            SceneSerializer.ComputeBatchBuffer(src, offset,
                ref deserializingBatchId,
                ref deserializingBatchOffset,
                ref SceneSerializer.batchBuffer,
                3, 0); //safety : components serializer block can be huge
            int32 size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int32)deserializingBatchOffset, ref size);

            SceneSerializer.ComputeBatchBuffer(src, offset,
                ref deserializingBatchId,
                ref deserializingBatchOffset,
                ref SceneSerializer.batchBuffer,
                3, 0);

            int32 version = -1;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref version, (int32)deserializingBatchOffset);

            // Stays null for an unsupported version, in which case the enumerator ends after
            // logging.
            IEnumerator executor = null;
            if (version == 0)
            {
                executor = DeserializeV0Async(src, offset, mode);
            }
            else
            {
                Debug.LogError("Cannot deserialize Components : version " + version + " not supported");
            }

            if (executor != null)
            {
                while (executor.MoveNext())
                {
                    yield return null;
                }
            }

        }

        /// <summary>
        /// Bytes read since the start of the block, updated after each entry so callers can show
        /// progress between yields.
        /// </summary>
        long deserializingOffset;
        public long DeserializingOffset { get { return deserializingOffset; } }

        /// <summary>
        /// Same loops as DeserializeV0, with a yield whenever progress passes the previous yield
        /// point by more than the step. Relies on beginOffset having been set by DeserializeAsync.
        /// </summary>
        private IEnumerator DeserializeV0Async(List<byte[]> src, long offset, DeserializeMode mode)
        {
            deserializingOffset = 0;
            // Example: with entries of 3,000,000 bytes, progress passes 10,000,000 on the fourth
            // entry, then the next yield comes once it passes the new mark plus the step.
            int deserializingYieldStep = 10000000;
            long deserializingFormerOffset = 0;

            SceneSerializer.ComputeBatchBuffer(src, offset,
                ref deserializingBatchId,
                ref deserializingBatchOffset,
                ref SceneSerializer.batchBuffer,
                3, 0); //safety : components serializer block can be huge

            int32 numComponents = 0;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref numComponents, (int32)deserializingBatchOffset);

            if (mode == DeserializeMode.CREATE)
            {
                //create all GOs first, so that gameobjects are already there when components get instanciated!
                long configOffset = offset;


                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.CREATE, out compSize);

                    // Progress is measured from beginOffset, so it includes the outer header and
                    // version bytes.
                    deserializingOffset = (offset - beginOffset);
                    if (deserializingOffset > deserializingFormerOffset + deserializingYieldStep)
                    {
                        deserializingFormerOffset = deserializingOffset;
                        yield return null;
                    }

                }

                // The configure pass measures progress from configOffset, which starts near the
                // beginning again, so the yield mark is reset to 0 for it.
                deserializingFormerOffset = 0;
                for (int i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, configOffset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, configOffset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);
                    configOffset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.CONFIGURE, out compSize);

                    deserializingOffset = (configOffset - beginOffset);
                    if (deserializingOffset > deserializingFormerOffset + deserializingYieldStep)
                    {
                        deserializingFormerOffset = deserializingOffset;
                        yield return null;
                    }

                }
            }
            else if (mode == DeserializeMode.INIT_REPLAY)
            {
                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.INIT_REPLAY, out compSize);
                    deserializingOffset = (offset - beginOffset);
                    if (deserializingOffset > deserializingFormerOffset + deserializingYieldStep)
                    {
                        deserializingFormerOffset = deserializingOffset;
                        yield return null;
                    }
                }
            }
            else if (mode == DeserializeMode.INFOS)
            {
                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.INFOS, out compSize);
                    deserializingOffset = (offset - beginOffset);
                    if (deserializingOffset > deserializingFormerOffset + deserializingYieldStep)
                    {
                        deserializingFormerOffset = deserializingOffset;
                        yield return null;
                    }
                }
            }
            else
            { // REPLAY

                DeserializeMode dMode = DeserializeMode.REPLAY;
                // Same count check as the synchronous REPLAY branch; a mismatch skips every entry.
                if (replayComponents.Count != numComponents)
                {
                    Debug.Log("The current scene and the replay content dont match. Skipping components deserialization.");
                    dMode = DeserializeMode.SKIP;
                }

                for (int32 i = 0; i < numComponents; i++)
                {
                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, 0); //safety : components serializer block can be huge
                    int32 compSize = 0;
                    DeserializeV0(SceneSerializer.batchBuffer, null, (int32)deserializingBatchOffset, DeserializeMode.SKIP, out compSize);

                    SceneSerializer.ComputeBatchBuffer(src, offset,
                        ref deserializingBatchId,
                        ref deserializingBatchOffset,
                        ref SceneSerializer.batchBuffer,
                        3, (int32)deserializingBatchOffset + compSize);

                    offset += DeserializeV0(SceneSerializer.batchBuffer, dMode == DeserializeMode.REPLAY ? replayComponents[i].Item1 : null, (int32)deserializingBatchOffset, dMode, out compSize);

                    deserializingOffset = (offset - beginOffset);
                    if (deserializingOffset > deserializingFormerOffset + deserializingYieldStep)
                    {
                        deserializingFormerOffset = deserializingOffset;
                        yield return null;
                    }
                }

                
            }
        }

        /// <summary>
        /// Reads one entry from a contiguous buffer and returns its full length. compSize is always
        /// set from the header so a SKIP call can report it; the payload is handed to the
        /// serializer at offset and then jumped over whatever the serializer reads.
        /// </summary>
        private int32 DeserializeV0(byte[] src, Component value, int32 offset, DeserializeMode mode, out int32 compSize)
        {
            int32 beginOffset = offset;

            int32 size = 0;
            // The element count in the entry header is read but not checked.
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

            Type t = null;
            // t stays null when the stored type cannot be resolved; the modes below treat that
            // case separately.
            offset += SystemTypeSerializer.Deserialize(src, ref t, offset);

            int32 guid = 0;
            offset += xde_int.deserialize(src, ref guid, offset);

            compSize = 0;
            offset += xde_int.deserialize(src, ref compSize, offset);

            // SKIP reads only the header so callers learn compSize before the window is made to
            // cover the payload.
            if (mode == DeserializeMode.SKIP)
            {
            }
            else if (mode == DeserializeMode.INIT_REPLAY)
            {
                // Example: the file holds two entries of type A and the scene has [a0]; the first
                // gets a0 (count 0), the second gets null because count 1 is not below 1, and
                // InitReplay later flags the mismatch.
                Component parent = null;
                if (t != null)
                {
                    if (!replayComponentTypes.ContainsKey(t))
                    {
                        replayComponentTypes.Add(t, new List<Component>());
                    }
                    int32 count = replayComponentTypes[t].Count;
                    if (componentTypes.ContainsKey(t) && count < componentTypes[t].Count)
                    {
                        parent = componentTypes[t][count];
                    }
                    // Nulls are added too, so this list's length counts file entries and can be
                    // compared to the scene count.
                    replayComponentTypes[t].Add(parent);
                }

                // Added even when t is null, keeping replayComponents one-to-one with file
                // entries.
                replayComponents.Add(new Tuple<Component, Type>(parent, t));
            }
            else if (mode == DeserializeMode.INFOS)
            {
                if (t != null)
                {
                    if (!infos.ContainsKey(t))
                    {
                        infos.Add(t, 0);
                    }
                    infos[t]++;
                }
                else
                {
                    // Entries with an unreadable type are grouped under typeof(Component).
                    if (!infos.ContainsKey(typeof(Component)))
                    {
                        infos.Add(typeof(Component), 0);
                    }
                    infos[typeof(Component)]++;
                }
            }
            else if (t == null)
            {
                // Any mode other than SKIP, INIT_REPLAY and INFOS ends here for an unknown type,
                // and the payload is skipped by compSize below.
                Debug.Log("Unknown type during deserialization. Skipping component.");
            }
            else if (serializers.ContainsKey(t))
            {
                IComponentSerializer serializer = serializers[t];

                // Singletons ignore the stored id and the paired value: they are skipped during
                // CREATE and applied to the scene-wide instance in CONFIGURE and REPLAY.
                if (serializer.IsSingleton())
                {
                    if (mode != DeserializeMode.CREATE)
                    {
                        Component singleton = (Component)UnityEngine.Object.FindObjectOfType(t);
                        if (singleton != null)
                        {
                            serializer.Deserialize(src, singleton, offset);
                        }
                        else
                        {
                            Debug.Log("Did not find singleton " + t + ". Skipping component.");
                        }
                    }
                }
                else if (mode == DeserializeMode.CREATE)
                {
                    // Entries whose id has no new GameObject in the map are passed over without a
                    // log.
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(guid))
                    {
                        serializer.Create(src, SceneSerializer.oldUidToNewGO[guid], offset);
                    }
                }
                else if (mode == DeserializeMode.CONFIGURE)
                {
                    if (SceneSerializer.oldUidToNewGO.ContainsKey(guid))
                    {
                        // The component is looked up by the stored type on the object created for
                        // this id, so it must have been added during the CREATE pass.
                        Component newComponent = SceneSerializer.oldUidToNewGO[guid].GetComponent(t);
                        serializer.Deserialize(src, newComponent, offset);
                    }
                }
                else if (mode == DeserializeMode.REPLAY)
                {
                    // The type check guards against a pairing where the scene component is not of
                    // the stored type or is missing.
                    if (value != null && t.IsAssignableFrom(value.GetType()))
                    {
                        serializer.Deserialize(src, value, offset);
                    }
                    else
                    {
                        Debug.Log("Something went wrong during replay. The scene and file targets probably dont match.");
                    }
                }
            }
            else
            {
                Debug.Log("Did not find serializer for " + t + ". Skipping component.");
            }

            // Advancing by compSize, not by what the serializer read, keeps the position in step
            // with the file even when a payload is skipped or only partly read.
            offset += compSize;
            return offset - beginOffset;

        }

        /// <summary>
        /// Walks up the transform chain checking each level with GetComponent, starting at the
        /// given transform itself, and returns the first match or null above the top.
        /// </summary>
        private Component GetComponentInParent(Transform go, Type t)
        {
            // Reached after the scene root's null parent, which ends the recursion.
            if (go == null) { return null; }

            Component comp = go.GetComponent(t);
            if (comp != null) { return comp; }

            return GetComponentInParent(go.transform.parent, t);
        }
    }
}
