// XRTwin's own code, missing from the first commit: the metadata of a project's replays
// (RecordController.MetaDataRecord: duration, date, description, activities and notes), kept in
// the replay file's own header metadata through RalmeTor.Studio's SceneProcessor, so it travels
// with the .xrreplay file and SceneRecorder carries it over when it rewrites the file. The
// activities and notes are stored as the bytes ActivityNotesSerializer writes.
using System.Linq;
using RalmeTor.Studio;
using static XRTwin.RecordController;

namespace XRTwin
{
    public partial class XRTwinProjectManager
    {
        private const string REPLAY_DURATION = "XRTwin_Replay_Duration";
        private const string REPLAY_DATE = "XRTwin_Replay_LastModifiedTime";
        private const string REPLAY_DESCRIPTION = "XRTwin_Replay_Description";
        private const string REPLAY_NOTES = "XRTwin_Activities_Notes";

        /// <summary>Replaces the replay's XRTwin metadata, keeping the other keywords of its header.</summary>
        public bool WriteElementRecordMeta(string p_replayPath, MetaDataRecord p_meta)
        {
            var l_infos = new SceneProcessor.ReplayInfos();
            if (!SceneProcessor.GetReplayInfosFromFile(p_replayPath, l_infos))
                return false;
            RecordActivityNotes l_notes = p_meta.recordActivityNotes ?? new RecordActivityNotes();
            var l_bytes = new byte[ActivityNotesSerializer.Size(l_notes)];
            ActivityNotesSerializer.Serialize(l_bytes, l_notes, 0);
            Metadata.MetadataSet l_set = l_infos.metadata;
            Set(l_set, REPLAY_DURATION, p_meta.duration ?? string.Empty, Metadata.KeywordType.String);
            Set(l_set, REPLAY_DATE, p_meta.lastModifiedTime ?? string.Empty, Metadata.KeywordType.String);
            Set(l_set, REPLAY_DESCRIPTION, p_meta.description ?? string.Empty, Metadata.KeywordType.String);
            Set(l_set, REPLAY_NOTES, l_bytes, Metadata.KeywordType.ByteArray);
            return SceneProcessor.SetReplayMetadata(p_replayPath, l_set);
        }

        /// <summary>False when the file is no replay or holds no XRTwin metadata.</summary>
        public bool ReadReplayMeta(string p_replayPath, out MetaDataRecord p_meta)
        {
            p_meta = default;
            var l_infos = new SceneProcessor.ReplayInfos();
            if (!SceneProcessor.GetReplayInfosFromFile(p_replayPath, l_infos))
                return false;
            Metadata.MetadataValue l_duration = Find(l_infos.metadata, REPLAY_DURATION);
            if (l_duration == null)
                return false;
            var l_notes = new RecordActivityNotes();
            if (Find(l_infos.metadata, REPLAY_NOTES)?.value is byte[] l_bytes && l_bytes.Length > 0)
                ActivityNotesSerializer.Deserialize(l_bytes, l_notes, 0);
            p_meta = new MetaDataRecord
            {
                duration = l_duration.value as string,
                lastModifiedTime = Find(l_infos.metadata, REPLAY_DATE)?.value as string,
                description = Find(l_infos.metadata, REPLAY_DESCRIPTION)?.value as string,
                recordActivityNotes = l_notes
            };
            return true;
        }

        /// <summary>True when the replay was recorded on the project's current scene structure (same components).</summary>
        public bool CheckReplayCompatibility(string p_projectId, string p_replayPath)
        {
            return TryGetProjectInstance(p_projectId, out XRTwinProject l_project)
                && SceneProcessor.CheckCompatibilityFromFiles(l_project.ScenePath, p_replayPath);
        }

        private static Metadata.MetadataValue Find(Metadata.MetadataSet p_set, string p_keyword)
        {
            return p_set.values.FirstOrDefault(p_value => p_value.keyword == p_keyword);
        }

        private static void Set(Metadata.MetadataSet p_set, string p_keyword, object p_value, Metadata.KeywordType p_type)
        {
            Metadata.MetadataValue l_value = Find(p_set, p_keyword);
            if (l_value == null)
                p_set.values.Add(l_value = new Metadata.MetadataValue { keyword = p_keyword, type = p_type });
            l_value.value = p_value;
        }
    }
}
