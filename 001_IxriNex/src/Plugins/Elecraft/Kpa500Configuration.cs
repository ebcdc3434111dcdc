using IxriNex.Plugins.Core;

namespace IxriNex.Plugins.Elecraft
{
    /// <summary>
    /// The KPA500 needs nothing beyond the amplifier settings; it adds the serial transport.
    /// </summary>
    public class Kpa500Configuration : AmplifierConfiguration
    {
        public Kpa500Configuration() => SerialSupported = true;
    }
}
