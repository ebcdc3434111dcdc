using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Globalization;
using IxriNex.Helpers;


namespace IxriNex.RADIO
{
	public sealed class MeterListItem
	{
		/// <summary>
		/// Id used for this meter from the radio
		/// </summary>
		public string MeterId { get; set; }

		/// <summary>
		/// Source of the meter, this is what is being measured
		/// </summary>
		public string Src { get; set; } = string.Empty;

		/// <summary>
		/// The name of the meter being measured,
		/// </summary>
		public string Name { get; set; } = string.Empty;

		///<summary>
		/// Description of this meter
		/// </summary>
		public string Desc { get; set; } = string.Empty;

		#region not documented!!!
		///<summary>
		/// Units of this meter
		/// </summary>
		public MeterUnits Units { get; set; } = MeterUnits.None;

		#endregion

		/// <summary>
		/// The low value for this meter
		/// </summary>
		public double Low { get; set; }

		/// <summary>
		/// The high value for this meter
		/// </summary>
		public double High { get; set; }

		/// <summary>
		/// Topic of this meter
		/// </summary>
		public string Topic { get; set; } = string.Empty;

		/// <summary>
		/// Raw value as reported by the radio
		/// </summary>
		public string Num_raw { get; set; } = string.Empty;

		/// <summary>
		/// Raw numeric value of the meter as a uint
		/// </summary>
		public uint Num_u32 { get; set; } = 0;

		/// <summary>
		/// Factor that can be used to scale the meter value 
		/// </summary>
		public double Scale { get; set; } = 0.0;

		/// <summary>
		/// offset that can be used to adjust the meter value 
		/// </summary>
		public double Offset { get; set; } = 0.0;

		/// <summary>
		/// Set once: the setter only accepts a value while this is still -1.
		/// </summary>
		private int sourceIndex = -1; // -1 = unknown
		public int SourceIndex
		{
			get => sourceIndex;
			set
			{
				// only allow changing from -1
				if (sourceIndex == -1)
				{
					sourceIndex = value;
				}
			}
		}
	}
	public static class MeterListParser
	{
		/// <summary>
		/// Parse Meter List response
		/// </summary>
		/// <param name="radiometerlist">
		/// Response of Meter List command
		/// </param>
		/// <param name="filter">
		/// Source filter applied to the parsed items.
		/// </param>
		/// <returns>
		/// Dictionary of MeterListItem objects.
		/// </returns>
		public static Dictionary<string, MeterListItem> ParseMeterListResponse(string radiometerlist, string? filter)
		{
			var metersDict = new Dictionary<string, MeterListItem>();
			if (string.IsNullOrWhiteSpace(radiometerlist))
			{
				return metersDict;
			}
			// Anything not starting with the RM; marker yields an empty result.
			if (!radiometerlist.StartsWith("RM;"))
			{
				return metersDict;
			}
			MeterListItem item = null;
			// skip the prefix
			radiometerlist = radiometerlist.Substring(3);
			// Each '#' separated part is one field of one meter, shaped like "<id>I<tag>;<value>".
			string[] parts = radiometerlist.Split('#');

			foreach (var meterreading in parts)
			{
				// A part equal to "do" ends parsing; later parts are ignored.
				if (meterreading == "do")
				{
					break;
				}

				int meter_id = 0;
				int start = 0;
				// The first 'I' ends the numeric id; parts without one, or with a non numeric id,
				// are skipped.
				int end = meterreading.IndexOf(('I'));
				if (end >= 0)
				{
					var success = int.TryParse(meterreading.Substring(start, end), out meter_id);
					if (success)
					{
						start = end + 1;
						int semi = meterreading.IndexOf(';');
						if (semi >= 0)
						{
							// Converts the semicolon position into the tag length, so "12Isrc;K2"
							// gives id 12, tag "src", value "K2".
							end = semi - end - 1;
							string tlv = meterreading.Substring(start, end);
							string value = meterreading.Substring(semi + 1);
							// Fields for the same id accumulate on one item created on first
							// sight.
							if (!metersDict.TryGetValue(meter_id.ToString(), out item))
							{
								item = null;
								item = new MeterListItem();
								lock (metersDict)
								{
									item.MeterId = meter_id.ToString();
									metersDict.Add(meter_id.ToString(), item);
								}
							}
							if (tlv != null)
							{
								switch (tlv)
								{
									case "src":
										if (item.Src != value) item.Src = value;
										break;
									case "num":
										var integer_success = IxriNex.Helpers.StringHelper.TryParseInteger(value, out int index);
										if (!integer_success)
										{
											// Inside the switch, continue moves to the next part,
											// skipping the filter step below for this field.
											continue; // bail if conversion failed. item stays in Dictionary // probably can't parse integer
										}
										// SourceIndex only takes its first value, so a repeated
										// num field does not change it.
										if (item.SourceIndex != index) item.SourceIndex = index;
										break;
									case "nam":
										if (item.Name != value) item.Name = value;
										break;
									case "low":
										var double_success = IxriNex.Helpers.StringHelper.TryParseDouble(value, out double low_value);
										if (!double_success)
										{
											continue; // bail if conversion failed. item stays in Dictionary
										}
										if (item.Low != low_value) item.Low = low_value;
										break;
									case "hi":
										bool success_double = IxriNex.Helpers.StringHelper.TryParseDouble(value, out double high_value);
										if (!success_double)
										{
											continue; // bail if conversion failed. item stays in Dictionary
										}
										if (item.High != high_value) item.High = high_value;
										break;
									case "des":
										if (item.Desc != value) item.Desc = value;
										break;
									case "unt":
										// find this mode in W, V etc.
										double scaleFactor = 1.0;
										MeterUnits metermode = MeterUnits.None;
										switch (value)
										{
											case "VLTS":
												metermode = MeterUnits.Volts;
												scaleFactor = 1024.0;
												break;
											case "AMPS":
												metermode = MeterUnits.Amps;
												scaleFactor = 1024.0;
												break;
											case "dB":
												metermode = MeterUnits.Db;
												scaleFactor = 128.0;
												break;
											case "dBm":
												metermode = MeterUnits.Dbm;
												scaleFactor = 128.0;
												break;
											case "dBfs":
												metermode = MeterUnits.Dbfs;
												scaleFactor = 128.0;
												break;
											case "degF":
												metermode = MeterUnits.DegreesF;
												scaleFactor = 64.0;
												break;
											case "degC":
												metermode = MeterUnits.DegreesC;
												scaleFactor = 64.0;
												break;
											case "SWR":
												metermode = MeterUnits.SWR;
												scaleFactor = 128.0;
												break;
											case "W":
												metermode = MeterUnits.Watts;
												scaleFactor = 128.0;
												break;
											case "Percent":
												metermode = MeterUnits.Percent;
												break;
										}
										if (item.Units != metermode)
										{
											// Units keeps its first assigned value; a later unt
											// field for the same meter is ignored.
											item.Units = metermode;
										}
										if (item.Scale != scaleFactor)
										{
											item.Scale = scaleFactor;
										}
										break;
								} // end outer switch
							}
							if (!string.IsNullOrEmpty(filter) && item.Src == filter)
							{
								metersDict[meter_id.ToString()] = item;
							}
						} // end outer if semi
					} // unsuccessful parsing of meterreading.Substring(start, end) as integer
				} // last I is not found or index is not an integer
			}
			// now in K2 just send items filtered by "K2"
			var specialDict = new Dictionary<string, MeterListItem>();
			// Whatever the filter, only meters whose source is K2 are returned.
			foreach (var kvp in metersDict)
			{
				if (kvp.Value.Src == "K2")
				{
					specialDict.Add(kvp.Key, kvp.Value);
				}
			}
			metersDict = null;
			return specialDict;
		}

		/// <summary>
		/// Parse a JSON style meter list.
		/// This should be an object of entries that look like this:
		///		"23":{"src":"...","num":"6","nam":"RevPwr","low":-100.0,"hi":0.0}, etc.
		/// Each entry is converted into a MeterListItem.
		/// </summary>
		public static Dictionary<string, MeterListItem> ParseFromJson(string json)
		{
			var metersDict = new Dictionary<string, MeterListItem>();
			if (string.IsNullOrWhiteSpace(json))
			{
				return metersDict;
			}
			// Trim any outside response (if there's a wrapper)
			int start = json.IndexOf('{');
			int end = json.LastIndexOf('}');
			if (start < 0 || end <= start)
			{
				return metersDict;
			}
			string jsonClean = json.Substring(start, end - start + 1);
			// Parse whole JSON as one object
			JObject root = JObject.Parse(jsonClean);
			// Iterate over each key
			foreach (JProperty prop in root.Properties())
			{
				// Properties whose value is not an object are skipped.
				if (prop.Value is not JObject meterObj)
				{
					continue;
				}
				// Units stay None and Scale stays 0 here; JSON entries carry no unit mapping.
				var item = new MeterListItem
				{
					MeterId = prop.Name,
					Src = meterObj["src"] != null ? (string?)meterObj["src"] : string.Empty,
					Name = meterObj["nam"] != null ? (string?)meterObj["nam"] : string.Empty,
					Desc = meterObj["des"] != null ? (string?)meterObj["des"] : string.Empty,
					Units = MeterUnits.None,
					Low = meterObj["low"]?.Value<double?>() ?? 0.0,
					High = meterObj["hi"]?.Value<double?>() ?? 0.0,
					Topic = meterObj["top"] != null ? (string?)meterObj["top"] : string.Empty
				};
				var numToken = meterObj["num"];
				if (numToken != null)
				{
					// Keeps the raw text even when it cannot be parsed into Num_u32.
					string raw = numToken.ToString();
					item.Num_raw = raw;
					// Parse either decimal or hex
					if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
					{
						// Hex with a 0x or 0X prefix, so "0x1F" gives 31.
						if (uint.TryParse(raw[2..], NumberStyles.HexNumber, null, out uint val))
						{
							item.Num_u32 = val;
						}
					}
					else
					{
						// Negative or non numeric text leaves Num_u32 at 0.
						if (uint.TryParse(raw, out uint val))
						{
							item.Num_u32 = val;
						}
					}
				}
				// Indexer assignment, so a repeated key keeps the last entry.
				metersDict[prop.Name] = item;
			}
			return metersDict;
		}
	}
}
