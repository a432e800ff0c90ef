/*
 * Models a named ROI group that can be switched on or off, and saves it to XML and rebuilds it
 * from XML. AsXml writes the group's id, name, enabled flag and ROI names. FromXml passes each
 * child of AvailableRois to AvailableRois.FromXml. Each assignment to IsEnabled raises
 * RoiGroupIsEnabledChanged, which RoiGroupSettings forwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalneTec.Common.Constant;

namespace DalneTec.Common.Roi
{
    public class RoiGroup
    {
        private bool _isEnabled = true;
        public string GroupId { get; set; }
        public string Name { get; set; }
        public List<AvailableRois> AvailableRoisList { get; set; } = new List<AvailableRois>();
        public bool IsEnabled
        {
            get { return _isEnabled; }
            // The event is raised on every assignment, even when the value is unchanged.
            set
            {
                _isEnabled = value;
                RoiGroupIsEnabledChanged?.Invoke(this, value);
            }
        }

        public event Action<RoiGroup, bool> RoiGroupIsEnabledChanged;

        /// <summary>
        /// Only each ROI's Name is written, so IsChecked and IsDisabled read back as false after a
        /// save and load.
        /// </summary>
        public XElement AsXml()
        {
            XElement lRootElement = new XElement("RoiGroup",
                                                    new XElement("GroupId", GroupId),
                                                    new XElement("Name", Name),
                                                    new XElement("IsEnabled", IsEnabled),
                                                    new XElement("AvailableRois", AvailableRoisList.Select(x => new XElement("AvailableRoi", x.Name)))
                                                );
            return lRootElement;
        }

        public static RoiGroup FromXml(XElement roiGroupRoot)
        {
            try
            {
                RoiGroup roiGroup = new RoiGroup();

                var lObjXmlGroupIdItem = roiGroupRoot.Element("GroupId");
                // The other elements are read only when GroupId exists. Without it, the result
                // keeps its defaults: a null Name, IsEnabled true and an empty list.
                if (lObjXmlGroupIdItem != null)
                {
                    roiGroup.GroupId = (String)lObjXmlGroupIdItem;

                    var lObjGroupXmlName = roiGroupRoot.Element("Name");
                    if (lObjGroupXmlName != null)
                    {
                        roiGroup.Name = (String)lObjGroupXmlName;
                    }

                    var lObjIsEnabled = roiGroupRoot.Element("IsEnabled");
                    if (lObjIsEnabled != null)
                    {
                        // The bool cast accepts XML boolean text such as true or 1. Any other text
                        // throws, which ends in a null return. This object is new, so no handler
                        // receives the setter's event.
                        roiGroup.IsEnabled = (bool)lObjIsEnabled;
                    }

                    var lObjAvailableRoisItems = roiGroupRoot.Element("AvailableRois");
                    if (lObjAvailableRoisItems != null)
                    {
                        // Elements() takes children of any name, not only AvailableRoi.
                        var lAvailableRoisItems = lObjAvailableRoisItems.Elements().Select(x => AvailableRois.FromXml(x)).ToList();
                        roiGroup.AvailableRoisList = new List<AvailableRois>(lAvailableRoisItems);
                    }
                }

                return roiGroup;
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(typeof(RoiGroup), "Error in FromXML", ex);
            }

            // Null marks a failed parse, and RoiGroupSettings.FromXml filters such entries out.
            return null;
        }
    }

    public class AvailableRois
    {
        public bool IsChecked { get; set; }

        public bool IsDisabled { get; set; }

        public string Name { get; set; }

        public string DisplayName => Name ?? string.Empty;

        public static AvailableRois FromXml(XElement availableRoisRoot)
        {
            try
            {
                AvailableRois availableRois = new AvailableRois();

                // Value is the element's text, so an AvailableRoi element containing Zone1 gives
                // the Name Zone1.
                var lXmlName = availableRoisRoot.Value;
                if (lXmlName != null)
                {
                    availableRois.Name = lXmlName;
                }

                return availableRois;
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(typeof(AvailableRois), "Error in FromXML", ex);
            }

            // On failure this returns an empty entry, not null, so the caller's list keeps one
            // item per child.
            return new AvailableRois();
        }
    }
}
