/*
 * A list of AdapterInfo with lookups by name, description, hardware address or IP text. Each
 * lookup scans in list order, compares with case-sensitive ordinal string equality, and returns
 * the first match or null when none matches.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Pelroria.Network
{
    public class AdapterInfoList : List<AdapterInfo>
    {
        public AdapterInfo GetAdapterInfoByName(string name)
        {
            foreach (AdapterInfo ai in this)
            {
                if (ai.AdapterName.Equals(name))
                {
                    return ai;
                }
            }
            return null;
        }

        public AdapterInfo GetAdapterInfoByDescription(string desc)
        {
            foreach (AdapterInfo ai in this)
            {
                if (ai.Description.Equals(desc))
                {
                    return ai;
                }
            }
            return null;
        }

        public AdapterInfo GetAdapterInfoByHardwareAddress(string address)
        {
            foreach (AdapterInfo ai in this)
            {
                // The argument must use the dash-separated uppercase form that AdapterInfo
                // produces, such as "0A-FF".
                if (ai.HardwareAddress.Equals(address))
                {
                    return ai;
                }
            }
            return null;
        }

        public AdapterInfo GetAdapterInfoByIPAddress(string ipAddress)
        {
            foreach (AdapterInfo ai in this)
            {
                if (ai.IPAddress.ToString().Equals(ipAddress))
                {
                    return ai;
                }
            }
            return null;
        }
    }
}
