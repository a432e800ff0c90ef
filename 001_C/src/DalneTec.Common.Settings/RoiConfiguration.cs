/*
 * Holds the ordered list of regions of interest and converts it to and from a RoiConfiguration
 * element, with one Roi child per region in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalneTec.Common.Roi;

namespace DalneTec.Common.Settings
{
    public class RoiConfiguration
    {
        public List<RegionOfInterest> Rois { get; } = new List<RegionOfInterest>();

        public static RoiConfiguration FromXml(XElement roiRoot, String deviceName)
        {
            var configuration = new RoiConfiguration();
            // roiRoot must be non-null, and each Roi child is handed to RegionOfInterest.FromXml
            // in document order.
            configuration.Rois.AddRange(roiRoot.Elements("Roi").Select(RegionOfInterest.FromXml));
            return configuration;
        }

        public XElement AsXml()
        {
            return new XElement("RoiConfiguration", Rois.Select(roi => roi.AsXml()));
        }
    }
}
