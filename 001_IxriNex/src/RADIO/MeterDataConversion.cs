/*
 * Turns a raw signed 16-bit meter reading into a float by dividing it by a fixed-point factor that
 * depends on the meter's units, which can be set only once.
 */
namespace IxriNex.RADIO
{
	public class MeterDataConversion
	{
		private float scaleFactor = 256.0f; // 1 << 8;

		private MeterUnits units = MeterUnits.None;
		// Allow setting units only if not set
		public MeterUnits Units
		{
			get => units;
			set
			{
				// Assigning None leaves the units open, so a later assignment still takes effect.
				if (units == MeterUnits.None)
				{
					units = value;
				}
			}
		}

		public float ApplyScaleFactor(short new_raw_value)
		{
			float result;
			switch (units)
			{
				case MeterUnits.Db:
				case MeterUnits.Dbfs:
				case MeterUnits.Dbm:
				case MeterUnits.SWR:
					// For example, a raw reading of -256 gives -2.0.
					result = new_raw_value / 128.0f;
					break;
				case MeterUnits.Volts:
				case MeterUnits.Amps:
					result = new_raw_value / scaleFactor;
					break;
				case MeterUnits.DegreesF:
				case MeterUnits.DegreesC:
					result = new_raw_value / 64.0f;
					break;
				case MeterUnits.Kat500_VFWD_Scaled:
					result = new_raw_value * 0.3141f - 74.829f;
					break;
				default:
					// Units with no case here, such as None, return the raw number unchanged.
					result = new_raw_value;
					break;
			}
			return result;
		}
	}
}
