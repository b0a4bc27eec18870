using System;
using System.Collections.Generic;

namespace MELMELIN.SmartCoin
{
    /// <summary>
    /// Available error codes for device 
    /// </summary>
    public enum NoteErrorDataCode
    {
        /// <summary>The note entered the device near to a closed gate.</summary>
        NOTE_NOT_CORRECTLY_DETECTED,
        /// <summary>A note is jammed during transport in the device.</summary>
        NOTE_JAMMED_IN_TRANSPORT,
        /// <summary>The cashbox faulty, removed or failed to operate correctly.</summary>
        CASHBOX_ERROR,
        /// <summary>Unit couldn't continue making the payout.</summary>
        PAYOUT_STALLED,
        /// <summary>A payout was cancelled due to the termination of polling during the process.</summary>
        PAYOUT_CANCELLED_DUE_TO_POLL_TIMEOUT,
    }

    /// <summary>
    /// Available error codes for device 
    /// </summary>
    public enum SSP_ENABLE_STATUS
    {
        /// <summary>Handler was enabled successfully.</summary>
        SSP_ENABLE_OK,
        /// <summary>No device is connected.</summary>
        SSP_ENABLE_NO_DEVICE_CONNECTED,
        /// <summary>Status error code.</summary>
        SSP_ENABLE_INVALID_CURRENCY_DETECT,
        /// <summary>Status error code.</summary>
        SSP_ENABLE_BUSY,
        /// <summary>Status error code.</summary>
        SSP_ENABLE_EMPTY_ONLY,
        /// <summary>Status error code.</summary>
        SSP_ENABLE_DEVICE_ERROR,
    }

    /// <summary>
    /// Holds information about error code and the notes involved
    /// </summary>
    [Serializable()]
    public class NoteErrorData
    {
        /// <summary>
        /// Error code
        /// </summary>
        public NoteErrorDataCode ErrorCode;

        /// <summary>
        /// Data relative to the error
        /// </summary>
        public List<ChannelData> Data;

        /// <summary>
        /// NoteErrorData constructor
        /// </summary>
        public NoteErrorData()
        {
            // Data starts as an empty list, not null, so callers can add or enumerate channels
            // without a null check even when no note is tied to the error.
            Data = new List<ChannelData>();
            // This is the first enum member, the same value the field would hold by default; a
            // fresh instance reports it until a real code is assigned.
            ErrorCode = NoteErrorDataCode.NOTE_NOT_CORRECTLY_DETECTED;
        }
    }

    /// <summary>
    /// Holds information about the configuration of a device
    /// </summary>
    [Serializable()]
    public class ConfigurationData : ICloneable
    {
        /// <summary>
        /// Cashbox notes near max level
        /// </summary>
        public int CashboxNearMax; // cashbox notes near max

        /// <summary>
        /// Cashbox max level
        /// </summary>
        public int CashboxMax; // cashbox max

        /// <summary>
        /// Cashbox type
        /// </summary>
        public int CashboxType;

        /// <summary>
        /// ConfigurationData constructor
        /// </summary>
        public ConfigurationData()
        {
            // All three levels start at zero, which is what the fields would hold anyway, so a new
            // instance carries no capacity limits until they are set.
            CashboxMax = 0;
            CashboxNearMax = 0;
            CashboxType = 0;
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public object Clone()
        {
            // Every field is an int, so copying the values gives a fully independent copy; a
            // reference-type field added here would be shared between copies unless it is copied
            // explicitly.
            return new ConfigurationData
            {
                CashboxMax = CashboxMax,
                CashboxNearMax = CashboxNearMax,
                CashboxType = CashboxType
            };
        }
    }
}
