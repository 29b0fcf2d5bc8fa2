/*
 * Defines the known cloud storage provider types and wraps one in a small object that classifies
 * it and gives its display name. GetCloudProvider builds the fixed set of providers offered for
 * selection. IsWebDAV and IsUnknownWebDAV classify the wrapped type, partly by its numeric
 * position in the enum. Name maps each type to a display string.
 */
using System.Collections.Generic;

namespace LibFunctions
{
    public class CloudProvider
    {
        /// <summary>
        /// Members take implicit sequential values from zero in declaration order. IsWebDAV tests a
        /// range between two members, so inserting or reordering members between Box and
        /// UnknownWebDAV changes which types count as WebDAV. Appending new members at the end
        /// keeps existing values.
        /// </summary>
        public enum ProviderTypes
        {
            NoCloud,
            Google,
            Dropbox,
            OneDrive,
            Box,
            MagentaCloud,
            StratoHiDrive,
            WebDE,
            GMX,
            MyDrive,
            UnknownWebDAV,
            iCloud,
            OneDriveBusiness,
            ePost,
            Nextcloud,
            OwnCloud,
            OneDrive2021,
            PCloud,
            PCloudUS,
            ionosHiDrive
        }

        public ProviderTypes Type;

        /// <summary>
        /// Builds a new list on each call with thirteen providers in this fixed order. NoCloud,
        /// MyDrive, iCloud, ePost, OneDrive2021, PCloud and PCloudUS are left out.
        /// </summary>
        public static List<CloudProvider> GetCloudProvider()
        {
            return new List<CloudProvider>()
            {
                new CloudProvider(ProviderTypes.Dropbox),
                new CloudProvider(ProviderTypes.Google),
                new CloudProvider(ProviderTypes.OneDrive),
                new CloudProvider(ProviderTypes.OneDriveBusiness),
                new CloudProvider(CloudProvider.ProviderTypes.StratoHiDrive),
                new CloudProvider(CloudProvider.ProviderTypes.MagentaCloud),
                new CloudProvider(CloudProvider.ProviderTypes.WebDE),
                new CloudProvider(CloudProvider.ProviderTypes.GMX),
                new CloudProvider(CloudProvider.ProviderTypes.Box),
                new CloudProvider(CloudProvider.ProviderTypes.UnknownWebDAV),
                new CloudProvider(CloudProvider.ProviderTypes.Nextcloud),
                new CloudProvider(CloudProvider.ProviderTypes.OwnCloud),
                new CloudProvider(CloudProvider.ProviderTypes.ionosHiDrive),
            };
        }

        public CloudProvider(ProviderTypes type)
        {
            Type = type;
        }

        /// <summary>
        /// The range covers Box, MagentaCloud, StratoHiDrive, WebDE, GMX, MyDrive and UnknownWebDAV
        /// by their enum positions. Nextcloud, OwnCloud and ionosHiDrive lie outside it and are
        /// checked one by one. For example, GMX (8) lies between Box (4) and UnknownWebDAV (10), so
        /// it returns true, while Google (1) returns false.
        /// </summary>
        public bool IsWebDAV()
        {
            if ((Type >= ProviderTypes.Box && Type <= ProviderTypes.UnknownWebDAV)
                || Type == ProviderTypes.Nextcloud
                || Type == ProviderTypes.OwnCloud
                || Type == ProviderTypes.ionosHiDrive)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This set is a subset of IsWebDAV: named hosts such as GMX or ionosHiDrive return true
        /// there but false here.
        /// </summary>
        public bool IsUnknownWebDAV()
        {
            if (Type == ProviderTypes.UnknownWebDAV
                || Type == ProviderTypes.Nextcloud
                || Type == ProviderTypes.OwnCloud)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// NoCloud maps to an empty name rather than to the fallback text.
        /// </summary>
        public string Name()
        {
            switch (Type)
            {
                case ProviderTypes.NoCloud:
                    return "";

                case ProviderTypes.Google:
                    return "Google Drive";

                case ProviderTypes.Dropbox:
                    return "Dropbox";

                case ProviderTypes.OneDrive:
                    return "OneDrive";

                case ProviderTypes.OneDrive2021:
                    return "OneDrive 2021";

                case ProviderTypes.Box:
                    return "Box";

                case ProviderTypes.MagentaCloud:
                    return "MagentaCLOUD";

                case ProviderTypes.StratoHiDrive:
                    return "STRATO HiDrive";

                case ProviderTypes.WebDE:
                    return "Web.de";

                case ProviderTypes.GMX:
                    return "GMX Cloud";

                case ProviderTypes.MyDrive:
                    return "MyDrive";

                case ProviderTypes.UnknownWebDAV:
                    return "WebDAV";

                case ProviderTypes.Nextcloud:
                    return "Nextcloud";

                case ProviderTypes.OwnCloud:
                    return "ownCloud";

                case ProviderTypes.iCloud:
                    return "iCloud";

                case ProviderTypes.OneDriveBusiness:
                    return "OneDrive for Business";
                case ProviderTypes.ionosHiDrive:
                    return "IONOS HiDrive";
                // ePost, PCloud and PCloudUS have no case and reach this fallback, as does any
                // integer cast to the enum outside its defined members.
                default:
                    return "unbekannt";
            }
        }
    }
}
