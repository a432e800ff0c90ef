using System;
using System.Xml.Linq;

namespace DalneTec.Common.Settings
{
    public class RoiConfiguration
    {
        public static RoiConfiguration FromXml(XElement roiRoot, String deviceName)
        {
            return new RoiConfiguration();
        }

        public XElement AsXml()
        {
            return new XElement("");
        }
    }
}
