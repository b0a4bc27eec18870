/*
 * Defines the callback signatures that a device uses to report cash, intermediate steps, completed
 * operations and status changes, the argument classes those callbacks carry, the driver exception
 * and a marker attribute. Each callback passes the CashUnitType of the device that raised it
 * beside its arguments.
 */
using System;

namespace BRITEVEX.dotnet.device
{
    /// <summary>
    /// The cashUnitType argument lets one handler attached to several devices tell which one
    /// reported.
    /// </summary>
    public delegate void CashOccured(CashOrder cashOrder, CashUnitType cashUnitType);
    public delegate void IntermediateOccured(OperationEventArgs e, CashUnitType cashUnitType);
    public delegate void OperationCompleted(OperationEventArgs e, CashUnitType cashUnitType);
    public delegate void StatusOccured(StatusChangedEventArgs e, CashUnitType cashUnitType);

    public class OperationEventArgs : EventArgs
    {
        /// <summary>
        /// Every value is fixed at construction except Data, which can be replaced afterwards.
        /// </summary>
        public OperationEventArgs(int id, OperationType operationType, IntermediateEvent intermediateEvent, ErrorCode errorCode, object data)
        {
            Id = id;
            OperationType = operationType;
            IntermediateEvent = intermediateEvent;
            ErrorCode = errorCode;
            Data = data;
        }

        public int Id { get; }
        public OperationType OperationType { get; }
        public IntermediateEvent IntermediateEvent { get; }
        public ErrorCode ErrorCode { get; }
        public object Data { get; set; }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(int id, StatusChanged statusChanged, ErrorCode errorCode, object data)
        {
            Id = id;
            StatusChanged = statusChanged;
            ErrorCode = errorCode;
            Data = data;
        }

        public int Id { get; }
        public StatusChanged StatusChanged { get; }
        public ErrorCode ErrorCode { get; }
        public object Data { get; set; }
    }

    public class LanviLinException : Exception
    {
        /// <summary>
        /// The message joins the code and the unit type, e.g. ErrorCode.Busy with CashUnitType.COIN
        /// gives "Busy [COIN]".
        /// </summary>
        public LanviLinException(ErrorCode errorCode, CashUnitType cashUnitType, Exception innerException)
            : base(string.Format("{0} [{1}]", errorCode, cashUnitType), innerException)
        {
            ErrorCode = errorCode;
            CashUnitType = cashUnitType;
        }

        public ErrorCode ErrorCode { get; }
        public CashUnitType CashUnitType { get; }
    }

    /// <summary>Marks a driver method that may be invoked by name from outside.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MethodInvokableAttribute : Attribute
    {
    }
}
