// Stand-in for the suite's SOSCore library, which is not in this repo and no registry serves:
// only the members that CommandUtils calls. The boot mode comes from SOS_BOOT_MODE.
using System;

namespace SOSCore
{
    public enum SOSBootMode
    {
        OSMode,
        SOSMode
    }

    public static class SOSUtils
    {
        /// <summary>
        /// The mode named by SOS_BOOT_MODE, read on every access; OSMode when unset, and an
        /// unknown name throws.
        /// </summary>
        public static SOSBootMode SOSBootMode
        {
            get
            {
                string mode = Environment.GetEnvironmentVariable("SOS_BOOT_MODE");
                if (string.IsNullOrEmpty(mode))
                {
                    return SOSBootMode.OSMode;
                }
                if (!Enum.IsDefined(typeof(SOSBootMode), mode))
                {
                    throw new ArgumentException("Unknown SOS_BOOT_MODE: " + mode);
                }
                return Enum.Parse<SOSBootMode>(mode);
            }
        }
    }
}
