using System;
using System.Collections.Generic;
using System.Linq;

namespace CLS.dotnet.driver.helpers
{
	public static class Helper
	{
		// change system errors to lanvilin errors
		public static BRITEVEX.dotnet.device.ErrorCode ToLanviLinType( this CLS_eventCode ret )
		{
			switch (ret)
			{
				case CLS_eventCode.RET_SUCCESS:
					return BRITEVEX.dotnet.device.ErrorCode.SUCCESS;
				case CLS_eventCode.RET_ERROR_OTHER_REQUEST_CURRENTLY_ACTIVE:
				case CLS_eventCode.RET_ERROR_DEVICE_NOT_IN_READY_STATE:
					return BRITEVEX.dotnet.device.ErrorCode.DEVICE_BUSY;
				case CLS_eventCode.RET_ERROR_ILLEGAL_REQUEST:
					return BRITEVEX.dotnet.device.ErrorCode.ILLEGAL_REQUEST;
				case CLS_eventCode.RET_ERROR_DEVICE_COULD_NOT_HANDLE:
					return BRITEVEX.dotnet.device.ErrorCode.DEVICE_NOTSUPPORTED;
				case CLS_eventCode.RET_ERROR_EVENT_NOT_FOUND:
					return BRITEVEX.dotnet.device.ErrorCode.NO_EVENTS;
				case CLS_eventCode.RET_ERROR_API_NOT_STARTED:
				case CLS_eventCode.RET_ERROR_DEVICE_OFFLINE:
				case CLS_eventCode.RET_ERROR_DEVICE_WENT_OFFLINE:
				case CLS_eventCode.RET_ERROR_DEVICE_IN_ERROR_STATE:
					return BRITEVEX.dotnet.device.ErrorCode.DEVICE_ERROR;
				case CLS_eventCode.RET_ERROR_DISPENSE_REQUEST_FAILED:
					return BRITEVEX.dotnet.device.ErrorCode.DISPENSE_FAILED;
				case CLS_eventCode.RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN:
				case CLS_eventCode.RET_ERROR_UNEXPECTED_STATE_DURING_PAY_OUT:
				case CLS_eventCode.RET_ERROR_WHILE_DISPENSING_COINS:
					return BRITEVEX.dotnet.device.ErrorCode.DEVICE_ERROR;
				case CLS_eventCode.RET_ERROR_ILLEGAL_HOPPER_NO:
				case CLS_eventCode.RET_ERROR_ILLEGAL_COIN_TYPE:
					return BRITEVEX.dotnet.device.ErrorCode.ILLEGAL_REQUEST;
				case CLS_eventCode.RET_ERROR_INSERTION_REQUEST_FAILED:
					return BRITEVEX.dotnet.device.ErrorCode.UNSOLICITED_ERROR;
				case CLS_eventCode.RET_ERROR_DISABLING_ACCEPTANCE_DENIED:
					return BRITEVEX.dotnet.device.ErrorCode.PROHIBIT;
				default:
					break;
			}
			return BRITEVEX.dotnet.device.ErrorCode.DEVICE_ERROR;
		}

		// based on dll, replace hopper to use following denom
		// remains even if no hopper available
		public static UInt16 ExtractInhibitMask(this List<CLSdriver.HopperData> _hopperDatas)
		{
			// The high byte is always set, so those 8 bits are never inhibited. Only the low byte
			// varies per hopper.
			UInt16 mask = 0xFF00;
			foreach (var h in _hopperDatas)
			{
				// A hopper routed to Stacker or Cashbox keeps its coins and contributes nothing;
				// any other route sets bit coinType, which the driver reads back as Overflow.
				// A coinType of 8 or more lands in the preset high byte, and a shift of 16 or more
				// is lost in the UInt16 cast. Example: hoppers with coin types 0 and 2, both
				// routed to Overflow, give 0xFF05.
				mask |= (UInt16)((h.Route == BRITEVEX.dotnet.device.CashUnitKind.Stacker || h.Route == BRITEVEX.dotnet.device.CashUnitKind.Cashbox ? 0 : 1) << h.coinType);
			}
			return mask;
		}

		// tools
		public static string ToHex(this byte[] data)
		{
			return System.BitConverter.ToString(data).ToUpper();
		}

		public static string ToHex(this byte[] data, int startIndex, int len)
		{
			// Throws if startIndex plus len runs past the end of data. A len of 0 gives an empty
			// string.
			return System.BitConverter.ToString(data, startIndex, len).ToUpper();
		}

		public static string ToCashCountString(this BRITEVEX.dotnet.device.CashCount cc)
		{
			return string.Format("{0}x{1}", cc.Denomination.Value, cc.Count);
		}

		public static string ToCashCountList(this List<BRITEVEX.dotnet.device.CashCount> list)
		{
			string ret = "";
			foreach (var cc in list) ret += ", " + cc.ToCashCountString();
			// Removes the leading ", " left by the loop; an empty list returns "".
			if (ret.Length >= 2) ret = ret.Substring(2);
			return ret;
		}

	}
}
