/*
 * Checks the app's manifest for the user identity capability by reading WMAppManifest.xml as an
 * application resource and scanning each Capability element for that Name.
 */
using System;
using System.Windows;
using System.Xml;

namespace FendaRio.lib
{
    class CapabilityHelper
    {
        /// <summary>
        /// True when WMAppManifest.xml lists the ID_CAP_IDENTITY_USER capability. Returns false when
        /// the file is missing or reading fails.
        /// </summary>
        internal static bool IsUserIdentityCapability
        {
            get
            {
                try
                {
                    // With no manifest the resource is null and reading its Stream throws; the
                    // empty catch turns that, like any read error, into false.
                    using (XmlReader reader = XmlReader.Create(Application.GetResourceStream(new Uri("WMAppManifest.xml", UriKind.Relative)).Stream))
                    {
                        while (reader.ReadToFollowing("Capability"))
                        {
                            if ("ID_CAP_IDENTITY_USER".Equals(reader.GetAttribute("Name")))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
    }
}
