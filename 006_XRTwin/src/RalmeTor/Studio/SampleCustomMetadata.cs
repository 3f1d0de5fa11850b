/*
 * Describes a sample set of per-replay metadata, writes it into a replay file and reads it back.
 * GenerateAndApplyMetadata fills a SampleReplayMetadata with fixed values, adds each field to a
 * MetadataSet under a string key, packs the activity list into bytes with
 * SampleActivitiesSerializer and hands the set to SceneProcessor.SetReplayMetadata. ReadMetadata
 * loads the set from the file, casts each value found back into a fresh SampleReplayMetadata and
 * unpacks the activity bytes. Both methods must use the keys declared in MetadataInfos, and Size,
 * Serialize and Deserialize must walk the same fields in the same order.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using UnityEngine;

namespace RalmeTor.Studio
{


  public class SampleCustomMetadata : MetadataManager.CustomMetadata
  {
    public class SampleReplayMetadata
    {

      // Create new metadata attributes here
      public string userName = "User";
      public bool isRightHanded = true;
      public int userAge = 30;
      public double userHeight = 1.7;
      /// <summary>
      /// Starts empty rather than null so ToString can loop over it when no keypoints were set or
      /// read.
      /// </summary>
      public double[] replayKeypoints = new double[0];
      public SampleActivities replayActivities = new SampleActivities();

      /// <summary>
      /// Sets the same fixed values on every call; the activity list is cleared first so repeated
      /// calls do not pile up activities.
      /// </summary>
      public void GenerateRandomMetadata()
      {
        userName = "Jordan";
        isRightHanded = true;
        userAge = 54;
        userHeight = 1.78;
        replayKeypoints = new double[] { 0.3, 5.2, 10.4, 54.9, 86.1 };

        replayActivities.activities.Clear();
        replayActivities.activities.Add(new SampleActivity(0, 51.5, "vissage", Color.green));
        replayActivities.activities.Add(new SampleActivity(52.8, 102.7, "collage", Color.blue));
      }
      /// <summary>
      /// Gives one line of name, handedness, age and height, one line of space-separated keypoints
      /// with a trailing space, then one line per activity; with the generated values the first
      /// line is "Jordan True 54 1.78", with numbers formatted in the current culture.
      /// </summary>
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        sb.Append(userName).Append(" ")
          .Append(isRightHanded).Append(" ")
          .Append(userAge).Append(" ")
          .Append(userHeight).Append("\n");

        for (int i = 0; i < replayKeypoints.Length; ++i) { sb.Append(replayKeypoints[i]).Append(" "); }

        sb.Append("\n");
        for (int i = 0; i < replayActivities.activities.Count; ++i)
        {
          sb.Append(replayActivities.activities[i].ToString()).Append("\n");
        }

        return sb.ToString();
      }

    }

    public class SampleActivity
    {
      public double startTime;
      public double endTime;
      public string description = "";
      public Color color = Color.red;

      public SampleActivity() {}
      public SampleActivity(double s, double e, string d, Color c)
      {
        startTime = s;
        endTime = e;
        description = d;
        color = c;
      }

      /// <summary>
      /// Fields are separated by single spaces, e.g. "0 51.5 vissage" followed by the color's own
      /// text.
      /// </summary>
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        sb.Append(startTime).Append(" ")
          .Append(endTime).Append(" ")
          .Append(description).Append(" ")
          .Append(color);
        return sb.ToString();
      }
    }

    public class SampleActivities
    {
      public System.Collections.Generic.List<SampleActivity> activities = new System.Collections.Generic.List<SampleActivity>();
    }

    #region Serializers

    /// <summary>
    /// Serializes the activity list by doing a super simple message pack of the array
    /// </summary>
    public class SampleActivitiesSerializer
    {
      /// <summary>
      /// Written as the first element after the list header; Deserialize reads it back and accepts
      /// only 0.
      /// </summary>
      private static int version = 0;

			/// <summary>
			/// Once you have defined your Message Pack and created your serializers, you have to check that you properly
			/// serialize all fields which are needed by your own solution.
			///
			/// These serializers are a template that defines all fields that our own application needs
			///
			/// </summary>

      public static int Size(SampleActivities value)
      {
        // Adds up the bytes Serialize will write: header, version, count and each activity. With
        // the two generated activities the header announces 2 + 2 = 4 elements: version, count and
        // two four-element activity arrays.
        int size = 0;
				// Store array of size 2 + count     version + activity_count + activities
        int count = value.activities.Count;

        size += xsm.serialization.msgpack.xsm_headers.headerSize3(2 + count);
        size += xde_types.xde_int.size(ref version);                        // version
        size += xde_types.xde_int.size(ref count);

        for (int i = 0; i < count; ++i)
        {
          // Overload resolution picks the SampleActivity overload, so each element is measured
          // with its own array header.
          size += SampleCustomMetadata.SampleActivitiesSerializer.Size(value.activities[i]);
        }

        return size;
      }

      public static int Size(SampleActivity value)
      {
        int size = 0;
        size += xsm.serialization.msgpack.xsm_headers.headerSize3(4);       // store array of size 4        startTime + endTime + description + color
        size += xde_types.xde_double.size(ref value.startTime);
        size += xde_types.xde_double.size(ref value.endTime);
        size += xde_types.xde_string.size(ref value.description);
        size += SerializerV8.ColorSerializer.Size(value.color);
        return size;
      }


      /// <summary>
      /// Writes at offset into a buffer the caller sized with Size and returns the bytes written,
      /// which is how nested calls advance offset.
      /// </summary>
      public static int Serialize(byte[] dest, SampleActivities value, int offset)
      {
        int origin = offset;

				// Store array of size 2 + count     version + activity_count + activities
        int count = value.activities.Count;
        //// Save array of size n
        offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2 + count, offset);

        // Save version
        offset += xde_types.xde_int.serialize(dest, version, offset);
        offset += xde_types.xde_int.serialize(dest, count, offset);


        for (int i = 0; i < count; ++i)
        {
          offset += SampleCustomMetadata.SampleActivitiesSerializer.Serialize(dest, value.activities[i], offset);
        }
        return offset - origin;
      }

      public static int Serialize(byte[] dest, SampleActivity value, int offset)
      {
        int origin = offset;

        // Save array of size 4
        offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 4, offset);

        offset += xde_types.xde_double.serialize(dest, value.startTime, offset);
        offset += xde_types.xde_double.serialize(dest, value.endTime, offset);
        offset += xde_types.xde_string.serialize(dest, value.description, offset);
        offset += SerializerV8.ColorSerializer.Serialize(dest, value.color, offset);

        return offset - origin;
      }



      /// <summary>
      /// Reads the list header, whose element count is not used, then the version. An unsupported
      /// version is logged, only the header and version bytes are counted, and value is left
      /// unchanged.
      /// </summary>
      public static int Deserialize(byte[] src, SampleActivities value, int offset)
      {
        int origin = offset;
        int size = 0;
        offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);
        int version = -1;
        offset += xde_types.xde_int.deserialize(src, ref version, offset);

        if (version == 0) offset += DeserializeV0(src, value, offset);
        else Debug.LogError("Cannot deserialize SampleActivities : version " + version + " not supported");

        return offset - origin;
      }
      static int DeserializeV0(byte[] src, SampleActivities value, int offset)
      {
        int origin = offset;

        int count = 0;
        offset += xde_types.xde_int.deserialize(src, ref count, offset);

        // Clearing first makes deserializing into an object that already holds activities replace
        // them rather than append.
        value.activities.Clear();
        for (int i = 0; i < count; ++i)
        {
          SampleActivity elem = new SampleActivity();
          offset += Deserialize(src, elem, offset);
          value.activities.Add(elem);
        }

        return offset - origin;
      }



      /// <summary>
      /// Reads the four fields in the order Serialize wrote them; the element count in the header
      /// is read but not checked.
      /// </summary>
      static int Deserialize(byte[] src, SampleActivity value, int offset)
      {
        int origin = offset;
        int size = 0;
        // Size
        offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

        // Content
        offset += xde_types.xde_double.deserialize(src, ref value.startTime, offset);
        offset += xde_types.xde_double.deserialize(src, ref value.endTime, offset);
        offset += xde_types.xde_string.deserialize(src, ref value.description, offset);
        offset += SerializerV8.ColorSerializer.Deserialize(src, ref value.color, offset);

        return offset - origin;
      }
    }

    #endregion

    /// <summary>
    /// Built anew on every read; Add throws on a repeated key, so each key appears once. Activities
    /// are declared as a byte array because they are stored as the bytes SampleActivitiesSerializer
    /// produces.
    /// </summary>
    public override System.Collections.Generic.Dictionary<string, Metadata.MetadataInfo> MetadataInfos
    {
      get
      {
        System.Collections.Generic.Dictionary<string, Metadata.MetadataInfo> metadataInfos = new System.Collections.Generic.Dictionary<string, Metadata.MetadataInfo>( );
        // Create new metadata attributes here

        // Define all the custom metadata
        metadataInfos.Add("Sample_User_Name", new Metadata.MetadataInfo(true, Metadata.KeywordType.String));
        metadataInfos.Add("Sample_User_RightHanded", new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool));
        metadataInfos.Add("Sample_User_Age", new Metadata.MetadataInfo(true, Metadata.KeywordType.Int));
        metadataInfos.Add("Sample_User_Height", new Metadata.MetadataInfo(true, Metadata.KeywordType.Double));
        metadataInfos.Add("Sample_Replay_Keypoints", new Metadata.MetadataInfo(true, Metadata.KeywordType.DoubleArray));
        metadataInfos.Add("Sample_Activities", new Metadata.MetadataInfo(true, Metadata.KeywordType.ByteArray));

        return metadataInfos;
      }

    }

    public void GenerateAndApplyMetadata(string replayFile)
    {
      SampleReplayMetadata replayMetadata = new SampleReplayMetadata( );
      replayMetadata.GenerateRandomMetadata();

      Metadata.MetadataSet metadataSet = new Metadata.MetadataSet();
      metadataSet.AddMetadata(replayMetadata.userName, "Sample_User_Name");
      metadataSet.AddMetadata(replayMetadata.isRightHanded, "Sample_User_RightHanded");
      metadataSet.AddMetadata(replayMetadata.userAge, "Sample_User_Age");
      metadataSet.AddMetadata(replayMetadata.userHeight, "Sample_User_Height");
      metadataSet.AddMetadata(replayMetadata.replayKeypoints, "Sample_Replay_Keypoints");
      // The buffer is sized exactly by Size and filled from offset 0, so if Size and Serialize
      // counted different fields, Serialize would write past the end or leave unused bytes.
      byte[] acts = new byte[SampleActivitiesSerializer.Size(replayMetadata.replayActivities)];
      SampleActivitiesSerializer.Serialize(acts, replayMetadata.replayActivities, 0);
      metadataSet.AddMetadata(acts, "Sample_Activities");

      // This is the function which writes in json file all the metadata
      SceneProcessor.SetReplayMetadata(replayFile, metadataSet, true);
      Debug.Log($"Apply metadata completed");
    }

    public void ReadMetadata(string replayFile)
    {
      // GetReplayInfosFromFile fills replayInfos, including its metadata set, from the replay
      // file; the set is read only after this call.
      SceneProcessor.ReplayInfos replayInfos = new SceneProcessor.ReplayInfos();
			// This step is crucial to fill in the metadata object
      SceneProcessor.GetReplayInfosFromFile(replayFile, replayInfos, false, false, 20000000);
      Metadata.MetadataSet metadataSet = replayInfos.metadata;

      SampleReplayMetadata sampleReplayMetadata= new SampleReplayMetadata();

      object userName = metadataSet.GetMetadata("Sample_User_Name");
      object rightHanded = metadataSet.GetMetadata("Sample_User_RightHanded");
      object userAge = metadataSet.GetMetadata("Sample_User_Age");
      object userHeight = metadataSet.GetMetadata("Sample_User_Height");
      object replayKeypoints = metadataSet.GetMetadata("Sample_Replay_Keypoints");
      object activities = metadataSet.GetMetadata("Sample_Activities");

      // A key that is not found keeps the SampleReplayMetadata default, e.g. userAge stays 30. The
      // casts expect the types declared in MetadataInfos; a value of another type throws
      // InvalidCastException.
      if (userName != null) { sampleReplayMetadata.userName = (string)userName; }
      if (rightHanded != null) { sampleReplayMetadata.isRightHanded = (bool)rightHanded; }
      if (userAge != null) { sampleReplayMetadata.userAge = (int)userAge; }
      if (userHeight != null) { sampleReplayMetadata.userHeight = (double)userHeight; }
      if (replayKeypoints != null) { sampleReplayMetadata.replayKeypoints = (double[])replayKeypoints; }
      // Deserialize fills the existing replayActivities list in place, replacing its default empty
      // content.
      if (activities != null) { SampleActivitiesSerializer.Deserialize((byte[])activities, sampleReplayMetadata.replayActivities, 0); }

      Debug.Log($"Read metadata completed");
      // Printed through the ToString override, one field group per line.
      Debug.Log($"{sampleReplayMetadata}");

    }

  }


}
