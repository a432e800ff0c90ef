/*
 * Holds one device's ROI groups and forwards every group's enabled-flag changes through a single
 * RoiGroupEnabledChanged event. The constructor and AddRoiGroup attach a private forwarding
 * handler to each group, and RemoveRoiGroup and DeleteAllRoiGroups detach it, so a group is
 * subscribed only while this class manages it. AsXml and FromXml save and rebuild the whole set
 * through RoiGroup's XML methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using DalneTec.Common.Constant;

namespace DalneTec.Common.Roi
{
    public class RoiGroupSettings
    {
        public ObservableCollection<RoiGroup> RoiGroupList { get; private set; }
        public string DeviceName { get; set; }

        public event Action<RoiGroup, bool> RoiGroupEnabledChanged;

        /// <summary>
        /// Keeps the given collection itself, not a copy, and subscribes to the groups already in
        /// it. Groups added to RoiGroupList directly afterwards get no subscription.
        /// </summary>
        public RoiGroupSettings(string deviceName, ObservableCollection<RoiGroup> roiGroupList)
        {
            DeviceName = deviceName;
            RoiGroupList = roiGroupList;

            foreach (var roiGroup in RoiGroupList)
            {
                roiGroup.RoiGroupIsEnabledChanged += RoiGroupIsEnabledChanged;
            }
        }

        public XElement AsXml()
        {
            XElement lRootElement = new XElement("RoiGroupSettings",
                    new XElement("DeviceName", DeviceName),
                    new XElement("RoiGroups", RoiGroupList.Select(x => x.AsXml()))
                );

            return lRootElement;
        }

        public static RoiGroupSettings FromXml(XElement roiGroupSettingsRoot)
        {
            try
            {
                // A missing root gives an empty settings object; only an exception gives null.
                if (roiGroupSettingsRoot == null)
                {
                    return new RoiGroupSettings(string.Empty, new ObservableCollection<RoiGroup>());
                }

                string lDeviceName = string.Empty;
                List<RoiGroup> lObjRoiGroups = null;

                // get the DeviceName attribute when filled with xml
                var lObjXmlDeviceNameItem = roiGroupSettingsRoot.Element("DeviceName");
                if (lObjXmlDeviceNameItem != null)
                {
                    lDeviceName = (String)lObjXmlDeviceNameItem;
                }

                // Get the RoiGroups attribute when it exists
                var lObjRoiGroupsXml = roiGroupSettingsRoot.Element("RoiGroups");
                if (lObjRoiGroupsXml != null)
                {
                    // Groups that failed to parse come back null and are filtered out.
                    lObjRoiGroups = lObjRoiGroupsXml.Elements("RoiGroup").Select(x => RoiGroup.FromXml(x)).Where(x => x != null).ToList();
                }

                return new RoiGroupSettings(lDeviceName, new ObservableCollection<RoiGroup>(lObjRoiGroups ?? new List<RoiGroup>()));

            }
            catch (Exception ex)
            {
                ErrorLogService.Error(typeof(RoiGroupSettings), "Error in FromXML", ex);
            }

            return null;
        }

        public void AddRoiGroup(RoiGroup roiGroup)
        {
            RoiGroupList.Add(roiGroup);
            // Subscribing here forwards this group's IsEnabled changes to RoiGroupEnabledChanged.
            roiGroup.RoiGroupIsEnabledChanged += RoiGroupIsEnabledChanged;
        }

        public bool RemoveRoiGroup(RoiGroup roiGroup)
        {
            bool isRemoved = false;

            // Matches by Name, not by reference. With groups A and B listed, passing any object
            // named B removes the listed B, and with duplicate names only the first match goes.
            if (roiGroup != null && RoiGroupList.Any(roiGrp => roiGrp.Name == roiGroup.Name))
            {
                roiGroup = RoiGroupList.First(roiGrp => roiGrp.Name == roiGroup.Name);
                RoiGroupList.Remove(roiGroup);
                // roiGroup now refers to the listed instance, so the handler is detached from the
                // object actually removed.
                roiGroup.RoiGroupIsEnabledChanged -= RoiGroupIsEnabledChanged;
                isRemoved = true;
            }

            return isRemoved;
        }

        public void DeleteAllRoiGroups()
        {
            foreach (var roiGroup in RoiGroupList)
            {
                roiGroup.RoiGroupIsEnabledChanged -= RoiGroupIsEnabledChanged;
                // Flags are reset before the list is cleared, so group objects still held
                // elsewhere come back unchecked, enabled and no longer forwarded.
                foreach (var availableRoi in roiGroup.AvailableRoisList)
                {
                    availableRoi.IsDisabled = false;
                    availableRoi.IsChecked = false;
                }
            }

            RoiGroupList.Clear();
        }

        private void RoiGroupIsEnabledChanged(RoiGroup roiGroup, bool isEnabled)
        {
            // Forwards the group and its value unchanged, on every IsEnabled assignment of a
            // subscribed group.
            RoiGroupEnabledChanged?.Invoke(roiGroup, isEnabled);
        }
    }
}
