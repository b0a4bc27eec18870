/*
 * Converts the native wrapper's enums and records into their counterparts in the target device
 * namespace, using extension methods that share the name ToLanviLinType and are chosen by source
 * type, plus a few helpers that produce text, a capacity figure and a device part type. The enum
 * converters map member to member. Every enum ToLanviLinType except the DeviceStatus one throws
 * KeyNotFoundException for a source value it does not list, so each new member of a wrapper enum
 * needs its own case here. The CashUnit converter calls the CashUnitKind and CashUnitStatus
 * converters for each logical unit, so an unmapped kind or status makes the whole array conversion
 * throw. The class holds no state, and its methods can be called in any order.
 */
using BNRNativeWrapper;
using BNRNativeWrapper.CashUnit;
using BNRNativeWrapper.Module;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Helpers.ToType
{
    /// <summary>
    /// Extension methods only; call sites need the Helpers.ToType namespace in scope to see them as
    /// instance calls on wrapper values.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Maps four cash unit kinds by identical name. Any other value throws
        /// KeyNotFoundException, and the CashUnit array converter below calls this once for each
        /// logical unit.
        /// </summary>
        public static BRITEVEX.dotnet.device.CashUnitKind ToLanviLinType(this BNRNativeWrapper.CashUnit.CashUnitKind value)
        {
            switch (value)
            {
                case BNRNativeWrapper.CashUnit.CashUnitKind.BillRecycling:
                    return BRITEVEX.dotnet.device.CashUnitKind.BillRecycling;

                case BNRNativeWrapper.CashUnit.CashUnitKind.BillCassette:
                    return BRITEVEX.dotnet.device.CashUnitKind.BillCassette;

                case BNRNativeWrapper.CashUnit.CashUnitKind.BillReject:
                    return BRITEVEX.dotnet.device.CashUnitKind.BillReject;

                case BNRNativeWrapper.CashUnit.CashUnitKind.BillStacker:
                    return BRITEVEX.dotnet.device.CashUnitKind.BillStacker;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Most statuses keep their name, but NoCashUnit becomes NoBox and Ok becomes OK, so
        /// searching the target enum by the source name misses those two. An unlisted status throws
        /// KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device.CashUnitStatus ToLanviLinType(this BNRNativeWrapper.CashUnit.CashUnitStatus value)
        {
            switch (value)
            {
                case CashUnitStatus.Empty:
                    return BRITEVEX.dotnet.device.CashUnitStatus.Empty;

                case CashUnitStatus.Inoperative:
                    return BRITEVEX.dotnet.device.CashUnitStatus.Inoperative;

                case CashUnitStatus.Manip:
                    return BRITEVEX.dotnet.device.CashUnitStatus.Manip;

                case CashUnitStatus.Missing:
                    return BRITEVEX.dotnet.device.CashUnitStatus.Missing;

                // Renamed on the target side: the wrapper's NoCashUnit corresponds to NoBox.
                case CashUnitStatus.NoCashUnit:
                    return BRITEVEX.dotnet.device.CashUnitStatus.NoBox;

                case CashUnitStatus.NoValid:
                    return BRITEVEX.dotnet.device.CashUnitStatus.NoValid;

                case CashUnitStatus.Ok:
                    return BRITEVEX.dotnet.device.CashUnitStatus.OK;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Maps thirteen unit types onto the CU_-prefixed constants of _CashUnitType. The CashUnit
        /// array converter does not use this method; it sets its Type to Bill directly. Any other
        /// value throws KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device._CashUnitType ToLanviLinType(this BNRNativeWrapper.CashUnit.CashUnitType value)
        {
            switch (value)
            {
                case CashUnitType.BillCassette:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_CASSETTE;

                case CashUnitType.BillEcofeedBox:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_ECOFEED_BOX;

                case CashUnitType.BillMoveable:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_MOVEABLE;

                case CashUnitType.BillRecycler:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_RECYCLER;

                case CashUnitType.BillReject:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_REJECT;

                case CashUnitType.BillRetractingCassette:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_RETRACTING_CASSETTE;

                case CashUnitType.BillServiceBox:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_SERVICE_BOX;

                case CashUnitType.BillStacker:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_BILL_STACKER;

                case CashUnitType.Coin:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_COIN;

                case CashUnitType.CoinCashbox:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_COIN_CASHBOX;

                case CashUnitType.CoinRetractingCassette:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_COIN_RETRACTING_CASSETTE;

                case CashUnitType.Digit:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_DIGIT;

                case CashUnitType.Image:
                    return BRITEVEX.dotnet.device._CashUnitType.CU_IMAGE;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Only Connected maps to Connected. Every other DeviceStatus value falls to Disconnected
        /// instead of throwing, so an unexpected state reads as a lost device.
        /// </summary>
        public static BRITEVEX.dotnet.device.DeviceStatusCode ToLanviLinType(this BNRNativeWrapper.DeviceStatus value)
        {
            switch (value)
            {
                case BNRNativeWrapper.DeviceStatus.Connected:
                    return BRITEVEX.dotnet.device.DeviceStatusCode.Connected;

                default:
                    return BRITEVEX.dotnet.device.DeviceStatusCode.Disconnected;
            }
        }

        /// <summary>
        /// Maps twenty-three error codes by identical name: twelve generic XFS4_ERR_ codes,
        /// including XFS4_ERR_OK so success results convert too, and eleven BNR_XFS4_ERR_ device
        /// codes. A code outside this list throws KeyNotFoundException, so the caller gets an
        /// exception rather than a converted error.
        /// </summary>
        public static BRITEVEX.dotnet.device.ErrorCode ToLanviLinType(this BnrXfsErrorCode value)
        {
            switch (value)
            {
                case BnrXfsErrorCode.XFS4_ERR_CANCELLED:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_CANCELLED;

                case BnrXfsErrorCode.XFS4_ERR_OK:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_OK;

                case BnrXfsErrorCode.XFS4_ERR_FILEIO:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_FILEIO;

                case BnrXfsErrorCode.XFS4_ERR_HARDWARE:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_HARDWARE;

                case BnrXfsErrorCode.XFS4_ERR_MANIP:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_MANIP;

                case BnrXfsErrorCode.XFS4_ERR_SEQUENCE:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_SEQUENCE;

                case BnrXfsErrorCode.XFS4_ERR_NOT_SUPP:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_NOT_SUPP;

                case BnrXfsErrorCode.XFS4_ERR_CONNECTION:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_CONNECTION;

                case BnrXfsErrorCode.XFS4_ERR_USER_ERROR:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_USER_ERROR;

                case BnrXfsErrorCode.XFS4_ERR_INVALID_DATA:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_INVALID_DATA;

                case BnrXfsErrorCode.XFS4_ERR_TIMEOUT:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_TIMEOUT;

                case BnrXfsErrorCode.XFS4_ERR_ALIGN:
                    return BRITEVEX.dotnet.device.ErrorCode.XFS4_ERR_ALIGN;

                // From here on are the device-specific BNR_ codes; each keeps its name on the
                // target side.
                case BnrXfsErrorCode.BNR_XFS4_ERR_BILL_JAM:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_BILL_JAM;

                case BnrXfsErrorCode.BNR_XFS4_ERR_BILL_TAKEN:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_BILL_TAKEN;

                case BnrXfsErrorCode.BNR_XFS4_ERR_CASH_FULL:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_CASH_FULL;

                case BnrXfsErrorCode.BNR_XFS4_ERR_CASHBOX_NOT_FITTED:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_CASHBOX_NOT_FITTED;

                case BnrXfsErrorCode.BNR_XFS4_ERR_CASHBOX_REMOVED:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_CASHBOX_REMOVED;

                case BnrXfsErrorCode.BNR_XFS4_ERR_CASHU_MISSING:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_CASHU_MISSING;

                case BnrXfsErrorCode.BNR_XFS4_ERR_COUNT_CONFIRM:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_COUNT_CONFIRM;

                case BnrXfsErrorCode.BNR_XFS4_ERR_COUNT_FAILED:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_COUNT_FAILED;

                case BnrXfsErrorCode.BNR_XFS4_ERR_INVALID_CURRENCY:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_INVALID_CURRENCY;

                case BnrXfsErrorCode.BNR_XFS4_ERR_NOT_DISPENSABLE:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_NOT_DISPENSABLE;

                case BnrXfsErrorCode.BNR_XFS4_ERR_TOO_MANY_ITEMS:
                    return BRITEVEX.dotnet.device.ErrorCode.BNR_XFS4_ERR_TOO_MANY_ITEMS;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Only two intermediate events are mapped. Any other event throws KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device.IntermediateEvent ToLanviLinType(this BNRNativeWrapper.IntermediateEvents value)
        {
            switch (value)
            {
                case IntermediateEvents.Execute:
                    return BRITEVEX.dotnet.device.IntermediateEvent.Execute;

                case IntermediateEvents.InputBillAcknowledge:
                    return BRITEVEX.dotnet.device.IntermediateEvent.InputBillAcknowledge;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Maps five operational health levels one to one; an unlisted level throws
        /// KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device.OperationalStatus ToLanviLinType(this BNRNativeWrapper.Module.OperationalStatus value)
        {
            switch (value)
            {
                case OperationalStatus.Good:
                    return BRITEVEX.dotnet.device.OperationalStatus.Good;

                case OperationalStatus.Operational:
                    return BRITEVEX.dotnet.device.OperationalStatus.Operational;

                case OperationalStatus.Poor:
                    return BRITEVEX.dotnet.device.OperationalStatus.Poor;

                case OperationalStatus.Unknown:
                    return BRITEVEX.dotnet.device.OperationalStatus.Unknown;

                case OperationalStatus.Unoperational:
                    return BRITEVEX.dotnet.device.OperationalStatus.Unoperational;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Maps thirteen operation ids to operation types with the same names. Any id not listed
        /// throws KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device.OperationType ToLanviLinType(this OperationId value)
        {
            switch (value)
            {
                case OperationId.CashType:
                    return BRITEVEX.dotnet.device.OperationType.CashType;

                case OperationId.Close:
                    return BRITEVEX.dotnet.device.OperationType.Close;

                case OperationId.DevicesInfo:
                    return BRITEVEX.dotnet.device.OperationType.DevicesInfo;

                case OperationId.MakeNoteFloat:
                    return BRITEVEX.dotnet.device.OperationType.MakeNoteFloat;

                case OperationId.Open:
                    return BRITEVEX.dotnet.device.OperationType.Open;

                case OperationId.SetInhibitStatus:
                    return BRITEVEX.dotnet.device.OperationType.SetInhibitStatus;

                case OperationId.SetInlet:
                    return BRITEVEX.dotnet.device.OperationType.SetInlet;

                case OperationId.SetOutlet:
                    return BRITEVEX.dotnet.device.OperationType.SetOutlet;

                case OperationId.Stop:
                    return BRITEVEX.dotnet.device.OperationType.Stop;

                case OperationId.AcceptingMoney:
                    return BRITEVEX.dotnet.device.OperationType.AcceptingMoney;

                case OperationId.Dispense:
                    return BRITEVEX.dotnet.device.OperationType.Dispense;

                case OperationId.SetCurrency:
                    return BRITEVEX.dotnet.device.OperationType.SetCurrency;

                case OperationId.UserRequested:
                    return BRITEVEX.dotnet.device.OperationType.UserRequested;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Maps eight status-change notifications by name; any other notification throws
        /// KeyNotFoundException.
        /// </summary>
        public static BRITEVEX.dotnet.device.StatusChanged ToLanviLinType(this BNRNativeWrapper.StatusChanged value)
        {
            switch (value)
            {
                case StatusChanged.CashDataAvailable:
                    return BRITEVEX.dotnet.device.StatusChanged.CashDataAvailable;

                case StatusChanged.ReleasedAvailable:
                    return BRITEVEX.dotnet.device.StatusChanged.ReleasedAvailable;

                case StatusChanged.BlackListedAvailable:
                    return BRITEVEX.dotnet.device.StatusChanged.BlackListedAvailable;

                case StatusChanged.KeyPressed:
                    return BRITEVEX.dotnet.device.StatusChanged.KeyPressed;

                case StatusChanged.CashBoxChanged:
                    return BRITEVEX.dotnet.device.StatusChanged.CashBoxChanged;

                case StatusChanged.BillStorageChanged:
                    return BRITEVEX.dotnet.device.StatusChanged.BillStorageChanged;

                case StatusChanged.CashUnitStatusChanged:
                    return BRITEVEX.dotnet.device.StatusChanged.CashUnitStatusChanged;

                case StatusChanged.FullError:
                    return BRITEVEX.dotnet.device.StatusChanged.FullError;

                default:
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Builds a new CashOrder from the wrapper's order. The currency code is copied and a
        /// literal 0 is passed as the Currency constructor's second argument. Amount, Cashbox and
        /// the item list are copied into a Denomination. Each item becomes a
        /// DenominationItem(Count, Unit), and ToArray collects the items into an array. A null
        /// Items sequence makes Select throw ArgumentNullException.
        /// </summary>
        public static BRITEVEX.dotnet.device.CashOrder ToLanviLinType(this XfsCashOrder value)
        {
            return new BRITEVEX.dotnet.device.CashOrder()
            {
                Currency = new BRITEVEX.dotnet.device.Currency(value.Currency.CurrencyCode, 0),
                Denomination = new BRITEVEX.dotnet.device.Denomination(
                value.Denomination.Amount,
                value.Denomination.Cashbox,
                value.Denomination.Items.Select(x => new BRITEVEX.dotnet.device.DenominationItem(x.Count, x.Unit)).ToArray())
            };
        }

        /// <summary>
        /// Turns one wrapper cash unit into an array with one entry per logical cash unit. Each
        /// entry gets a single DenominationItem whose count and unit come from the logical unit's
        /// Count and Number. Its status comes from the physical unit, so logical units that share a
        /// physical unit report the same status. The result is sorted by the numeric order of Kind,
        /// then by Denomination.Amount, and OrderBy is stable for ties. For example, two recycling
        /// units worth 2000 and 500 come out as 500 then 2000.
        /// </summary>
        public static BRITEVEX.dotnet.device.CashUnit[] ToLanviLinType(this BNRNativeWrapper.CashUnit.CashUnit value)
        {
            return value.LogicalCashUnits.Select(x =>
            {
                var result = new BRITEVEX.dotnet.device.CashUnit();
                // Currency is built here in the same form as in the CashOrder converter, with the
                // code copied and the literal 0 as the second argument.
                result.Currency = new BRITEVEX.dotnet.device.Currency(x.CashType.CurrencyCode, 0);
                // The denomination value comes from CashType.Value, and 0 fills the slot that the
                // CashOrder converter fills from Cashbox. The single item pairs the logical unit's
                // Count with its Number.
                result.Denomination = new BRITEVEX.dotnet.device.Denomination(
                    x.CashType.Value,
                    0,
                    new BRITEVEX.dotnet.device.DenominationItem[] { new BRITEVEX.dotnet.device.DenominationItem(x.Count, x.Number) });

                // Throws KeyNotFoundException for an unmapped kind, and this aborts the conversion
                // of the whole array.
                result.Kind = x.CuKind.ToLanviLinType();
                result.Name = x.PhysicalCashUnit.Name;
                result.Status = x.PhysicalCashUnit.Status.ToLanviLinType();
                // Type is always Bill here, whatever the wrapper reports, because the CashUnitType
                // converter above is not consulted.
                result.Type = BRITEVEX.dotnet.device.CashUnitType.Bill;
                // UnitId repeats the Number already used as the unit of the single
                // DenominationItem, so the two values always match.
                result.UnitId = x.Number;
                return result;
            }).OrderBy(x => x.Kind).ThenBy(x => x.Denomination.Amount).ToArray();
        }

        /// <summary>
        /// Copies Description and Name into a new Identification, passing them as the first and
        /// second constructor arguments.
        /// </summary>
        public static BRITEVEX.dotnet.device.Identification ToLanviLinType(this BNRNativeWrapper.Module.Identification value)
        {
            return new BRITEVEX.dotnet.device.Identification(value.Description, value.Name);
        }

        /// <summary>
        /// Gives a fixed figure from the physical unit's name, compared in upper case so "re2"
        /// matches "RE2". RE1, RE3 and RE5 give 30; RE2, RE4 and RE6 give 60. Any other name gives
        /// 0 rather than an error. A null Name throws NullReferenceException from ToUpper.
        /// </summary>
        public static Int32 ToCapability(this PhysicalCashUnit pcu)
        {
            switch (pcu.Name.ToUpper())
            {
                case "RE1":
                case "RE3":
                case "RE5":
                    return 30;

                case "RE2":
                case "RE4":
                case "RE6":
                    return 60;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Renders the cash levels as one comma-separated line. Each entry is the denomination
        /// value divided by 100, the currency code and the level. For example, a value of 500 in
        /// EUR at level 3 appears as "5 EUR [LEVEL:3]". A null array throws when foreach starts.
        /// </summary>
        public static String ToText(this BRITEVEX.dotnet.device.CashLevel[] value)
        {
            var builder = new StringBuilder();
            // Every item adds a trailing ", ", including the last one; the two characters left
            // over after the last item are cut off below.
            foreach (var item in value)
                builder.Append($"{item.Denomination.Value / 100} {item.Denomination.CurrencyCode} [LEVEL:{item.Level}], ");
            // Only an empty array leaves the builder shorter than two characters, because each
            // item adds at least ", ". In that case the empty string is returned without cutting
            // anything.
            if (builder.Length < 2)
                return builder.ToString();
            // Drops the final ", " appended after the last item; for instance "5 EUR [LEVEL:3], "
            // becomes "5 EUR [LEVEL:3]".
            return builder.ToString().Substring(0, builder.Length - 2);
        }

        /// <summary>
        /// Joins the three version parts with dots, so Major 1, Minor 12 and Service 0 give
        /// "1.12.0".
        /// </summary>
        public static String ToText(this BNRNativeWrapper.Module.FullVersion version)
        {
            return $"{version.Major}.{version.Minor}.{version.Service}";
        }

        /// <summary>
        /// Sorts a bill storage status into a device part. Disconnected and InvalidConfiguration
        /// map to AcceptorPart, and FullFailure and FullJammed map to DispenserPart. Every other
        /// status, including any not listed, maps to UnknownPart instead of throwing.
        /// </summary>
        public static BRITEVEX.dotnet.device.DevicePartType ToErrorSeverity(this BNRNativeWrapper.Module.BillStorageStatus status)
        {
            switch (status)
            {
                case BNRNativeWrapper.Module.BillStorageStatus.Disconnected:
                case BNRNativeWrapper.Module.BillStorageStatus.InvalidConfiguration:
                    return BRITEVEX.dotnet.device.DevicePartType.AcceptorPart;

                case BNRNativeWrapper.Module.BillStorageStatus.FullFailure:
                case BNRNativeWrapper.Module.BillStorageStatus.FullJammed:
                    return BRITEVEX.dotnet.device.DevicePartType.DispenserPart;

                default:
                    return BRITEVEX.dotnet.device.DevicePartType.UnknownPart;
            }
        }
    }
}
