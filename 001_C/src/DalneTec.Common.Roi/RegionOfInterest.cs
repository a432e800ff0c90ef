/*
 * Saves a region's frame width and height as a Roi XML element and builds a new region back from
 * such an element. Only FrameWidth and FrameHeight of the metadata pass through the XML.
 */
using System.Xml.Linq;
using DalneTec.Common.Imaging;

namespace DalneTec.Common.Roi
{
    /// <summary>
    /// A region of interest of a device, with the frame metadata it is measured against.
    /// </summary>
    public class RegionOfInterest
    {
        public RegionOfInterest()
        {
            MetaData = new FrameMetaData();
        }

        public FrameMetaData MetaData { get; private set; }

        public XElement AsXml()
        {
            return new XElement("Roi",
                new XElement("FrameWidth", MetaData.FrameWidth),
                new XElement("FrameHeight", MetaData.FrameHeight));
        }

        public static RegionOfInterest FromXml(XElement roiRoot)
        {
            var roi = new RegionOfInterest();
            // A missing element casts to null and gives 0, while text that is not an integer
            // throws FormatException. The root element's own name is not checked.
            roi.MetaData.FrameWidth = ((int?)roiRoot.Element("FrameWidth")).GetValueOrDefault();
            roi.MetaData.FrameHeight = ((int?)roiRoot.Element("FrameHeight")).GetValueOrDefault();
            return roi;
        }
    }
}
