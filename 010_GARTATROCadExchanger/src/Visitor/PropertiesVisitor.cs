/*
 * Collects a property table's entries as name/text pairs in a PropertiesData object, with one
 * Apply overload per value type. Floating-point values use the invariant culture, time values are
 * turned from Unix seconds into a UTC date string, and other types use their own ToString.
 * ClaimData hands over the pairs gathered so far and starts a fresh collection. This lets one
 * visitor be reused across several tables without mixing their entries.
 */
using System;
using System.Globalization;


using cadex;

namespace GARTATRO.CadExchanger.Visitor
{
	public class PropertiesVisitor : ModelData_PropertyTable.Visitor
	{
		private GARTATRO.CadEx.Data.PropertiesData m_properties;
		public PropertiesVisitor() : base()
		{
			m_properties = new GARTATRO.CadEx.Data.PropertiesData();
		}

		public override void Apply(Base_UTF16String p_name, int p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString());
		}

		public override void Apply(Base_UTF16String p_name, long p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString());
		}

		public override void Apply(Base_UTF16String p_name, float p_value)
		{
			// The invariant culture keeps "." as the decimal separator, so 1.5 stays "1.5" where a
			// comma culture would give "1,5".
			m_properties.Add(p_name.ToString(), p_value.ToString(CultureInfo.InvariantCulture));
		}

		public override void Apply(Base_UTF16String p_name, double p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// FromUnixTimeSeconds throws ArgumentOutOfRangeException for seconds outside the range
		/// DateTimeOffset can represent.
		/// </summary>
		public override void Apply(Base_UTF16String p_name, ModelData_PropertyTable.TimeType p_value)
		{
			// Extract the Unix timestamp (seconds since epoch).
			long unixTimestamp = p_value.myValue;

			// Convert the Unix timestamp to a DateTime object.
			DateTime time = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
			m_properties.Add(p_name.ToString(), time.ToString(CultureInfo.InvariantCulture));
		}

		public override void Apply(Base_UTF16String p_name, Base_UTF16String p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString());
		}

		public override void Apply(Base_UTF16String p_name, ModelData_Point p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString());
		}

		public override void Apply(Base_UTF16String p_name, ModelData_Box p_value)
		{
			m_properties.Add(p_name.ToString(), p_value.ToString());
		}

		public GARTATRO.CadEx.Data.PropertiesData ClaimData()
		{
			var ret = m_properties;
			m_properties = new GARTATRO.CadEx.Data.PropertiesData();
			return ret;
		}
	}
}
