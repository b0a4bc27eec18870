/*
 * Builds a bit mask from a device status, where each SmDwsStatus value n sets bit n-1. ToDwsStatus
 * sets ONLINE from the overall status and one bit per alarm group found among parts that are in
 * error or in WARNING, matching the start of each part's string form.
 */
using BRITEVEX.dotnet.device;
using System;
using System.Linq;

namespace Helpers.ToDws
{
    public static class Helpers
    {

        /// <summary>
        /// Shifts 1 by value minus 1: ONLINE 1 gives 1 and COIN_MODULE_ERROR 9 gives 256. The shift
        /// is done on int, then cast.
        /// </summary>
        public static ulong ToMaskValue(this SmDwsStatus value)
        {
            return (ulong)(1 << (int)value - 1);
        }

        public enum SmDwsStatus
        {
            ONLINE =1,
            OVERLIMITSDENOMINATION = 2,
            BATTERY_LOW = 3,
            FRONT_DOOR_OPENED = 4,
            CASHBOX_OPENED = 5,
            POWER_ERROR = 6,

            NOTE_MODULE_ERROR = 7,
            MODULE_WARNING = 8,
            COIN_MODULE_ERROR = 9,
            COIN_MODULE_WARNING = 10,
            
        }


        /// <summary>
        /// An online device with one NOTE_ part in error gives 1 | 64 = 65.
        /// </summary>
        public static ulong ToDwsStatus(this DeviceStatus deviceStatus)
        {
            ulong status = 0;
            if (deviceStatus.Status == DeviceStatusCode.ONLINE)
                status |= SmDwsStatus.ONLINE.ToMaskValue();
            // This query is lazy, so each Count below enumerates the part list again.
            var alarms = deviceStatus.DevicePartStatusList.Where(e => e.InError || e.Status == "WARNING");
            status |= alarms.Count(e => e.ToString().StartsWith("NOTE_")) > 0 ? SmDwsStatus.NOTE_MODULE_ERROR.ToMaskValue(): 0;
            status |= alarms.Count(e => e.ToString().StartsWith("COIN_")) > 0 ? SmDwsStatus.COIN_MODULE_ERROR.ToMaskValue() : 0;
            status |= alarms.Count(e => e.ToString().StartsWith("NA_FRONT_DOOR")) > 0 ? SmDwsStatus.FRONT_DOOR_OPENED.ToMaskValue()  : 0;
            status |= alarms.Count(e => e.ToString().StartsWith("NA_POWER_ERROR")) > 0 ? SmDwsStatus.POWER_ERROR.ToMaskValue() : 0;
            
            status |= alarms.Count(e => e.ToString().StartsWith("NA_BATTERY_LOW")) > 0 ? SmDwsStatus.BATTERY_LOW.ToMaskValue()  : 0;
            status |= alarms.Count(e => e.ToString().StartsWith("NA_CASHBOX_OPENED")) > 0 ? SmDwsStatus.CASHBOX_OPENED.ToMaskValue() : 0;

            status |= alarms.Count(e => e.ToString().StartsWith("NA_CASHBOX_OPENED")) > 0 ? SmDwsStatus.CASHBOX_OPENED.ToMaskValue() : 0;
            status |= alarms.Count(e => e.ToString().StartsWith("NA_OVERLIMITSDENOMINATION_WARNING")) > 0 ? SmDwsStatus.OVERLIMITSDENOMINATION.ToMaskValue() : 0;
            return status;
        }
    }
}
