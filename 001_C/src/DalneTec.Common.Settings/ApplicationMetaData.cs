/*
 * Wraps a free-form XElement of application metadata and round-trips it through an
 * ApplicationMetaData wrapper element. AsXml puts the content inside that wrapper, and FromXml
 * takes the wrapper's first child element back out.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace DalneTec.Common.Settings
{
    public class ApplicationMetaData
    {
        private XElement _content;
        public ApplicationMetaData()
        {
            _content = new XElement("MetaData");
        }

        public ApplicationMetaData(XElement content)
        {
            _content = content;
        }

        public XElement Content { get { return _content; } }

        public static ApplicationMetaData FromXml(XElement xAppSettings)
        {
            try
            {
                // A wrapper with no child elements yields a null Content, which AsXml then writes
                // as an empty wrapper.
                return xAppSettings != null ? new ApplicationMetaData(xAppSettings.Elements().FirstOrDefault()) : new ApplicationMetaData();
            }
            catch (Exception e)
            {
                ErrorLogService.Error(typeof(ApplicationMetaData), "Error in FromXML", e, "FromXml");
                return new ApplicationMetaData();
            }
        }

        public XElement AsXml()
        {
            return new XElement("ApplicationMetaData", _content);
        }
    }
}
