/*
 * Reads version, header and component statistics from recorded scene (xbf) and replay (xrf) data,
 * rewrites their headers, and checks a replay against a scene. File data comes from
 * SceneSerializer.ReadAllBytes(Async) as a list of byte blocks, and web data comes from a
 * WebLoader as a single block. Both are passed to private FromBytes methods, which move an
 * absolute read position across the blocks: first the version float, then the header, then
 * optional component lists and frames. The header writers reread the whole file and serialize the
 * version and header into the shared static SceneSerializer.batchBuffer. They then recreate the
 * file from that buffer, followed by every byte that came after the old header. Calls share
 * SceneSerializer.batchBuffer and XrfFrameSerializer.Infos, which are static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RalmeTor.Studio.SerializerV8;
using static RalmeTor.Studio.Metadata;
using UnityEngine;

namespace RalmeTor.Studio {
    /// <summary>
    /// Static utilities to process and convert recorded files.
    /// </summary>
    public class SceneProcessor : MonoBehaviour {
        /// <summary>
        /// Struct holding scene information for file processing.
        /// </summary>
        public class SceneInfos {
            /// <summary>
            /// Maps each component type to how many times it appears. It is filled only when
            /// component infos are requested, and otherwise stays empty.
            /// </summary>
            public Dictionary<System.Type, int> components = new Dictionary<System.Type, int>();
            public MetadataSet metadata = new MetadataSet();
            /// <summary>
            /// Taken from the first float of the data. GetSceneInfosFromBytes rejects values below
            /// 8.
            /// </summary>
            public float version;
            public SceneSerializer.SerializationMode mode;
            public override string ToString() {
                StringBuilder strings = new StringBuilder();
                // Builds a multi-line report: a version line, then one line per metadata entry,
                // then one line per component type with its count.
                strings.Append("--- XBF file - version ").Append(this.version).Append(" - ").Append(mode).Append(" ---").Append("\n");
                strings.Append("--- Scene has ").Append(this.metadata.values.Count).Append(" metadata ---").Append("\n");
                foreach (MetadataValue metadata in this.metadata.values) {
                    strings.Append(metadata.keyword).Append(" ").Append(metadata.Value).Append("\n");
                }
                strings.Append("--- Scene has ").Append(this.components.Count).Append(" different component types ---").Append("\n");
                foreach (var kvp in this.components) {
                    strings.Append(kvp.Key).Append(" ").Append(kvp.Value).Append("\n");
                }
                return strings.ToString();
            }
            public void PrintInfos() {
                Debug.Log(ToString());
            }
        }
        /// <summary>
        /// Struct holding replay information for file processing.
        /// </summary>
        public class ReplayInfos {
            /// <summary>
            /// Component counts from the global component list that follows the replay header.
            /// </summary>
            public Dictionary<System.Type, int> globalComponents = new Dictionary<System.Type, int>();
            /// <summary>
            /// One dictionary per target, read from the first frame only. Index t is reported as
            /// target t.
            /// </summary>
            public List<Dictionary<System.Type, int>> frameComponents = new List<Dictionary<System.Type, int>>();
            public MetadataSet metadata = new MetadataSet();
            /// <summary>
            /// Copied from the header, or recomputed from the data size. A header value of -1 makes
            /// GetReplayInfosFromFileAsync reread the whole file and recompute it.
            /// </summary>
            public int numFrames = 0;
            /// <summary>
            /// Byte size of every frame. It is used to divide the bytes after the global data into
            /// frames and to find the last frame.
            /// </summary>
            public int frameSize = 0;
            /// <summary>
            /// Header duration, or the last frame's timestamp when the header is recomputed.
            /// </summary>
            public float duration;
            public int numTargets = 0;
            public float version;
            public override string ToString() {
                StringBuilder strings = new StringBuilder();
                strings.Append("--- XRF file - version ").Append(this.version).Append(" ---").Append("\n");
                strings.Append("--- numFrames ").Append(this.numFrames).Append(" - duration ").Append(this.duration).Append(" - numTargets ").Append(this.numTargets).Append("\n");
                strings.Append("--- Replay has ").Append(this.metadata.values.Count).Append(" metadata ---").Append("\n");
                foreach (MetadataValue metadata in this.metadata.values) {
                    strings.Append(metadata.keyword).Append(" ").Append(metadata.Value).Append("\n");
                }
                strings.Append("--- Global data has ").Append(this.globalComponents.Count).Append(" different component types ---").Append("\n");
                foreach (var kvp in this.globalComponents) {
                    strings.Append(kvp.Key).Append(" ").Append(kvp.Value).Append("\n");
                }
                // Prints one section per target, in the order the first frame listed them.
                for (int t = 0; t < this.frameComponents.Count; t++) {
                    strings.Append("--- Target ").Append(t).Append(" has ").Append(this.frameComponents[t].Count).Append(" different component types ---").Append("\n");
                    foreach (var kvp in this.frameComponents[t]) {
                        strings.Append(kvp.Key).Append(" ").Append(kvp.Value).Append("\n");
                    }
                }
                return strings.ToString();
            }
            public void PrintInfos() {
                Debug.Log(ToString());
            }
        }

        #region SCENE

        /// <summary>
        /// Print infos about *.xbf file.
        /// </summary>
        public static void PrintSceneInfosFromFile(string file) {
            SceneInfos infos = new SceneInfos();
            // Passing true requests component counts, which makes the read load the whole file
            // rather than the first block.
            if (GetSceneInfosFromFile(file, infos, true)) {
                infos.PrintInfos();
            }
            else {
                Debug.Log("Invalid file");
            }
        }
        /// <summary>
        /// Read infos about a *.xbf file. Returns whether it was possible to read them.
        /// </summary>
        public static bool GetSceneInfosFromFile(string file, SceneInfos infos, bool getComponentsInfos = false, int numBytes = 20000000) {
            // Runs the async reader on the thread pool and blocks the caller until it returns.
            return Task.Run(async () => { return await GetSceneInfosFromFileAsync(file, infos, getComponentsInfos, numBytes); }).Result;
        }
        /// <summary>
        /// Read infos about a *.xbf file asynchronously. Returns whether it was possible to read them.
        /// </summary>
        public static async Task<bool> GetSceneInfosFromFileAsync(string file, SceneInfos infos, bool getComponentsInfos = false, int numBytes = 20000000) {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return false;

            // Without component infos only the version and header are needed, so one block of
            // numBytes is read. Counting components needs every block, so the block limit becomes
            // int.MaxValue.
            int bytes = getComponentsInfos ? 100000000 : numBytes;
            int blocks = getComponentsInfos ? int.MaxValue : 1;
            List<byte[]> src = await SceneSerializer.ReadAllBytesAsync(file, bytes, blocks);

            // An empty block list is caught there by the total byte count and reported as invalid.
            return GetSceneInfosFromBytes(src, infos, getComponentsInfos);
        }
        /// <summary>
        /// Same as <see cref="GetSceneInfosFromFileAsync(string,SceneInfos,bool,int)"/> for web platform.
        /// </summary>
        public static async Task<bool> GetSceneInfosFromWebAsync(string url, SceneInfos infos, bool getComponentsInfos = false) {
            if (string.IsNullOrEmpty(url))
                return false;

            // Every web entry point needs a WebLoader object in the Unity scene. Without one it
            // logs a warning and returns false.
            WebLoader loader = GameObject.FindObjectOfType<WebLoader>();
            if (loader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            if (!await loader.CheckWebRequestAsync(url)) {
                Debug.Log("Web request failed.");
                return false;
            }
            // The whole response is wrapped as a single block, so block-based parsing works the
            // same as for files.
            byte[] values = loader.WebData;
            List<byte[]> src = new List<byte[]>() { values };

            return GetSceneInfosFromBytes(src, infos, getComponentsInfos);
        }
        /// <summary>
        /// Expected layout: version float, then the xbf header, then the hierarchy, then the
        /// component list. srcHeadPos is an absolute offset counted across all blocks.
        /// </summary>
        static bool GetSceneInfosFromBytes(List<byte[]> src, SceneInfos infos, bool getComponentsInfos = false) {
            // Synchronization markers.
            long srcHeadPos = 0;
            // The total spans all blocks. An empty list, or one holding only empty arrays, gives
            // zero.
            long numBytesTotal = 0;
            for (int t = 0; t < src.Count; t++) {
                numBytesTotal += src[t].Length;
            }
            if (numBytesTotal == 0) {
                Debug.LogWarning("Empty data");
                return false;
            }
            try {
                int blockId = -1;
                long srcByteSegmentId = 0;
                // Resolves srcHeadPos into a block index and an offset in
                // SceneSerializer.batchBuffer. The version float is then read from batchBuffer at
                // that offset.
                SceneSerializer.ComputeBatchBuffer(src, srcHeadPos, ref blockId, ref srcByteSegmentId, ref SceneSerializer.batchBuffer, 3);
                // Each deserialize call returns the number of bytes it consumed, which moves
                // srcHeadPos forward.
                srcHeadPos += xde_types.xde_float.deserialize(SceneSerializer.batchBuffer, ref infos.version, (int)srcByteSegmentId);
                if (infos.version < 8) {
                    Debug.LogWarning("Infos are available only for xbf data with version >= 8.0");
                    return false;
                }
                SceneSerializer.Header header = new SceneSerializer.Header();
                // The header is read straight from the block list at the running position, just
                // after the version.
                srcHeadPos += XbfHeaderSerializer.Deserialize(src, ref header, srcHeadPos);
                infos.mode = header.serializationMode;
                infos.metadata = header.metadata;

                // The hierarchy sits between the header and the component list, so it has to be
                // skipped to reach the component list.
                if (getComponentsInfos) {
                    // Skip Hierarchy
                    srcHeadPos += HierarchySerializer.Skip(src, srcHeadPos);

                    // Read components infos
                    ComponentListSerializer cls = new ComponentListSerializer();
                    // The consumed size is not added because nothing is read after the component
                    // list.
                    cls.ComputeInfos(src, srcHeadPos);
                    infos.components = cls.Infos;
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when reading scene infos");
                return false;
            }
            return true;
        }
        #endregion

        #region REPLAY

        /// <summary>
        /// Print infos about *.xrf file.
        /// </summary>
        public static void PrintReplayInfosFromFile(string file) {
            ReplayInfos infos = new ReplayInfos();
            if (GetReplayInfosFromFile(file, infos, true)) {
                infos.PrintInfos();
            }
            else {
                Debug.Log("Invalid file");
            }
        }
        /// <summary>
        /// Read infos about a *.xrf file. Returns whether it was possible to read them.
        /// </summary>
        public static bool GetReplayInfosFromFile(string file, ReplayInfos infos, bool getComponentsInfos = false, bool recomputeHeader = false, int numBytes = 20000000) {
            return Task.Run(async () => { return await GetReplayInfosFromFileAsync(file, infos, getComponentsInfos, recomputeHeader, numBytes); }).Result;
        }
        /// <summary>
        /// Read infos about a *.xrf file asynchronously. Returns whether it was possible to read them.
        /// </summary>
        public static async Task<bool> GetReplayInfosFromFileAsync(string file, ReplayInfos infos, bool getComponentsInfos = false, bool recomputeHeader = false, int numBytes = 20000000) {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return false;

            // The non-short-circuit | on bools gives the same result as ||. Either flag needs the
            // whole file.
            int bytes = getComponentsInfos | recomputeHeader ? 100000000 : numBytes;
            int blocks = getComponentsInfos | recomputeHeader ? int.MaxValue : 1;
            List<byte[]> src = await SceneSerializer.ReadAllBytesAsync(file, bytes, blocks);
            bool valid = GetReplayInfosFromBytes(src, infos, getComponentsInfos, recomputeHeader);
            // The header held -1 frames, so the method rereads everything and forces
            // recomputeHeader. numFrames and duration are then derived from the data size and the
            // last frame.
            if (valid && infos.numFrames == -1) { // Fall back to unlimited search
                src = await SceneSerializer.ReadAllBytesAsync(file, 100000000, int.MaxValue);
                valid = GetReplayInfosFromBytes(src, infos, getComponentsInfos, true);
            }
            return valid;
        }
        /// <summary>
        /// Same as <see cref="GetReplayInfosFromFileAsync(string,ReplayInfos,bool,bool,int)"/> for web platform.
        /// </summary>
        public static async Task<bool> GetReplayInfosFromWebAsync(string url, ReplayInfos infos, bool getComponentsInfos = false, bool recomputeHeader = false) {
            if (string.IsNullOrEmpty(url))
                return false;

            WebLoader loader = GameObject.FindObjectOfType<WebLoader>();
            if (loader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            if (!await loader.CheckWebRequestAsync(url)) {
                Debug.Log("Web request failed.");
                return false;
            }
            byte[] values = loader.WebData;
            List<byte[]> src = new List<byte[]>() { values };

            return GetReplayInfosFromBytes(src, infos, getComponentsInfos, recomputeHeader);
        }
        /// <summary>
        /// Expected layout: version float, xrf header, global component list, then numFrames frames
        /// of frameSize bytes each. recomputeHeader replaces the header's numFrames and duration
        /// with values derived from the data.
        /// </summary>
        static bool GetReplayInfosFromBytes(List<byte[]> src, ReplayInfos infos, bool getComponentsInfos = false, bool recomputeHeader = false) {
            // Synchronization markers.
            long srcHeadPos = 0;
            long numBytesTotal = 0;
            for (int t = 0; t < src.Count; t++) {
                numBytesTotal += src[t].Length;
            }
            if (numBytesTotal == 0) {
                Debug.LogWarning("Empty data");
                return false;
            }
            try {
                int blockId = -1;
                long srcByteSegmentId = 0;
                SceneSerializer.ComputeBatchBuffer(src, srcHeadPos, ref blockId, ref srcByteSegmentId, ref SceneSerializer.batchBuffer, 3);
                srcHeadPos += xde_types.xde_float.deserialize(SceneSerializer.batchBuffer, ref infos.version, (int)srcByteSegmentId);
                // Replay data needs at least 8.4, compared as a float.
                if (infos.version < 8.4f) {
                    Debug.LogWarning("Infos are available only for xrf data with version >= 8.4");
                    return false;
                }
                SceneRecorder.Header header = new SceneRecorder.Header();
                srcHeadPos += XrfHeaderSerializer.Deserialize(src, ref header, srcHeadPos);
                infos.frameSize = header.frameSize;
                infos.numFrames = header.numFrames;
                infos.duration = header.duration;

                infos.metadata = header.metadata;

                // recomputeHeader also goes through this block, because counting frames needs the
                // position where the global list ends.
                if ((getComponentsInfos | recomputeHeader)) {
                    // Read components infos (global data)
                    ComponentListSerializer cls = new ComponentListSerializer();
                    // Unlike the scene reader, the consumed size is added here because frames
                    // begin right after the global list.
                    srcHeadPos += cls.ComputeInfos(src, srcHeadPos);
                    if (getComponentsInfos) {
                        infos.globalComponents = cls.Infos;
                    }
                    if (recomputeHeader) {
                        // Example: 10,000 bytes in total, global data ending at 1,000 and
                        // frameSize 300 give 9,000 / 300 = 30 frames. Bytes left over from a
                        // partial trailing frame are dropped by the integer division, and Math.Max
                        // keeps the count at zero or above. A frameSize of zero throws, and the
                        // catch turns that into false.
                        infos.numFrames = (int)(Math.Max(0L, (numBytesTotal - srcHeadPos)) / header.frameSize);
                    }
                }
                if (recomputeHeader) { // Read last frame timestamp
                    // Offset of the last frame. With the numbers above it is 1,000 + 29 * 300 =
                    // 9,700. With zero frames, Max gives the offset where frames would start.
                    long frameHeadPos = srcHeadPos + (long)(Mathf.Max(0, infos.numFrames - 1)) * header.frameSize;
                    SceneRecorder.Frame frame = new SceneRecorder.Frame();
                    XrfFrameSerializer.Deserialize(src, frame, frameHeadPos, XrfFrameSerializer.DeserializeMode.TIMESTAMP);
                    // The duration becomes the last frame's timestamp, which is read in TIMESTAMP
                    // mode.
                    infos.duration = frame.timestamp;
                }
                // When no bytes follow the global data, no frame is read. frameComponents then
                // stays empty and numTargets stays 0.
                if (srcHeadPos >= numBytesTotal)
                    return true;

                if (getComponentsInfos) {
                    // Read a single frame.
                    XrfFrameSerializer.Deserialize(src, null, srcHeadPos, XrfFrameSerializer.DeserializeMode.INFOS);
                    // This assigns the static list itself, not a copy.
                    infos.frameComponents = XrfFrameSerializer.Infos;
                    infos.numTargets = infos.frameComponents.Count;
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when reading replay infos");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update the recording header (duration, numFrames, frameSize).
        /// </summary>
        public static bool UpdateReplayHeader(string file) {
            // recomputeHeader reads the whole file and derives numFrames and duration from the
            // data. frameSize and metadata come from the existing header.
            ReplayInfos infos = new ReplayInfos();
            // Check whether frame data size is valid
            if (!GetReplayInfosFromFile(file, infos, false, true))
                return false;

            // Edit  recording static properties.
            SceneRecorder.Header newHeader = new SceneRecorder.Header();
            newHeader.frameSize = infos.frameSize;
            newHeader.numFrames = infos.numFrames;
            newHeader.duration = infos.duration;
            newHeader.metadata = infos.metadata;

            // Rewrites the file with the recomputed header. Everything after the header is copied
            // unchanged.
            return SetReplayHeader(file, newHeader);
        }

        /// <summary>
        /// Replace scene metadata by given values.
        /// </summary>
        public static bool SetSceneMetadata(string file, MetadataSet metadata, bool append = false) {
            // The whole file is loaded into memory, because the file is recreated and everything
            // after the header is written back from src.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) {
                Debug.Log("Invalid file");
                return false;
            }
            List<byte[]> src = SceneSerializer.ReadAllBytes(file, 100000000, int.MaxValue);

            // Synchronization markers.
            long srcHeadPos = 0;
            long numBytesTotal = 0;
            for (int t = 0; t < src.Count; t++) {
                numBytesTotal += src[t].Length;
            }
            if (numBytesTotal == 0) {
                Debug.LogWarning("Empty file");
                return false;
            }

            try {
                // Retrieve current header data.
                int currentBlock = -1;
                long streamBytesPos = 0;
                SceneSerializer.ComputeBatchBuffer(src, srcHeadPos, ref currentBlock, ref streamBytesPos, ref SceneSerializer.batchBuffer, 3);
                float version = 0;
                srcHeadPos += xde_types.xde_float.deserialize(SceneSerializer.batchBuffer, ref version, (int)streamBytesPos);
                // The version check and header read match GetSceneInfosFromBytes. The parsed
                // header becomes the base for the new one.
                if (version < 8) {
                    Debug.LogWarning("Infos are available only for xbf data with version >= 8.0");
                    return false;
                }

                // Read header info.
                SceneSerializer.Header header = new SceneSerializer.Header();
                srcHeadPos += XbfHeaderSerializer.Deserialize(src, ref header, srcHeadPos);

                // Set scene metadata
                if (append) {
                    // Append merges the given set into the existing metadata. Otherwise the given
                    // set replaces it outright.
                    header.metadata.AddMetadata(metadata);
                }
                else {
                    header.metadata = metadata;
                }

                // Replace in serialized data
                SceneSerializer.ComputeBatchIds(src, srcHeadPos, ref currentBlock, ref streamBytesPos);
                // srcHeadPos is reused as the write offset in batchBuffer. Truncating the file
                // with FileMode.Create works only because the whole original is already in src.
                srcHeadPos = 0;
                // The original version is written back unchanged in front of the new header.
                srcHeadPos += xde_types.xde_float.serialize(SceneSerializer.batchBuffer, version, (int)srcHeadPos);
                srcHeadPos += XbfHeaderSerializer.Serialize(SceneSerializer.batchBuffer, header, (int)srcHeadPos);

                // Overwrite on scene file
                FileStream srcFile = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Write);
                if (srcFile == null) {
                    Debug.LogWarning("Scene Processor could not open file.");
                    return false;
                }
                // Write header
                srcFile.Write(SceneSerializer.batchBuffer, 0, (int)srcHeadPos);

                // Write remaining part of available bytes.
                srcFile.Write(src[currentBlock], (int)streamBytesPos, src[currentBlock].Length - (int)streamBytesPos);
                // Blocks after the one holding the header end are copied whole, in order.
                for (int blockId = currentBlock + 1; blockId < src.Count; ++blockId) {
                    srcFile.Write(src[blockId], 0, src[blockId].Length);
                }

                if (srcFile != null) {
                    srcFile.Close();
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when setting scene infos");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Erase scene metadata completely.
        /// </summary>
        public static bool ClearSceneMetadata(string file) {
            // An empty set with append left false replaces the existing metadata.
            return SetSceneMetadata(file, new MetadataSet());
        }

        /// <summary>
        /// Replace replay metadata by given values.
        /// </summary>
        public static bool SetReplayMetadata(string file, MetadataSet metadata, bool append = false) {
            // A null header means the existing header is kept, with only its metadata changed.
            return SetReplayHeader(file, null, metadata, append);
        }
        /// <summary>
        /// Set the header to a new value.
        /// </summary>
        /// <param name="header">Header is serialized by this function.</param>
        public static bool SetReplayHeader(string file, SceneRecorder.Header header) {
            // A null metadata leaves metadata untouched. The given header replaces the whole
            // header, including its own metadata.
            return SetReplayHeader(file, header, null);
        }


        /// <summary>
        /// Erase replay metadata completely.
        /// </summary>
        public static bool ClearReplayMetadata(string file) {
            // An empty set replaces the replay metadata, and every other header field is kept.
            return SetReplayHeader(file, null, new MetadataSet());
        }
        /// <summary>
        /// Sets the header of the replay file.
        /// </summary>
        static bool SetReplayHeader(string file, SceneRecorder.Header newHeader, MetadataSet metadata, bool append = false) {
            // Follows the same read, patch and rewrite sequence as SetSceneMetadata, but for xrf
            // data with version 8.4 or later.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) {
                Debug.Log("Invalid file");
                return false;
            }

            List<byte[]> src = SceneSerializer.ReadAllBytes(file, 100000000, int.MaxValue);

            // Synchronization markers.
            long srcHeadPos = 0;
            long numBytesTotal = 0;
            for (int t = 0; t < src.Count; t++) {
                numBytesTotal += src[t].Length;
            }
            if (numBytesTotal == 0) {
                Debug.LogWarning("Empty file");
                return false;
            }

            try {
                // Retrieve current header data.
                int currentBlock = -1;
                long streamBytesPos = 0;
                SceneSerializer.ComputeBatchBuffer(src, srcHeadPos, ref currentBlock, ref streamBytesPos, ref SceneSerializer.batchBuffer, 3);
                float version = 0;
                srcHeadPos += xde_types.xde_float.deserialize(SceneSerializer.batchBuffer, ref version, (int)streamBytesPos);
                if (version < 8.4f) {
                    Debug.LogWarning("Infos are available only for xrf data with version >= 8.4");
                    return false;
                }

                // Read header info.
                SceneRecorder.Header header = new SceneRecorder.Header();
                srcHeadPos += XrfHeaderSerializer.Deserialize(src, ref header, srcHeadPos);

                // Set replay metadata
                if (metadata != null) {
                    if (append) {
                        header.metadata.AddMetadata(metadata);
                    }
                    else {
                        header.metadata = metadata;
                    }
                }

                // Replace in serialized data
                SceneSerializer.ComputeBatchIds(src, srcHeadPos, ref currentBlock, ref streamBytesPos);
                srcHeadPos = 0;
                srcHeadPos += xde_types.xde_float.serialize(SceneSerializer.batchBuffer, version, (int)srcHeadPos);
                // newHeader, when given, replaces every header field. Otherwise the parsed header,
                // possibly with updated metadata, is written back.
                srcHeadPos += XrfHeaderSerializer.Serialize(SceneSerializer.batchBuffer, newHeader != null ? newHeader : header, (int)srcHeadPos);

                // Overwrite on scene file
                FileStream srcFile = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Write);
                if (srcFile == null) {
                    Debug.LogWarning("Scene Processor could not open file.");
                    return false;
                }
                // Write header
                srcFile.Write(SceneSerializer.batchBuffer, 0, (int)srcHeadPos);

                // Write remaining part of available bytes.
                srcFile.Write(src[currentBlock], (int)streamBytesPos, src[currentBlock].Length - (int)streamBytesPos);
                // Copies the remaining blocks unchanged, so frame data is preserved byte for byte.
                for (int blockId = currentBlock + 1; blockId < src.Count; ++blockId) {
                    srcFile.Write(src[blockId], 0, src[blockId].Length);
                }

                if (srcFile != null) {
                    srcFile.Close();
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when setting replay infos");
                return false;
            }
            return true;
        }

        #endregion

        #region COMBINED

        /// <summary>
        /// Return true if file is compatible with the scene structure.
        /// XRF file must contain the same components as those of the source scene file, with same number of components.
        /// <br/>Ignoring replay second data.
        /// <br/>THIS HAS NO MEANING IF THE SCENE HAS BEEN MODIFIED DURING ITS RECORDING.
        /// </summary>
        public static bool CheckCompatibilityFromFiles(string sceneFile, string replayFile) {
            if (string.IsNullOrEmpty(sceneFile) || !File.Exists(sceneFile)) {
                Debug.LogWarning("Scene file is not valid.");
                return false;
            }
            if (string.IsNullOrEmpty(replayFile) || !File.Exists(replayFile)) {
                Debug.LogWarning("Replay file is not valid.");
                return false;
            }
            // Both files are read fully, because component counts are needed from each.
            List<byte[]> sceneData = SceneSerializer.ReadAllBytes(sceneFile, 100000000, int.MaxValue);
            List<byte[]> replayData = SceneSerializer.ReadAllBytes(replayFile, 100000000, int.MaxValue);
            return CheckCompatibilityFromBytes(sceneData, replayData);
        }
        /// <summary>
        /// Same as <see cref="CheckCompatibilityFromFiles(string,string)"/> for web platform.
        /// </summary>
        public static async Task<bool> CheckCompatibilityFromWebAsync(string sceneUrl, string replayUrl) {
            if (string.IsNullOrEmpty(sceneUrl) || string.IsNullOrEmpty(replayUrl))
                return false;

            WebLoader loader = GameObject.FindObjectOfType<WebLoader>();
            if (loader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            // Both requests use the same loader. The scene data is taken from WebData before the
            // replay request is made.
            if (!await loader.CheckWebRequestAsync(sceneUrl)) {
                Debug.Log("Web request failed for scene data.");
                return false;
            }
            byte[] sceneData = loader.WebData;
            if (!await loader.CheckWebRequestAsync(replayUrl)) {
                Debug.Log("Web request failed for replay data.");
                return false;
            }
            byte[] replayData = loader.WebData;
            return CheckCompatibilityFromBytes(
                new List<byte[]>() { sceneData },
                new List<byte[]>() { replayData });
        }
        /// <summary>
        /// Succeeds when each component type present in both the scene and the replay's first-frame
        /// first target has the same count in each.
        /// </summary>
        static bool CheckCompatibilityFromBytes(List<byte[]> sceneData, List<byte[]> replayData) {
            // Read components infos from XBF file.
            SceneInfos sceneInfos = new SceneInfos();
            if (!GetSceneInfosFromBytes(sceneData, sceneInfos, true))
                return false;

            // Read components infos from XRF file.
            ReplayInfos replayInfos = new ReplayInfos();
            // recomputeHeader is false, so numFrames is the header value.
            if (!GetReplayInfosFromBytes(replayData, replayInfos, true, false))
                return false;

            // Empty recording.
            if (replayInfos.numFrames == 0) {
                return true;
            }

            // Replay recording data must be available from the start.
            if (replayInfos.frameComponents.Count == 0)
                return false;

            // Verify that for each type, replay has scene components.
            foreach (var kvp in replayInfos.frameComponents[0]) {
                // Types the scene lacks are skipped, and scene types missing from the replay are
                // ignored. Only a differing count fails: for example, 4 in the scene against 3 in
                // the replay returns false.
                if (sceneInfos.components.ContainsKey(kvp.Key) && sceneInfos.components[kvp.Key] != kvp.Value) {
                    Debug.LogWarning("Incoherent component number for type " + kvp.Key + ": " + sceneInfos.components[kvp.Key] + " in the scene versus " + kvp.Value + " in the replay.");
                    return false;
                }
            }
            Debug.Log("Scene and replay are coherent");
            return true;
        }

        #endregion
    }
}
