/*
 * Holds two read-only options and packs them into the bit mask exposed by Flag.
 */
namespace Galvitia.Service.Helper
{
    public class GroupPolicyObjectSettings
    {
        public readonly bool LoadRegistryInformation;
        public readonly bool Readonly;

        private const uint RegistryFlag = 0x00000001;
        private const uint ReadonlyFlag = 0x00000002;

        public GroupPolicyObjectSettings(bool loadRegistryInfo = true, bool readOnly = false)
        {
            LoadRegistryInformation = loadRegistryInfo;
            Readonly = readOnly;
        }

        /// <summary>
        /// Each option sets its own bit, so both true gives 3, only Readonly gives 2 and neither
        /// gives 0.
        /// </summary>
        internal uint Flag
        {
            get
            {
                uint flags = 0;
                if (LoadRegistryInformation)
                {
                    flags |= RegistryFlag;
                }
                if (Readonly)
                {
                    flags |= ReadonlyFlag;
                }
                return flags;
            }
        }
    }
}
