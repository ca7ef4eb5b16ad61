using System.Collections.Generic;
using System.Linq;

namespace priveRia.Model
{
    /// <summary>
    /// The units and the settings the flash run reads.
    /// </summary>
    public class ViewModel
    {
        public List<MuxDevice> MuxDevices { get; set; } = new List<MuxDevice>();
        public bool IsAdminModeEnabled { get; set; }
        public bool IsPcanSelected { get; set; }
        public bool IsVectorSelected { get; set; }

        public List<MuxDevice> GetReadyDevices()
        {
            return MuxDevices.Where(device => device.IsReady).ToList();
        }
    }
}
