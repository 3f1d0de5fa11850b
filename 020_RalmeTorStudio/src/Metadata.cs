/*
 * Stores keyword-tagged values on a Unity component and converts each value to and from a
 * semicolon-delimited text form chosen by its KeywordType. MetadataSet keeps an ordered list of
 * MetadataValue entries and finds entries by a linear scan with ordinal string equality, so the
 * Get and Set accessors act on the first matching entry. On insertion, MetadataSet asks
 * MetadataManager for the keyword's type and uniqueness. A unique keyword overwrites its first
 * existing entry; otherwise a new entry is appended. MetadataValue.Value and SetValue dispatch on
 * the stored type to the static converter pairs at the end of the class, and the float and double
 * converters use the shared invariant number format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.Globalization;
using cysario.unity.math;
using cysario.unity.utils;

namespace RalmeTor.Studio
{

    /// <summary>
    /// A component that holds a metadata container for the current xde_entity.
    /// </summary>
   
    public class Metadata : MonoBehaviour
    {
        /// <summary>
        /// Describes how a keyword is stored: the value type to convert with, and whether a set
        /// keeps one entry per keyword. The constructor overwrites the true default of isUnique
        /// with its argument.
        /// </summary>
        [Serializable]
        public class MetadataInfo
        {
            public KeywordType type;
            public bool isUnique = true;

            public MetadataInfo(bool unique, KeywordType kt)
            {
                isUnique = unique;
                type = kt;
            }
        }
      
        //metadata keyword type definition
        public enum KeywordType {
            /// <summary>
            /// The member chosen here decides which converter pair Value and SetValue call. The
            /// boxed value must have exactly the matching runtime type, since the getter unboxes or
            /// casts it directly.
            /// </summary>
            String,// String value
            Bool,// Bool value
            Int,// Int value
            Float,// Float value
            Double,// Double value
            Vector3,// UnityEngine.Vector3 value
            Displacement,// Xde.Unity.Math.Displacement value
            Matrix3,// Xde.Unity.Utils.Matrix3 value
            /// <summary>
            /// Stored as six upper-triangle entries rather than nine, as Matrix3sToString writes
            /// them.
            /// </summary>
            Matrix3s,
			StringArray,// Array of string values
            BoolArray,// Array of Bool values
            IntArray,// Array of Int values
            DoubleArray,// Array of Double values
            ByteArray}; // Array of bytes.
        /// <summary>
        /// A single invariant format shared by every converter, so floats and doubles use '.' as
        /// the decimal separator on any machine culture. For example, 2.5f is written "2.5", never
        /// "2,5", which would clash with nothing here but would not parse back under the invariant
        /// format.
        /// </summary>
        static NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        //Serializable array of metadata values
        [Serializable]
        public class MetadataValue
        {
            //keyword
            public string keyword;
            //value
            public object value;
            //value type
            public KeywordType type;

            //Get metadata value
            public string Value { 
                // Converts the boxed value to text according to type. String, Bool and Int use
                // plain ToString, so a Bool reads "True" or "False", which bool.Parse in SetValue
                // accepts back. An unboxing cast such as (float)value throws InvalidCastException
                // if the object is, say, a boxed double under type Float. A null value throws
                // NullReferenceException in the ToString branches.
                get {
                    switch (type)
                    {
                            case KeywordType.String:
                                return value.ToString();
                            case KeywordType.Bool:
                                return value.ToString();
							case KeywordType.Int:
								return value.ToString();
							case KeywordType.Float:
								return ((float)value).ToString(numberFormat);
							case KeywordType.Double:
								return ((double)value).ToString(numberFormat);
							case KeywordType.Vector3:
                                return Vector3ToString((Vector3)value);
                            case KeywordType.Displacement:
                                return DisplacementToString((Displacement)value);
                            case KeywordType.Matrix3:
                                return Matrix3ToString((Matrix3)value);
                            case KeywordType.Matrix3s:
                                return Matrix3sToString((Matrix3s)value);
                            case KeywordType.StringArray:
                                return StringArrayToString((string[])value);
                            case KeywordType.BoolArray:
                                return BoolArrayToString((bool[])value);
                            case KeywordType.IntArray:
                                return IntArrayToString((int[])value);
                            case KeywordType.DoubleArray:
                                return DoubleArrayToString((double[])value);
                            case KeywordType.ByteArray:
                                return ByteArrayToString((byte[])value);
							// Reached only for a type value outside the declared members, such as
							// an integer cast to KeywordType; the object's own ToString is used.
							default:
								return value.ToString();
						}
                }
            }

            //Set metadata value based on its keyword type
            public void SetValue(string val)
            {
                // Parses text into a boxed object of the type this entry already holds; the type
                // field itself is never changed here. Parse failures propagate to the caller: the
                // bool, int, float and double parsers throw FormatException on malformed text, and
                // the structured converters throw IndexOutOfRangeException when given too few
                // ';'-separated tokens.
                switch (type)
                {
                    case KeywordType.String:
                        value = val;
                        break;
                    case KeywordType.Bool:
                        value = bool.Parse(val);
                        break;
					case KeywordType.Int:
						value =int.Parse(val);
						break;
					case KeywordType.Float:
						value = float.Parse(val, numberFormat);
						break;
					case KeywordType.Double:
						value = double.Parse(val, numberFormat);
						break;
					case KeywordType.Vector3:
                        value = StringToVector3(val);
                        break;
                    case KeywordType.Displacement:
                        value = StringToDisplacement(val);
                        break;
                    case KeywordType.Matrix3:
                        value = StringToMatrix3(val);
                        break;
                    case KeywordType.Matrix3s:
                        value = StringToMatrix3s(val);
                        break;
                    case KeywordType.StringArray:
                        value = StringToStringArray(val);
                        break;
                    case KeywordType.BoolArray:
                        value = StringToBoolArray(val);
                        break;
                    case KeywordType.IntArray:
                        value = StringToIntArray(val);
                        break;
                    case KeywordType.DoubleArray:
                        value = StringToDoubleArray(val);
                        break;
                    case KeywordType.ByteArray:
                        value = StringToByteArray(val);
                        break;
                    // Unknown type values keep the raw string unchanged.
                    default:
                        value = val;
                        break;
                }
            }
        }
        /// <summary>
        /// Ordered, serializable list of keyword/value entries. Duplicate keywords arise only for
        /// keywords MetadataManager reports as not unique, or when the public values list is edited
        /// directly.
        /// </summary>
        [Serializable]
        public class MetadataSet
        {
            // Add a new metadata object to the List<MetadataValues>. Based on the keyword, this function will contrain the metadata to one (behavior gien by unique member of metadataInfo) tupple per keyword.
            public void AddMetadata(object input, string keyword)
            {
                // Type and uniqueness come from MetadataManager for the keyword, not from the
                // input object. The caller must therefore pass an object whose runtime type
                // matches that type, or Value will throw on a later read.
                KeywordType keywordType = MetadataManager.GetMetadataType(keyword);
                bool isUnique = MetadataManager.IsMetadataUnique(keyword);

                AddMetadata(input, keyword, keywordType, isUnique);
            }

            //Add a new metadata object to the List<MetadataValues>. Based on the keyword, this function will contrain the metadata to one (behavior gien by unique member of metadataInfo) tupple per keyword.
            void AddMetadata(object input, string keyword, KeywordType keywordType, bool isUnique)
            {
                // The if guards only the for loop. For a unique keyword, the first existing entry
                // gets the new value and the method returns, keeping that entry's stored type. If
                // no entry exists, or the keyword is not unique, control falls through and a new
                // entry is appended. For example, adding value 1 under keyword "a" twice leaves
                // one entry if "a" is unique, and two entries otherwise.
                if (isUnique)
                    for (int i = 0; i < values.Count; i++)
                    {
                        if (values[i].keyword.Equals(keyword))
                        {
                            values[i].value = input;
                            return;
                        }
                    }
                    MetadataValue md = new MetadataValue();
                    md.keyword = keyword;
                    md.value = input;
                    md.type = keywordType;
                    values.Add(md);
            }
            //Add a new metadata object to the List<MetadataValues>. Based on the keyword, this function will contrain the metadata to one (behavior gien by metadataInfo) tupple per keyword
            public void AddMetadata(MetadataValue data)
            {
                // Only the value and keyword are passed on; data.type is ignored and is read again
                // from MetadataManager for the keyword.
                AddMetadata(data.value, data.keyword);
            }
            //Add a new metadata object to the List<MetadataValues>. Based on the keyword, this function will contrain the metadata to one (behavior gien by metadataInfo) tupple per keyword
            public void AddMetadata(MetadataSet dataSet)
            {
                // Entries are merged one by one in source order, so for a unique keyword a later
                // duplicate in dataSet overwrites an earlier one.
                foreach (MetadataValue data in dataSet.values)
                {
                    AddMetadata(data);
                }
            }
            //Remove a tupple describes by the keyword string
            public bool RemoveMetadata(string keyword)
            {
                // Scans backwards and stops at the first hit, so only the last entry with this
                // keyword is removed. Returns false when nothing matches.
                for (int i = values.Count - 1; i >= 0; i--)
                {
                    if (values[i].keyword.Equals(keyword))
                    {
                        values.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }
            //Remove a tupple describes by the keyword string. If the tupple is a part of a list the whole list is removed
            public bool RemoveMetadataList(string keyword)
            {
                bool ret = false;
                // Iterating from the end keeps the indices of unvisited entries valid while
                // RemoveAt shifts later entries down, so every matching entry is removed.
                for (int i = values.Count - 1; i >= 0; i--)
                {
                    if (values[i].keyword.Equals(keyword))
                    {
                        values.RemoveAt(i);
                        ret = true;
                    }
                }
                return ret;
            }
            //Remove a tupple from the List<MetadataValues> described by its index
            public bool RemoveMetadata(int valueId)
            {
                // Out-of-range indices, including negative ones, return false instead of throwing.
                bool ok = (valueId >= 0) && (valueId < values.Count);
                if (ok) values.RemoveAt(valueId);
                return ok;
            }
            //Get the string of metadata value described by the keyword. Unique tupple is expected. First value to the list <MetadataValues> is returned
            public string GetMetadataValue(string keyword)
            {
                // Returns the text of the first match, or null when the keyword is absent. Callers
                // tell a missing keyword from an empty string value by the null.
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword)) return values[i].Value;
                }
                return null;
            }
            //Get the metadata value described by the keyword. Unique tupple is expected. First value to the list <MetadataValues> is returned
            public object GetMetadata(string keyword)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword)) return values[i].value;
                }
                return null;
            }
            //Set the metadata tupple described by the keyword. Unique tupple is expected. First value to the list <MetadataValues> is set
            public void SetMetadataValue(string keyword, string value)
            {
                // Parses through MetadataValue.SetValue using the entry's stored type. If the
                // keyword is absent, nothing is added and nothing is reported.
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword))
                    {
                        values[i].SetValue(value);
                        return;
                    }
                }
            }
            /// <summary>
            /// Assigns the raw object to the first match without checking it against the entry's
            /// type, so a mismatched object makes Value throw later. Absent keywords are ignored.
            /// </summary>
            public void SetMetadata(string keyword, object value)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword))
                    {
                        values[i].value = value;
                        return;
                    }
                }
            }
            //Get the list of metadata value described by the keyword. All tupples are resturned
            public List<object> GetMetadataList(string keyword)
            {
                // Collects every match's value in list order. An absent keyword yields an empty
                // list, never null.
                List<object> result = new List<object>();
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword))
                        result.Add(values[i].value);
                }
                return result;
            }
            //Get the list of metadata value described by the keyword. All tupples are resturned
            public List<string> GetMetadataListValues(string keyword)
            {
                // Each match is converted through Value, so a single entry whose runtime type does
                // not match its type makes the whole call throw.
                List<string> result = new List<string>();
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword))
                        result.Add(values[i].Value);
                }
                return result;
            }
            //Check wheter the metadata container has a value with the requested keyword
            public bool HasMetadata(string keyword)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].keyword.Equals(keyword))  return true;
                }
                return false;
            }

            /// <summary>
            /// Builds a new set holding the entries that MetadataManager does not classify as
            /// basic; the out descriptor is discarded. Entries are re-added through the public
            /// AddMetadata, so their types and uniqueness are looked up again. Unique keywords
            /// collapse to one entry in the result, holding the last value seen.
            /// </summary>
            public MetadataSet GetUnbasicMetadata()
            {
                MetadataSet m = new MetadataSet();

                foreach (MetadataValue val in values)
                {
                    MetadataManager.BasicKeyword b;
                    if (!MetadataManager.IsMetadataBasic(val.keyword, out b))
                    { m.AddMetadata(val.value, val.keyword); }
                }
                return m;
            }
            //list of metadata Values
            public List<MetadataValue> values = new List<MetadataValue>();

            
        }

        /// <summary>
        /// Writes x;y;z with invariant formatting and no trailing delimiter. For example, (1, 2.5,
        /// -3) gives "1;2.5;-3", which StringToVector3 reads back.
        /// </summary>
        static string Vector3ToString(Vector3 v)
        {
            string delim = ";";
            StringBuilder sb = new StringBuilder();
            sb.Append(v.x.ToString(numberFormat)).Append(delim);
            sb.Append(v.y.ToString(numberFormat)).Append(delim);
            sb.Append(v.z.ToString(numberFormat));
            return sb.ToString();
        }
        /// <summary>
        /// Writes seven fields: position x,y,z then rotation x,y,z,w. This is the same order as the
        /// Displacement constructor arguments used by StringToDisplacement.
        /// </summary>
        static string DisplacementToString(Displacement disp)
        {
            string delim = ";";
            StringBuilder sb = new StringBuilder();
            sb.Append(disp.position.x.ToString(numberFormat)).Append(delim);
            sb.Append(disp.position.y.ToString(numberFormat)).Append(delim);
            sb.Append(disp.position.z.ToString(numberFormat)).Append(delim);
            sb.Append(disp.rotation.x.ToString(numberFormat)).Append(delim);
            sb.Append(disp.rotation.y.ToString(numberFormat)).Append(delim);
            sb.Append(disp.rotation.z.ToString(numberFormat)).Append(delim);
            sb.Append(disp.rotation.w.ToString(numberFormat));
            return sb.ToString();

        }
        /// <summary>
        /// Writes nine entries in row-major order, m11 to m33, matching token indices 0 to 8 in
        /// StringToMatrix3.
        /// </summary>
        static string Matrix3ToString(Matrix3 m)
        {
            string delim = ";";
            StringBuilder sb = new StringBuilder();
            sb.Append(m.m11.ToString(numberFormat)).Append(delim);
            sb.Append(m.m12.ToString(numberFormat)).Append(delim);
            sb.Append(m.m13.ToString(numberFormat)).Append(delim);

            sb.Append(m.m21.ToString(numberFormat)).Append(delim);
            sb.Append(m.m22.ToString(numberFormat)).Append(delim);
            sb.Append(m.m23.ToString(numberFormat)).Append(delim);

            sb.Append(m.m31.ToString(numberFormat)).Append(delim);
            sb.Append(m.m32.ToString(numberFormat)).Append(delim);
            sb.Append(m.m33.ToString(numberFormat));
            return sb.ToString();
        }
        /// <summary>
        /// Writes only the six upper-triangle entries, m11;m12;m13;m22;m23;m33, as StringToMatrix3s
        /// reads them.
        /// </summary>
        static string Matrix3sToString(Matrix3s m)
        {
            string delim = ";";
            StringBuilder sb = new StringBuilder();
            sb.Append(m.m11.ToString(numberFormat)).Append(delim);
            sb.Append(m.m12.ToString(numberFormat)).Append(delim);
            sb.Append(m.m13.ToString(numberFormat)).Append(delim);

            sb.Append(m.m22.ToString(numberFormat)).Append(delim);

            sb.Append(m.m23.ToString(numberFormat)).Append(delim);

            sb.Append(m.m33.ToString(numberFormat));
            return sb.ToString();
        }

        /// <summary>
        /// Joins elements with dataDelim and no trailing delimiter; an empty array gives an empty
        /// string. Elements must not contain the delimiter, or StringToStringArray will split them
        /// into more elements.
        /// </summary>
        static string StringArrayToString(string[] tab, char dataDelim = ';')
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tab.Length - 1; i++)
            {
                sb.Append(tab[i]).Append(dataDelim);
            }
            if (tab.Length != 0) sb.Append(tab[tab.Length - 1]);

            return sb.ToString();
        }
        /// <summary>
        /// bool.ToString yields "True" or "False", so {true, false} gives "True;False".
        /// </summary>
        static string BoolArrayToString(bool[] tab)
        {
            string dat_delim = ";";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tab.Length - 1; i++)
            {
                sb.Append(tab[i]).Append(dat_delim);
            }
            if (tab.Length != 0) sb.Append(tab[tab.Length - 1]);
            return sb.ToString();
        }
        static string IntArrayToString(int[] tab)
        {
            string dat_delim = ";";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tab.Length - 1; i++)
            {
                sb.Append(tab[i].ToString()).Append(dat_delim);
            }
            if (tab.Length != 0) sb.Append(tab[tab.Length - 1].ToString());
            return sb.ToString();
        }
        /// <summary>
        /// The invariant format keeps '.' as the decimal separator, so a value such as 0.5 never
        /// produces a ',' that could be confused with separators. For example, {1.5, -2} gives
        /// "1.5;-2".
        /// </summary>
        static string DoubleArrayToString(double[] tab)
        {
            string dat_delim = ";";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tab.Length - 1; i++)
            {
                sb.Append(tab[i].ToString(numberFormat)).Append(dat_delim);
            }
            if (tab.Length != 0) sb.Append(tab[tab.Length - 1].ToString(numberFormat));
            return sb.ToString();
        }
        static string ByteArrayToString(byte[] tab)
        {
            return "";
        }
        /// <summary>
        /// Reads the first three tokens. Extra tokens are ignored, and fewer than three throw
        /// IndexOutOfRangeException.
        /// </summary>
        static Vector3 StringToVector3(string data)
        {
            string[] datTokens = data.Split(';');
            float floatX = float.Parse(datTokens[0], numberFormat);
            float floatY = float.Parse(datTokens[1], numberFormat);
            float floatZ = float.Parse(datTokens[2], numberFormat);
            return new Vector3(floatX, floatY, floatZ);
        }
        /// <summary>
        /// Token order must be position x,y,z then quaternion x,y,z,w, as DisplacementToString
        /// writes them. At least seven tokens are required; any beyond the seventh are ignored.
        /// </summary>
        public static Displacement StringToDisplacement(string data)
        {
            string[] datTokens = data.Split(';');
            float floatPosX = float.Parse(datTokens[0], numberFormat);
            float floatPosY = float.Parse(datTokens[1], numberFormat);
            float floatPosZ = float.Parse(datTokens[2], numberFormat);
            float floatRotQX = float.Parse(datTokens[3], numberFormat);
            float floatRotQY = float.Parse(datTokens[4], numberFormat);
            float floatRotQZ = float.Parse(datTokens[5], numberFormat);
            float floatRotQW = float.Parse(datTokens[6], numberFormat);
            return new Displacement(floatPosX, floatPosY, floatPosZ, floatRotQX, floatRotQY, floatRotQZ, floatRotQW);
        }
        /// <summary>
        /// Expects nine tokens in row-major order, each parsed with the invariant format. Fewer
        /// than nine throw IndexOutOfRangeException.
        /// </summary>
        static Matrix3 StringToMatrix3(string data)
        {

            string[] datTokens = data.Split(';');


            return new Matrix3()
            {
                m11 = float.Parse(datTokens[0], numberFormat),
                m12 = float.Parse(datTokens[1], numberFormat),
                m13 = float.Parse(datTokens[2], numberFormat),

                m21 = float.Parse(datTokens[3], numberFormat),
                m22 = float.Parse(datTokens[4], numberFormat),
                m23 = float.Parse(datTokens[5], numberFormat),

                m31 = float.Parse(datTokens[6], numberFormat),
                m32 = float.Parse(datTokens[7], numberFormat),
                m33 = float.Parse(datTokens[8], numberFormat)
            };

        }
        static Matrix3s StringToMatrix3s(string data)
        {

            string[] datTokens = data.Split(';');


            // Reads the six upper-triangle tokens in the order Matrix3sToString writes them.
            return new Matrix3s()
            {
                m11 = float.Parse(datTokens[0], numberFormat),
                m12 = float.Parse(datTokens[1], numberFormat),
                m13 = float.Parse(datTokens[2], numberFormat),

                m22 = float.Parse(datTokens[3], numberFormat),

                m23 = float.Parse(datTokens[4], numberFormat),

                m33 = float.Parse(datTokens[5], numberFormat)
            };

        }
        /// <summary>
        /// Splits on dataDelim and copies the tokens into a new array of the same length. Empty
        /// input gives one empty string, not an empty array, and "a;;b" gives three elements with
        /// an empty middle one.
        /// </summary>
        public static string[] StringToStringArray(string data, char dataDelim = ';')
        {

            string[] datTokens = data.Split(dataDelim);

            int len = datTokens.Length;
            string[] tab = new string[len];
            for (int i = 0; i < len; i++)
            {
                tab[i] = datTokens[i];
            }
            return tab;
        }
        /// <summary>
        /// Every token must parse as a bool; bool.Parse accepts "True" or "true". Empty input
        /// yields one empty token, so bool.Parse throws FormatException.
        /// </summary>
        public static bool[] StringToBoolArray(string data)
        {

            string[] datTokens = data.Split(';');
            int len = datTokens.Length;
            bool[] tab = new bool[len];
            for (int i = 0; i < len; i++)
            {
                tab[i] = bool.Parse(datTokens[i]);
            }
            return tab;
        }
        /// <summary>
        /// Each token goes through int.Parse with the current culture. Empty input, or an empty
        /// token between two ';', throws FormatException.
        /// </summary>
        public static int[] StringToIntArray(string data)
        {

            string[] datTokens = data.Split(';');
            int len = datTokens.Length;
            int[] tab = new int[len];
            for (int i = 0; i < len; i++)
            {
                tab[i] = int.Parse(datTokens[i]);
            }
            return tab;
        }
        /// <summary>
        /// Parses with the invariant format, matching DoubleArrayToString. For example, "1.5;-2"
        /// gives {1.5, -2.0}.
        /// </summary>
        public static double[] StringToDoubleArray(string data)
        {

            string[] datTokens = data.Split(';');
            int len = datTokens.Length;
            double[] tab = new double[len];
            for (int i = 0; i < len; i++)
            {
                 tab[i] = double.Parse(datTokens[i], numberFormat);
            }
            return tab;
        }
        public static byte[] StringToByteArray(string data)
        {
            return new byte[0];
        }

        // Serializable metadata container
        [HideInInspector]
        public MetadataSet data = new MetadataSet();


    }

}
