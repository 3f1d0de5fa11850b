// XRTwin's own code, missing from the first commit: a note placed on a replay's timeline, kept
// with the activities in RecordActivityNotes and written by ActivityNotesSerializer (sample,
// note type as an int, description).
namespace XRTwin
{
    public class RecordNote : IRecordTimed
    {
        public int startSample { get; }
        public int noteTypeInt { get; }
        public string description { get; }

        public RecordNote(int p_startSample, int p_noteTypeInt, string p_description)
        {
            startSample = p_startSample;
            noteTypeInt = p_noteTypeInt;
            description = p_description;
        }

        public override string ToString() => string.Format("{0} {1} {2}", startSample, noteTypeInt, description);
    }
}
