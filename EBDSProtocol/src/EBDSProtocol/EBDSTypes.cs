namespace EBDSprotocol
{
    /// <summary>States of EBDSRxBuffer's frame parser, in the order a frame arrives.</summary>
    public enum StatusBuffer
    {
        STX,
        LEN,
        DATA,
        ETX,
        CHK,
        END
    }

    /// <summary>Message type: the high nibble of the control byte.</summary>
    public enum MessageType : byte
    {
        DeviceOmnibus = 0x20,
        AUXILIARY_COMMANDS = 0x60,
        EXTENDED_COMMANDS = 0x70
    }

    /// <summary>Subtype of an extended command (second byte of request and reply).</summary>
    public enum Subtypes : byte
    {
        REQUEST_RECYCLER_NOTE_PROCESSING_STATUS = 0x10,
        REQUEST_RECYCLER_NOTE_TABLE = 0x11,
        SET_RECYCLER_NOTE_VALUE_ENABLES = 0x12,
        DISPENSE_BILLS = 0x13,
        FLOAT_BILLS = 0x14,
        CANCEL_DISPENSE = 0x15,
        MISSING_NOTE_REPORT = 0x16,
        REQUEST_PHYSICAL_RECYCLER_STATUS = 0x17,
        REQUEST_PHYSICAL_ORDER_CONTENT = 0x18,
        LAST_CASH_MOVEMENT_SUMMARY = 0x19
    }

    /// <summary>Device type: bits 1-2 of the control byte.</summary>
    public enum DEVICETYPE : byte
    {
        BILL_RECYCLER = 0
    }

    /// <summary>What to do with the note held in escrow.</summary>
    public enum DoumentCommand
    {
        CMD_STACK_TO_ESCROW,
        CMD_RETURN,
        CMD_STACK_TO_RECYCLER,
        CMD_STACK_TO_CASHBOX
    }
}
