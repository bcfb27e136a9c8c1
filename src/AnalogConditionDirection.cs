using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Windows.Forms;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Microsoft.Win32;

namespace InputStitch
{
    /// <summary>
    /// Fixed values 0 to 4; changing them alters what stored numbers mean.
    /// </summary>
    public enum AnalogConditionDirection
    {
        Magnitude = 0,
        PositiveX = 1,
        NegativeX = 2,
        PositiveY = 3,
        NegativeY = 4
    }

    /// <summary>
    /// Where an analog value lies compared with a zone: below, inside or above.
    /// </summary>
    internal enum AnalogZoneMatch
    {
        Below,
        Inside,
        Above
    }
}
