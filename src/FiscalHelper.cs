using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace renranex
{
    public static class FiscalHelper
    {
        public class Section
        {
            public string name { get; set; }
            public int taxPercent { get; set; }
        }

        /// <summary>
        /// Reads the sections of the device's chunk-2 value, such as
        /// {"sections":[{"name":"GIDA","taxPercent":1}]}, in order; none gives an empty list.
        /// </summary>
        public static List<Section> getFiscalInfo(string fiscalInfo)
        {
            return JObject.Parse(fiscalInfo)["sections"]?.ToObject<List<Section>>() ?? new List<Section>();
        }
    }
}
