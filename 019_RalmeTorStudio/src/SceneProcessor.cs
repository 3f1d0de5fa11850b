/*
 * Inspects and edits serialized scene data (xbf, version 8.0 and up) and replay data (xrf, 8.4 and
 * up), read from disk or through a WebLoader in the scene. Each parse reads a float version first,
 * then a header. For scenes a skipped hierarchy and a component list follow; for replays a
 * component list is followed by fixed-size frames. Every reader and writer borrows the static
 * SceneSerializer.batchBuffer through EnsureBatchBuffer and returns it in a finally block. Header
 * writers rewrite the file as new version and header bytes plus the untouched body, and the
 * compatibility check combines both info readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio {
    public class SceneProcessor : MonoBehaviour {
        /// <summary>
        /// Result holder filled by GetSceneInfosFromBytes; components stays empty unless component
        /// infos were requested.
        /// </summary>
        public class SceneInfos {
            public float version;
            public SceneSerializer.SerializationMode mode;
            /// <summary>
            /// Maps each component type to the count taken from ComponentListSerializer.Infos.
            /// </summary>
            public Dictionary<Type, int> components = new Dictionary<Type, int>();
            public Metadata.MetadataSet metadata = new Metadata.MetadataSet();
            /// <summary>
            /// Builds a multi-line report: version and mode, then one line per metadata entry, then
            /// one line per component type with its count.
            /// </summary>
            public override string ToString() {
                StringBuilder sb = new StringBuilder();
                sb.Append("--- XBF file - version ").Append(version)
                .Append(" - ").Append(mode).Append(" ---").Append("\n");
                sb.Append("--- Scene has ").Append(metadata.values.Count)
                .Append(" metadata ---").Append("\n");
                foreach (var item in metadata.values) {
                    sb.Append(item.keyword).Append(" ").Append(item.Value).Append("\n");
                }
                sb.Append("--- Scene has ").Append(components.Count)
                .Append(" different component types ---").Append("\n");
                foreach (var item in components) {
                    sb.Append(item.Key).Append(" ").Append(item.Value).Append("\n");
                }
                return sb.ToString();
            }
            public void PrintInfos() {
                Debug.Log(ToString());
            }
        };
        /// <summary>
        /// Always asks for component infos, so the read is widened to the whole file rather than a
        /// single chunk.
        /// </summary>
        public static void PrintSceneInfosFromFile(string file) {
            SceneInfos infos = new SceneInfos();
            if (GetSceneInfosFromFile(file, infos, true)) {
                infos.PrintInfos();
            }
            else {
                Debug.Log("Invalid file");
            }
        }
        public static bool GetSceneInfosFromFile(
            string file, SceneInfos infos,
            bool getComponentsInfos = false,
            int numBytes = 20000000) {
            // Runs the async reader on a thread-pool task and blocks on Result until it completes.
            return Task.Run(async () => await GetSceneInfosFromFileAsync(file, infos, getComponentsInfos, numBytes)).Result;
        }
        public static async Task<bool> GetSceneInfosFromFileAsync(
            string file, SceneInfos infos,
            bool getComponentsInfos = false,
            int numBytes = 20000000) {
            if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file)) {
                // Without components only the version and header are parsed, so one chunk of
                // numBytes is requested. The component list lies after the hierarchy and needs the
                // full file, in as many chunks as it takes.
                int _maxBufferSize = getComponentsInfos ? 100000000 : numBytes; // if we want components infos, no need to batch
                int _maxChunks = getComponentsInfos ? int.MaxValue : 1;
                List<byte[]> data = await SceneSerializer.ReadAllBytesAsync(file, _maxBufferSize, _maxChunks);
                // An empty path or a missing file falls through to false below without reading
                // anything.
                return GetSceneInfosFromBytes(data, infos, getComponentsInfos);
            }
            return false;
        }
        public static async Task<bool> GetSceneInfosFromWebAsync(
            string url, SceneInfos infos, bool getComponentsInfos = false) {
            if (string.IsNullOrEmpty(url)) {
                return false;
            }
            // Requires a WebLoader component in the loaded scene; without one nothing is fetched.
            WebLoader webloader = FindObjectOfType<WebLoader>();
            if (webloader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            if (!await webloader.CheckWebRequestAsync(url)) {
                Debug.Log("Web request failed.");
                return false;
            }
            // Downloaded data arrives as one array and is wrapped in a single-chunk list, so the
            // same byte parser serves both files and downloads.
            List<byte[]> data = new List<byte[]>();
            data.Add(webloader.WebData);
            return GetSceneInfosFromBytes(data, infos, getComponentsInfos);
        }

        private static bool GetSceneInfosFromBytes(
            List<byte[]> src, SceneInfos infos, bool getComponentsInfos = false) {
            // offset is an absolute position across all chunks. fileSize sums the chunk lengths,
            // so an empty list or only zero-length arrays are rejected before any parse.
            long offset = 0;
            long fileSize = 0;
            for (int i = 0; i < src.Count; i++) {
                fileSize += src[i].Length;
            }
            if (fileSize == 0) {
                Debug.LogWarning("Empty data");
                return false;
            }
            // Takes the shared static batch buffer; the finally block gives it back on every exit
            // from the try, including the early version return and exceptions.
            SceneSerializer.EnsureBatchBuffer(0);
            try {
                int batchId = -1;
                long batchOffset = 0;
                // Sets batchBuffer, batchId and batchOffset for position 0; the version float is
                // then read from batchBuffer starting at batchOffset.
                SceneSerializer.ComputeBatchBuffer(src, offset, ref batchId, ref batchOffset,
                    ref SceneSerializer.batchBuffer, 1 + 2 * 1);
                // The deserializer returns the number of bytes consumed, which moves offset to the
                // start of the header.
                offset += xde_types.xde_float.deserialize(
                    SceneSerializer.batchBuffer, ref infos.version, (int)batchOffset);
                // Older formats are refused here, but the version read is still left in infos.
                if (infos.version < 8f) {
                    Debug.LogWarning("Infos are available only for xbf data with version >= 8.0");
                    return false;
                }
                SceneSerializer.Header header = new SceneSerializer.Header();
                // The header is read straight from the chunk list at the absolute offset, and its
                // byte length is added to offset.
                offset += XbfHeaderSerializer.Deserialize(src, ref header, offset);
                infos.mode = header.serializationMode;
                infos.metadata = header.metadata;
                if (getComponentsInfos) {
                    // The hierarchy sits between the header and the component list, so it is
                    // skipped by length rather than parsed.
                    offset += HierarchySerializer.Skip(src, offset);
                    ComponentListSerializer serializer = new ComponentListSerializer();
                    serializer.ComputeInfos(src, offset);
                    infos.components = serializer.Infos;
                }
            }
            catch {
                // Any exception while parsing, such as from truncated or malformed data, becomes a
                // logged false.
                Debug.LogWarning("Unknown issue when reading scene infos");
                return false;
            }
            finally {
                SceneSerializer.ReleaseBatchBuffer();
            }
            return true;
        }
        public static void PrintReplayInfosFromFile(string file) {
            ReplayInfos infos = new ReplayInfos();
            if (GetReplayInfosFromFile(file, infos, true)) {
                infos.PrintInfos();
            }
            else {
                Debug.Log("Invalid file");
            }
        }
        public static bool GetReplayInfosFromFile(
            string file, ReplayInfos infos,
            bool getComponentsInfos = false, bool recomputeHeader = false,
            int numBytes = 20000000) {
            return Task.Run(async () => await GetReplayInfosFromFileAsync(file, infos, getComponentsInfos, recomputeHeader, numBytes)).Result;
        }
        public static async Task<bool> GetReplayInfosFromFileAsync(
            string file, ReplayInfos infos,
            bool getComponentsInfos = false, bool recomputeHeader = false,
            int numBytes = 20000000) {
            if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file)) {
                // Either flag needs data past the header, so both widen the read to the whole
                // file. The bitwise | on bools evaluates both operands and gives the same result
                // as ||.
                int _maxBufferSize = (getComponentsInfos | recomputeHeader) ? 100000000 : numBytes; // if we want components infos, no need to batch
                int _maxChunks = (getComponentsInfos | recomputeHeader) ? int.MaxValue : 1;
                List<byte[]> data = await SceneSerializer.ReadAllBytesAsync(file, _maxBufferSize, _maxChunks);
                bool ok = GetReplayInfosFromBytes(data, infos, getComponentsInfos, recomputeHeader);
                // A header numFrames of -1 triggers a second full read with recomputeHeader forced
                // on. That pass counts frames from the file length and takes the duration from the
                // last frame; components are still gathered only if asked for.
                if (ok && infos.numFrames == -1) {
                    // it can occurs when recording is not finished => recompute all data
                    data = await SceneSerializer.ReadAllBytesAsync(file, 100000000, int.MaxValue);
                    ok  = GetReplayInfosFromBytes(data, infos, getComponentsInfos, true);
                }
                return ok;
            }

            return false;
        }

        public static async Task<bool> GetReplayInfosFromWebAsync(
            string url, ReplayInfos infos, bool getComponentsInfos = false, bool recomputeHeader = false) {
            if (string.IsNullOrEmpty(url)) {
                return false;
            }
            WebLoader webloader = FindObjectOfType<WebLoader>();
            if (webloader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            if (!await webloader.CheckWebRequestAsync(url)) {
                Debug.Log("Web request failed.");
                return false;
            }
            List<byte[]> data = new List<byte[]>();
            data.Add(webloader.WebData);
            return GetReplayInfosFromBytes(data, infos, getComponentsInfos, recomputeHeader);
        }

        /// <summary>
        /// Parses the xrf version and header into infos. On request it also reads the global
        /// component list, a frame count recomputed from the file length, the last frame's
        /// timestamp and the per-target component counts of the first frame.
        /// </summary>
        private static bool GetReplayInfosFromBytes(
            List<byte[]> src, ReplayInfos infos,
            bool getComponentsInfos = false, bool recomputeHeader = false) {
            long offset = 0;
            long fileSize = 0;
            for (int i = 0; i < src.Count; i++) {
                fileSize += src[i].Length;
            }
            if (fileSize == 0) {
                Debug.LogWarning("Empty data");
                return false;
            }
            SceneSerializer.EnsureBatchBuffer(0);
            try {
                int batchId = -1;
                long batchOffset = 0;
                SceneSerializer.ComputeBatchBuffer(src, offset, ref batchId, ref batchOffset,
                    ref SceneSerializer.batchBuffer, 1 + 2 * 1);
                offset += xde_types.xde_float.deserialize(
                    SceneSerializer.batchBuffer, ref infos.version, (int)batchOffset);
                // Replay parsing needs 8.4, a higher floor than the scene reader's 8.0.
                if (infos.version < 8.4f) {
                    Debug.LogWarning("Infos are available only for xrf data with version >= 8.4");
                    return false;
                }
                SceneRecorder.Header header = new SceneRecorder.Header();
                offset += XrfHeaderSerializer.Deserialize(src, ref header, offset);
                // Header values are copied first; the recompute branches below may overwrite
                // numFrames and duration.
                infos.frameSize = header.frameSize;
                infos.numFrames = header.numFrames;
                infos.duration = header.duration;
                infos.metadata = header.metadata;
                // The component list is parsed whenever either flag is set, because the frames
                // start only after it and its length is known only by reading it.
                if (getComponentsInfos | recomputeHeader) {
                    ComponentListSerializer cserializer = new ComponentListSerializer();
                    // Unlike the scene path, ComputeInfos' return value is added here, so offset
                    // lands on the first frame.
                    offset += cserializer.ComputeInfos(src, offset);
                    if (getComponentsInfos) {
                        infos.globalComponents = cserializer.Infos;
                    }
                    if (recomputeHeader) {
                        // Frames fill the rest of the data. With fileSize 10000, offset 1000 and
                        // frameSize 300, (10000 - 1000) / 300 gives 30 frames, and a partial
                        // trailing frame is dropped by integer division. A frameSize of 0 throws,
                        // and the catch turns that into false.
                        infos.numFrames = (int)(Math.Max(0L, fileSize - offset) / (long)header.frameSize);
                    }
                }
                if (recomputeHeader) {
                    // The last frame starts at offset + (numFrames - 1) * frameSize, which is 1000
                    // + 29 * 300 = 9700 in the example above. With zero frames the index is
                    // clamped to 0 and offset itself is used.
                    long lastFrameId = offset + (long)(Mathf.Max(0,infos.numFrames-1))*(long)header.frameSize;
                    SceneRecorder.Frame lastFrame = new SceneRecorder.Frame();
                    // The last frame is read in TIMESTAMP mode, and its timestamp becomes the
                    // replay duration.
                    XrfFrameSerializer.Deserialize(src, lastFrame, lastFrameId, XrfFrameSerializer.DeserializeMode.TIMESTAMP);

                    infos.duration = lastFrame.timestamp;
                }
                // No bytes after the component list means no frames, so per-frame infos stay empty
                // and the call still succeeds.
                if(offset >= fileSize) {
                    return true;
                }
                if (getComponentsInfos) {
                    // INFOS mode is given no frame object. The first frame's per-target counts
                    // come back through the static XrfFrameSerializer.Infos, and its entry count
                    // is the number of targets.
                    XrfFrameSerializer.Deserialize(src, null, offset, XrfFrameSerializer.DeserializeMode.INFOS);
                    infos.frameComponents = XrfFrameSerializer.Infos;
                    infos.numTargets = infos.frameComponents.Count;
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when reading replay infos");
                return false;
            }
            finally {
                SceneSerializer.ReleaseBatchBuffer();
            }
            return true;
        }
        /// <summary>
        /// Result holder filled by GetReplayInfosFromBytes; frameComponents holds one dictionary
        /// per target of the first frame.
        /// </summary>
        public class ReplayInfos {
            public float version;
            /// <summary>
            /// Copied from the header, where -1 triggers a recount in GetReplayInfosFromFileAsync,
            /// or recomputed from the file length.
            /// </summary>
            public int numFrames;
            public int frameSize;
            public float duration;
            public int numTargets;
            public Dictionary<Type, int> globalComponents = new Dictionary<Type, int>();
            public List<Dictionary<Type, int>> frameComponents = new List<Dictionary<Type, int>>();
            public Metadata.MetadataSet metadata = new Metadata.MetadataSet();
            /// <summary>
            /// Reports version, frame count, duration and target count, then metadata, global
            /// component counts and one block per target.
            /// </summary>
            public override string ToString() {
                StringBuilder sb = new StringBuilder();
                sb.Append("--- XRF file - version ").Append(version).Append(" ---").Append("\n");
                sb.Append("--- numFrames ").Append(numFrames)
                        .Append(" - duration ").Append(duration)
                        .Append(" - numTargets ").Append(numTargets).Append("\n");
                sb.Append("--- Replay has ").Append(metadata.values.Count)
                .Append(" metadata ---").Append("\n");
                foreach (var item in metadata.values) {
                    sb.Append(item.keyword).Append(" ").Append(item.Value).Append("\n");
                }
                sb.Append("--- Global data has ").Append(globalComponents.Count)
                .Append(" different component types ---").Append("\n");
                foreach (var item in globalComponents) {
                    sb.Append(item.Key).Append(" ").Append(item.Value).Append("\n");
                }
                for (int targetId = 0; targetId < frameComponents.Count; targetId++) {
                    sb.Append("--- Target ").Append(targetId).Append(" has ")
                    .Append(frameComponents[targetId].Count)
                    .Append(" different component types ---").Append("\n");
                    foreach (var item in frameComponents[targetId]) {
                        sb.Append(item.Key).Append(" ").Append(item.Value).Append("\n");
                    }
                }
                return sb.ToString();
            }
            public void PrintInfos() {
                Debug.Log(ToString());
            }
        };
        /// <summary>
        /// Recounts frames and duration from the body, keeps frameSize and metadata from the stored
        /// header, and writes the result back as a complete new header.
        /// </summary>
        public static bool UpdateReplayHeader(string file) {
            ReplayInfos infos = new ReplayInfos();
            if (!GetReplayInfosFromFile(file, infos, false, true)) {
                return false;
            }
            SceneRecorder.Header newHeader = new SceneRecorder.Header();
            newHeader.frameSize = infos.frameSize;
            newHeader.numFrames = infos.numFrames;
            newHeader.duration = infos.duration;
            newHeader.metadata = infos.metadata;
            return SetReplayHeader(file, newHeader);
        }
        /// <summary>
        /// Replaces the metadata of an xbf file, or merges into it when append is set. The whole
        /// file is read into memory first, because FileMode.Create truncates it before the body is
        /// written back from src.
        /// </summary>
        public static bool SetSceneMetadata(
            string file,
            Metadata.MetadataSet metadata,
            bool append = false) {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) {
                Debug.Log("Invalid file");
                return false;
            }
          
            // The full read (large chunk size, unlimited chunks) keeps every body byte in src.
            List<byte[]> src = SceneSerializer.ReadAllBytes(file, 100000000, int.MaxValue);
            long offset = 0;
            long fileSize = 0;
            for (int i = 0; i < src.Count; i++) {
                fileSize += src[i].Length;
            }
            if (fileSize == 0) {
                Debug.LogWarning("Empty file");
                return false;
            }
            SceneSerializer.EnsureBatchBuffer(0);
            try {
                int batchId = -1;
                long batchOffset = 0;
                SceneSerializer.ComputeBatchBuffer(src, offset, ref batchId, ref batchOffset,
                    ref SceneSerializer.batchBuffer, 1 + 2 * 1);
                float version = 0;
                offset += xde_types.xde_float.deserialize(
                    SceneSerializer.batchBuffer, ref version, (int)batchOffset);
                if (version < 8f) {
                    Debug.LogWarning("Infos are available only for xbf data with version >= 8.0");
                    return false;
                }
                SceneSerializer.Header header = new SceneSerializer.Header();
                offset += XbfHeaderSerializer.Deserialize(src, ref header, offset);
                // With append the given set is merged through AddMetadata; otherwise it replaces
                // the stored metadata outright.
                if (append) {
                    header.metadata.AddMetadata(metadata);
                }
                else {
                    header.metadata = metadata;
                }
                // Finds which chunk, and which position in it, holds the first byte after the old
                // header; the copied body resumes there.
                SceneSerializer.ComputeBatchIds(src, offset, ref batchId, ref batchOffset);
                // batchBuffer is reused from its start as scratch space for the new version and
                // header; from here offset counts the bytes written there.
                offset = 0;
                offset += xde_types.xde_float.serialize(SceneSerializer.batchBuffer, version, (int)offset);
                // The new header may differ in length from the old one; the body is copied after
                // it, so no sizes need to match.
                offset += XbfHeaderSerializer.Serialize(SceneSerializer.batchBuffer, header, (int)offset);
                // FileMode.Create truncates the existing file, which is why src must already hold
                // the full content.
                FileStream file_stream = new FileStream(
                    file, FileMode.Create, FileAccess.Write, FileShare.Write);
                if (file_stream == null) {
                    Debug.LogWarning("Scene Processor could not open file.");
                    return false;
                }
                file_stream.Write(SceneSerializer.batchBuffer, 0, (int)offset);
                // Writes the rest of the chunk in which the old header ended, starting at
                // batchOffset, then every later chunk whole.
                file_stream.Write(src[batchId], (int)batchOffset, src[batchId].Length - (int)batchOffset);
                for (int id = batchId + 1; id < src.Count; id++) {
                    file_stream.Write(src[id], 0, src[id].Length);
                }
                if (file_stream != null) {
                    file_stream.Close();
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when setting scene infos");
                return false;
            }
            finally {
                SceneSerializer.ReleaseBatchBuffer();
            }

            return true;
        }
        /// <summary>
        /// Writes an empty MetadataSet in replace mode.
        /// </summary>
        public static bool ClearSceneMetadata(string file) {
            return SetSceneMetadata(file, new Metadata.MetadataSet(), false);
        }
        public static bool SetReplayMetadata(
            string file,
            Metadata.MetadataSet metadata,
            bool append = false) {
            // Passing no header keeps the stored header and edits only its metadata.
            return SetReplayHeader(file, null, metadata, append);
        }
        public static bool SetReplayHeader(string file, SceneRecorder.Header header) {
            // Passing no metadata writes the given header in place of the stored one.
            return SetReplayHeader(file, header, null, false);
        }
        public static bool ClearReplayMetadata(string file) {
            return SetReplayHeader(file, null, new Metadata.MetadataSet(), false);
        }
        /// <summary>
        /// Shared xrf rewrite. Metadata edits apply to the stored header, but a non-null newHeader
        /// is written instead of it, so the public overloads pass one or the other. The file is
        /// rebuilt as version, header and the unchanged body bytes, the same way as in
        /// SetSceneMetadata.
        /// </summary>
        private static bool SetReplayHeader(
            string file,
            SceneRecorder.Header newHeader,
            Metadata.MetadataSet metadata,
            bool append = false) {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) {
                Debug.Log("Invalid file");
                return false;
            }

            List<byte[]> src = SceneSerializer.ReadAllBytes(file, 100000000, int.MaxValue);
            long offset = 0;
            long fileSize = 0;
            for (int i = 0; i < src.Count; i++) {
                fileSize += src[i].Length;
            }
            if (fileSize == 0) {
                Debug.LogWarning("Empty file");
                return false;
            }
            SceneSerializer.EnsureBatchBuffer(0);
            try {
                int batchId = -1;
                long batchOffset = 0;
                SceneSerializer.ComputeBatchBuffer(src, offset, ref batchId, ref batchOffset,
                    ref SceneSerializer.batchBuffer, 1 + 2 * 1);
                float version = 0;
                offset += xde_types.xde_float.deserialize(
                    SceneSerializer.batchBuffer, ref version, (int)batchOffset);
                if (version < 8.4f) {
                    Debug.LogWarning("Infos are available only for xrf data with version >= 8.4");
                    return false;
                }
                SceneRecorder.Header oldHeader = new SceneRecorder.Header();
                offset += XrfHeaderSerializer.Deserialize(src, ref oldHeader, offset);
                // A null metadata leaves the stored metadata as it is.
                if (metadata != null) {
                    if (append) {
                        oldHeader.metadata.AddMetadata(metadata);
                    }
                    else {
                        oldHeader.metadata = metadata;
                    }
                }
                SceneSerializer.ComputeBatchIds(src, offset, ref batchId, ref batchOffset);
                offset = 0;
                offset += xde_types.xde_float.serialize(SceneSerializer.batchBuffer, version, (int)offset);
                offset += XrfHeaderSerializer.Serialize(
                    SceneSerializer.batchBuffer, (newHeader != null) ? newHeader : oldHeader, (int)offset);
                FileStream file_stream = new FileStream(
                    file, FileMode.Create, FileAccess.Write, FileShare.Write);
                if (file_stream == null) {
                    Debug.LogWarning("Scene Processor could not open file.");
                    return false;
                }
                file_stream.Write(SceneSerializer.batchBuffer, 0, (int)offset);
                file_stream.Write(src[batchId], (int)batchOffset, src[batchId].Length - (int)batchOffset);
                for (int id = batchId + 1; id < src.Count; id++) {
                    file_stream.Write(src[id], 0, src[id].Length);
                }
                if (file_stream != null) {
                    file_stream.Close();
                }
            }
            catch {
                Debug.LogWarning("Unknown issue when setting replay infos");
                return false;
            }
            finally {
                SceneSerializer.ReleaseBatchBuffer();
            }

            return true;
        }
        /// <summary>
        /// Loads both files completely, since the check needs the component lists of both.
        /// </summary>
        public static bool CheckCompatibilityFromFiles(string sceneFile, string replayFile) {
            if (string.IsNullOrEmpty(sceneFile) || !System.IO.File.Exists(sceneFile)) {
                Debug.LogWarning("Scene file is not valid.");
                return false;
            }
            if (string.IsNullOrEmpty(replayFile) || !System.IO.File.Exists(replayFile)) {
                Debug.LogWarning("Replay file is not valid.");
                return false;
            }
            List<byte[]> sceneData = SceneSerializer.ReadAllBytes(sceneFile, 100000000, int.MaxValue);
            List<byte[]> replayData = SceneSerializer.ReadAllBytes(replayFile, 100000000, int.MaxValue);
            return CheckCompatibilityFromBytes(sceneData, replayData);
        }
        public static async Task<bool> CheckCompatibilityFromWebAsync(
            string sceneUrl, string replayUrl) {
            if (string.IsNullOrEmpty(sceneUrl) || string.IsNullOrEmpty(replayUrl)) {
                return false;
            }
            WebLoader webloader = FindObjectOfType<WebLoader>();
            if (webloader == null) {
                Debug.LogWarning("A WebLoader is necessary inside the scene to fetch web files.");
                return false;
            }
            if (!await webloader.CheckWebRequestAsync(sceneUrl)) {
                Debug.Log("Web request failed for scene data.");
                return false;
            }
            // The scene bytes are taken from WebData before the second request is made on the same
            // loader.
            List<byte[]> sceneData = new List<byte[]>();
            sceneData.Add(webloader.WebData);
            if (!await webloader.CheckWebRequestAsync(replayUrl)) {
                Debug.Log("Web request failed for replay data.");
                return false;
            }
            List<byte[]> replayData = new List<byte[]>();
            replayData.Add(webloader.WebData);

            return CheckCompatibilityFromBytes(sceneData, replayData);
        }
        /// <summary>
        /// Compares per-type component counts of the scene with those of the first target in the
        /// first replay frame; types present on only one side are ignored. For example, a type
        /// counted 5 in the scene and 4 in target 0 fails, while a type the scene lacks passes.
        /// </summary>
        private static bool CheckCompatibilityFromBytes(
            List<byte[]> sceneData, List<byte[]> replayData) {
            SceneInfos sceneInfos = new SceneInfos();
            // Both parses request component infos, and any parse failure makes the pair
            // incompatible.
            if (!GetSceneInfosFromBytes(sceneData, sceneInfos, true)) {
                return false;
            }
            ReplayInfos replayInfos = new ReplayInfos();
            if (!GetReplayInfosFromBytes(replayData, replayInfos, true)) {
                return false;
            }
            // Uses the header's frame count: a replay announcing zero frames has nothing to
            // compare and is accepted.
            if (replayInfos.numFrames == 0) {
                return true;
            }
            // Frames announced but no frame component infos read, for example when no bytes follow
            // the global component list, count as incompatible.
            if (replayInfos.frameComponents.Count == 0) {
                return false;
            }
            // Only target 0 is checked; the other targets in frameComponents are not compared.
            foreach (var item in replayInfos.frameComponents[0]) {
                if (sceneInfos.components.ContainsKey(item.Key)
                    && (sceneInfos.components[item.Key] != item.Value)) {
                    Debug.LogWarning("Incoherent component number for type " + item.Key
                        + ": " + sceneInfos.components[item.Key]
                        + " in the scene versus " + item.Value
                        + " in the replay.");
                    return false;
                }
            }
            Debug.Log("Scene and replay are coherent");
            return true;
        }
    }
}
