/*
 * Wraps a native cash-handling driver in a managed class. Most public members allocate unmanaged
 * memory when the native call needs a struct, call NativeLibWrapper, and free that memory. They
 * turn a failing return code into an exception by passing the negated code to BnrExceptionFactory.
 * Results of asynchronous work come back through three native callbacks handed over by Open or
 * OpenWithSerialNr. These decode the raw pointer by status, operation or reason code and re-raise
 * static events, firing CashOccuredEvent first whenever a cash order is decoded. Module properties
 * query the module list afresh on every access.
 */
using BNRNativeWrapper.CashUnit;
using BNRNativeWrapper.Module;
using BNRNativeWrapper.Module.Bundler;
using BNRNativeWrapper.Module.Cashbox;
using BNRNativeWrapper.Module.Loader;
using BNRNativeWrapper.Module.MainModule;
using BNRNativeWrapper.Module.Recycler;
using BNRNativeWrapper.Module.Spine;
using SM.Devices.Ixrifen.Native.Devices.Service;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper
{


  /// <summary>
  /// The events are static, so every Bnr instance raises the same events and subscribers receive
  /// callbacks from any open instance.
  /// </summary>
  public class Bnr : IDisposable
  {
    /// <summary>
    /// Builds each native callback delegate once so that Open and OpenWithSerialNr pass the same
    /// instances that the fields below keep alive.
    /// </summary>
    public unsafe Bnr()
    {
      _operationCompleteCallback = NativeOperationCompletedCb;
      _statusCallback = new NativeStatusOccured(NativeStatusOccuredCb);
      _intermediateCallback = NativeIntermediateOccuredCb;
    }

    #region Events

    #region Status changed Event
    /// <summary>
    /// Raised from the native status callback, after any CashOccuredEvent that the same status
    /// triggers.
    /// </summary>
    public static event StatusOccured StatusOccuredEvent;
    /// <summary>
    /// Chooses how to read nativeData by status code. DeviceStatus gives a raw int, and KeyPressed
    /// gives an int cast to StatusChanged. BillTaken and BillRetracted give a cash order, and any
    /// code from CashUnitStatusChanged through BillStorageChanged gives a CashUnit. Any other code,
    /// or a null pointer, leaves details null.
    /// </summary>
    static unsafe void NativeStatusOccuredCb(int status, int result, int extendedResult, void* nativeData)
    {
      try
      {
        IntPtr data = (IntPtr)nativeData;
        object details = null;
        if (data != IntPtr.Zero)
        {
          if (status == (int)StatusChanged.DeviceStatus) {
            details = Marshal.ReadInt32(data);
          }
          else if (status == (int)StatusChanged.KeyPressed) {
            details = (StatusChanged) Marshal.ReadInt32(data);
          }
          else if (status == (int)StatusChanged.StatusBillTaken || status == (int)StatusChanged.StatusBillRetracted)
          {
            var xfsCashOrder = new XfsCashOrder(data);
            // The cash order is raised on CashOccuredEvent before the status event, so cash
            // subscribers see it first.
            raise_CashOccured(xfsCashOrder);
            details = xfsCashOrder;
          }
          else if (status >= (int)StatusChanged.CashUnitStatusChanged && status <= (int)StatusChanged.BillStorageChanged) {
            details = new CashUnit.CashUnit(data);
          }
        }

        // The raw ints are cast to enums without checking, so a code the enums do not define still
        // reaches handlers as a numeric enum value.
        raise_StatusOccured((StatusChanged)status, (BnrXfsErrorCode)result, (BnrXfsErrorCode)extendedResult, details);
      }
      catch (NullReferenceException e) 
      {
        
        // A NullReferenceException from decoding or from a handler is only written to the console
        // and does not travel back into the native caller.
        Console.WriteLine("NullReferenceException on StatusOccured: {0}", e);
      }
    }

    /// <summary>
    /// Copies the event to a local first, so a handler that unsubscribes between the null check and
    /// the call cannot make the invoke run on null.
    /// </summary>
    static void raise_StatusOccured(StatusChanged status, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object details)
    {
      StatusOccured handler = StatusOccuredEvent;

      if (handler != null)
      {        
        handler(status, result, extendedResult, details);
      }
    }
    #endregion

    #region Operation complete event
    public static event OperationCompleted OperationCompletedEvent;
    /// <summary>
    /// Decodes the completion data by operation id. Ids from Dispense through Denominate and from
    /// CashIn through Retract, both inclusive, become a cash order. Empty and id 6128 become a
    /// CashUnit. Every other id, or a null pointer, gives null details.
    /// </summary>
    static void NativeOperationCompletedCb(int identificationId, int operationId, int result, int extendedResult, IntPtr data)
    {
      object details = null;
      if (data != IntPtr.Zero)
      {        
          if ((operationId >= (int)OperationId.Dispense && operationId <= (int)OperationId.Denominate) ||
            (operationId >= (int)OperationId.CashIn && operationId <= (int)OperationId.Retract))
          {
            var xfsCashOrder = new XfsCashOrder(data);
            raise_CashOccured(xfsCashOrder);
            details = xfsCashOrder;            
          }
          else if (operationId == (int)OperationId.Empty || operationId == 6128)
            details = new CashUnit.CashUnit(data);
      }
      // Unlike the status and intermediate callbacks, nothing here catches exceptions, so a
      // throwing handler propagates into the native caller.
      raise_OperationComplete(identificationId, (OperationId)operationId, (BnrXfsErrorCode)result, (BnrXfsErrorCode)extendedResult, details);
    }
    

    static void raise_OperationComplete(
      int identificationId,
      OperationId operationId,
      BnrXfsErrorCode result,
      BnrXfsErrorCode extendedResult,
      object details)
    {
      OperationCompleted handler = OperationCompletedEvent;

      if (handler != null)
      {
        handler(identificationId, operationId, result, extendedResult, details);
      }
    }

    #endregion

    #region Intermediate Event
    public static event IntermediateOccured IntermediateOccuredEvent;
    /// <summary>
    /// Details are decoded only for CashIn operations with a non-null pointer. SubCashin gives a
    /// cash order, which is also raised on CashOccuredEvent. BccInserted gives an ANSI string, and
    /// InputRefused gives an int. Any other reason, or any other operation, yields null.
    /// </summary>
    static unsafe void NativeIntermediateOccuredCb(int identificationId, int operationId, int reason, void* nativeData)
    {
      IntPtr data = (IntPtr)nativeData;
      object details = null;
      if (data != IntPtr.Zero)
      {
        if(operationId == (int)OperationId.CashIn)
        {
          switch (reason)
          {
            case (int)IntermediateEvents.SubCashin:
              var xfsCashOrder = new XfsCashOrder(data);
              raise_CashOccured(xfsCashOrder);
              details = xfsCashOrder;
              break;
            case (int)IntermediateEvents.BccInserted:
              details = Marshal.PtrToStringAnsi(data);
              break;
            case (int)IntermediateEvents.InputRefused:
              details = Marshal.ReadInt32(data);
              break;
            default:              
              details = null;
              break;
          }
        }   
      }
 
      // Only the raise is guarded. An exception while building the cash order above is not caught
      // here.
      try
      {
        raise_IntermediateOccured(identificationId, (OperationId)operationId, (IntermediateEvents)reason, details);
      }
      catch (NullReferenceException e)
      {

        Console.WriteLine("NullReferenceException on IntermediateOccured: {0}", e);
      }
    }    

    static void raise_IntermediateOccured(
     int identificationId,
     OperationId operationId,
     IntermediateEvents reason,
     object data)
    {
      IntermediateOccured handler = IntermediateOccuredEvent;

      if (handler != null)
      {
        handler(identificationId, operationId, reason, data);
      }
    }

    #endregion

    #region CashOccured Event
    public static event CashOccured CashOccuredEvent;    

    /// <summary>
    /// Called from all three native callbacks whenever a cash order is decoded, always ahead of
    /// that callback's own event.
    /// </summary>
    static void raise_CashOccured(
     XfsCashOrder cashOrder)
    {
      CashOccured handler = CashOccuredEvent;

      if (handler != null)
      {
        handler(cashOrder);
      }
    }
    #endregion

    #endregion

    #region Methods

    /// <summary>
    /// A zero return means success. Any other value is negated before going to the factory, so -5
    /// produces CreateException(5).
    /// </summary>
    public void Cancel()
    {
      int result = NativeLibWrapper.bnr_Cancel();
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
    }

    public void CancelWaitingCashTaken()
    {
      int result = NativeLibWrapper.bnr_CancelWaitingCashTaken();
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
    }

    /// <summary>
    /// A positive result is returned to the caller. Zero or a negative value throws, so a return of
    /// 0 is treated as a failure here, unlike in Cancel.
    /// </summary>
    public int CashIn(int amount = 0, String currency = null)
    {
      // The driver takes the amount by pointer, so it is written into a 4-byte unmanaged int. The
      // default of 0 is passed through unchanged. The int is freed straight after the call.
      var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
      System.Runtime.InteropServices.Marshal.WriteInt32(ptr,amount);
      var result = NativeLibWrapper.bnr_CashIn(ptr, currency);
      // The buffer is freed before the result is checked, so it is released whether or not the
      // call then throws.
      System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Same convention as CashIn: only a positive result is returned, and zero or a negative value
    /// throws with the negated code.
    /// </summary>
    public int CashInEnd()
    {
      int result = NativeLibWrapper.bnr_CashInEnd();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    public int CashInRollback()
    {
      int result = NativeLibWrapper.bnr_CashInRollback();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    public int CashInStart()
    {
      int result = NativeLibWrapper.bnr_CashInStart();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Dispose(true) calls this method, so a failure here also surfaces as an exception from
    /// Dispose.
    /// </summary>
    public void Close()
    {
      int result = NativeLibWrapper.bnr_Close();
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
    }

    /// <summary>
    /// The marshalled cash unit is handed over as two pointers into the same buffer: one 4 bytes
    /// in, and one at the physical unit list. These offsets must match the layout that
    /// XfsCashUnit.ToUnmanagedStruct writes.
    /// </summary>
    public void ConfigureCashUnit(CashUnit.CashUnit cashUnit)
    {
      // The buffer is sized for the whole XfsCashUnit so that both list pointers passed below
      // point inside it.
      IntPtr pCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(XfsCashUnit)));
      cashUnit.ToUnmanagedStruct(pCashUnit);
      int logicalListOffset = 4;
      int physicalListOffset = (int)Marshal.OffsetOf(typeof(XfsCashUnit), "PhysicalCashUnitList");

      int result = NativeLibWrapper.bnr_ConfigureCashUnit((uint)cashUnit.TransportCount, pCashUnit + logicalListOffset, pCashUnit + physicalListOffset);

      // On failure the buffer is freed before throwing. On success the driver's edited struct is
      // read back from the same buffer before it is freed.
      if (result != 0)
      {
        Marshal.FreeHGlobal(pCashUnit);
        throw BnrExceptionFactory.CreateException(-result);
      }

      XfsCashUnit returnCashUnit = (XfsCashUnit)Marshal.PtrToStructure(pCashUnit, typeof(XfsCashUnit));
      cashUnit = new CashUnit.CashUnit(ref returnCashUnit);
      Marshal.FreeHGlobal(pCashUnit);
    }

    /// <summary>
    /// Builds a request listing explicit unit counts with the MixDenom algorithm. At most 20 items
    /// are copied, so 25 items send only the first 20 with Size 20, and 3 items send Size 3 with
    /// the other 17 slots left at default values.
    /// </summary>
    public int Denominate(XfsDenominationItem[] items)
    {
      XfsDispenseRequest dr = new XfsDispenseRequest();
      dr.MixNumber = (uint)ChangeAlgorithm.MixDenom;
      int numCopy = (20 <= items.GetLength(0)) ? 20 : items.GetLength(0);
      dr.Denomination.Size = (uint)numCopy;
      // The array must hold exactly 20 entries, as the marshalled struct layout expects, whatever
      // number of items are copied.
      dr.Denomination.Items = new XfsDenominationItem[20];
      for (int i = 0; i < numCopy; i++)
      {
        dr.Denomination.Items[i].Unit = items[i].Unit;
        dr.Denomination.Items[i].Count = items[i].Count;
      }

      IntPtr pDr = Marshal.AllocHGlobal(Marshal.SizeOf(dr));
      // The buffer is zeroed so that StructureToPtr with fDeleteOld true finds null pointers and
      // has nothing old to free.
      UnsafeMethods.memset(pDr, 0, (uint)Marshal.SizeOf(dr));
      Marshal.StructureToPtr(dr, pDr, true);

      var result = NativeLibWrapper.bnr_Denominate(pDr);
      Marshal.FreeHGlobal(pDr);
      // Only a negative result throws, so zero is returned as a normal result, unlike CashIn or
      // Eject.
      if (result < 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Converts the list to an array so that the array overload applies the same 20-item limit.
    /// </summary>
    public int Denominate(List<XfsDenominationItem> items)
    {
      return Denominate(items.ToArray());
    }

    /// <summary>
    /// Uses ChangeAlgorithm.MixAlgorithm by default.
    /// </summary>
    public int Denominate(int amount, String currencyCode)
    {
      return Denominate(amount, currencyCode, ChangeAlgorithm.MixAlgorithm);
    }

    /// <summary>
    /// Asks the driver to split an amount with the chosen algorithm. A currency code that is not
    /// exactly three characters returns -1 at once, without a native call and without throwing.
    /// </summary>
    public int Denominate(int amount, String currencyCode, ChangeAlgorithm algorithm)
    {
      if (currencyCode.Length != 3)
        return -1;

      XfsDispenseRequest dr = new XfsDispenseRequest();
      dr.MixNumber = (uint)algorithm;
      dr.Denomination.Amount = amount;
      dr.Currency.CurrencyCode = currencyCode;

      IntPtr pDr = Marshal.AllocHGlobal(Marshal.SizeOf(dr));
      UnsafeMethods.memset(pDr, 0, (uint)Marshal.SizeOf(dr));
      Marshal.StructureToPtr(dr, pDr, true);

      var result = NativeLibWrapper.bnr_Denominate(pDr);
      Marshal.FreeHGlobal(pDr);
      if (result < 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// This is the same request building as the array Denominate, with the same 20-item cap and
    /// MixDenom algorithm, but the request is sent to bnr_Dispense.
    /// </summary>
    public int Dispense(XfsDenominationItem[] items)
    {
      XfsDispenseRequest dr = new XfsDispenseRequest();
      dr.MixNumber = (uint)ChangeAlgorithm.MixDenom;
      int numCopy = (20 <= items.GetLength(0)) ? 20 : items.GetLength(0);
      dr.Denomination.Size = (uint)numCopy;
      dr.Denomination.Items = new XfsDenominationItem[20];
      for (int i = 0; i < numCopy; i++)
      {
        dr.Denomination.Items[i].Unit = items[i].Unit;
        dr.Denomination.Items[i].Count = items[i].Count;
      }

      IntPtr pDr = Marshal.AllocHGlobal(Marshal.SizeOf(dr));
      UnsafeMethods.memset(pDr, 0, (uint)Marshal.SizeOf(dr));
      Marshal.StructureToPtr(dr, pDr, true);

      var result = NativeLibWrapper.bnr_Dispense(pDr);
      Marshal.FreeHGlobal(pDr);
      if (result < 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Uses ChangeAlgorithm.MixAlgorithm, as the Denominate amount overload does.
    /// </summary>
    public int Dispense(int amount, String currencyCode)
    {
      return Dispense(amount, currencyCode, ChangeAlgorithm.MixAlgorithm);
    }

    /// <summary>
    /// As with Denominate by amount, a currency code of any length other than three returns -1
    /// without calling the driver.
    /// </summary>
    public int Dispense(int amount, String currencyCode, ChangeAlgorithm algorithm)
    {
      if (currencyCode.Length != 3)
        return -1;

      XfsDispenseRequest dr = new XfsDispenseRequest();
      dr.MixNumber = (uint)algorithm;
      dr.Denomination.Amount = amount;
      dr.Currency.CurrencyCode = currencyCode;

      IntPtr pDr = Marshal.AllocHGlobal(Marshal.SizeOf(dr));
      UnsafeMethods.memset(pDr, 0, (uint)Marshal.SizeOf(dr));
      Marshal.StructureToPtr(dr, pDr, true);

      var result = NativeLibWrapper.bnr_Dispense(pDr);
      Marshal.FreeHGlobal(pDr);
      if (result < 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Returns a positive result, and throws with the negated code on zero or below.
    /// </summary>
    public int Eject()
    {
      int result = NativeLibWrapper.bnr_Eject();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// The unit is named by pcuName. Only a positive result is returned.
    /// </summary>
    public int Empty(String pcuName, Boolean toFloat)
    {
      int result = NativeLibWrapper.bnr_Empty(pcuName, toFloat);
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Only a negative status throws. Zero or a positive status counts as success and is discarded.
    /// </summary>
    public void GenerateAuditReport(string pathFileName)
    {
      int status = NativeLibWrapper.bnr_GenerateAuditReport(pathFileName);
      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);
    }

    /// <summary>
    /// The USB helpers here treat zero as a failure as well, so only a positive result passes.
    /// </summary>
    public void KillUsbAndReload()
    {
      int result = NativeLibWrapper.usb_KillAndReload();
      if (result <= 0)
        throw BnrExceptionFactory.CreateException(-result);
    }

    /// <summary>
    /// Registers the three callbacks stored by the constructor. The events on this class fire only
    /// through these delegates. A nonzero result throws.
    /// </summary>
    public void Open()
    {
      int result = NativeLibWrapper.bnr_Open(_operationCompleteCallback, _statusCallback, _intermediateCallback);
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
    }

    /// <summary>
    /// The same as Open, but it selects the device by its serial number string.
    /// </summary>
    public void OpenWithSerialNr(String bnrSerialNr)
    {
      int result = NativeLibWrapper.bnr_OpenWithSerialNr(bnrSerialNr, _operationCompleteCallback, _statusCallback, _intermediateCallback);
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
    }

    public int Park()
    {
      int result = NativeLibWrapper.bnr_Park();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    public int Present()
    {
      int result = NativeLibWrapper.bnr_Present();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Only a zero result gets past the check, so this method can only return 0.
    /// </summary>
    public int Reboot()
    {
      int result = NativeLibWrapper.bnr_Reboot();
      if (result != 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    public int Reject()
    {
      int result = NativeLibWrapper.bnr_Reject();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Returns a positive result, and throws with the negated code on zero or below.
    /// </summary>
    public int Reset()
    {
      int result = NativeLibWrapper.bnr_Reset();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    public void ResetUsbDevice()
    {
      int result = NativeLibWrapper.usb_ResetDevice();
      if (result <= 0)
        throw BnrExceptionFactory.CreateException(-result);
    }

    /// <summary>
    /// The endPoint value is passed to the driver unchanged.
    /// </summary>
    public void ResetUsbPipe(int endPoint)
    {
      int result = NativeLibWrapper.usb_ResetEndpoint(endPoint);
      if (result <= 0)
        throw BnrExceptionFactory.CreateException(-result);
    }

    public int Retract()
    {
      int result = NativeLibWrapper.bnr_Retract();
      if (result <= 0)
      {
        throw BnrExceptionFactory.CreateException(-result);
      }
      return result;
    }

    /// <summary>
    /// Only a negative status throws, as in GenerateAuditReport.
    /// </summary>
    public void SaveHistoryReport(string reportInfo)
    {
      int status = NativeLibWrapper.bnr_SaveHistoryReport(reportInfo);
      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);
    }

    /// <summary>
    /// A non-negative status is returned. A negative one throws with its negated value.
    /// </summary>
    public int SelfTest()
    {
      int status = NativeLibWrapper.bnr_SelfTest();
      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);
      return status;
    }

    /// <summary>
    /// Uses the same marshalling and offsets as ConfigureCashUnit, but frees the buffer straight
    /// after the call. Nothing is read back, so the driver's result struct is not inspected.
    /// </summary>
    public void UpdateCashUnit(CashUnit.CashUnit cashUnit)
    {
      IntPtr pCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(XfsCashUnit)));
      cashUnit.ToUnmanagedStruct(pCashUnit);
      int logicalListOffset = 4;
      int physicalListOffset = (int)Marshal.OffsetOf(typeof(XfsCashUnit), "PhysicalCashUnitList");
      int result = NativeLibWrapper.bnr_UpdateCashUnit((uint)cashUnit.TransportCount, pCashUnit + logicalListOffset, pCashUnit + physicalListOffset);
      Marshal.FreeHGlobal(pCashUnit);

      if (result != 0)
        throw BnrExceptionFactory.CreateException(-result);
    }

    /// <summary>
    /// Marshals the given denominations into a fixed list with capacity 61. Size is set to the
    /// input length, and each entry is converted with ToStruct. Unused slots stay default.
    /// </summary>
    public int UpdateDenomination(XfsDenominationInfo[] denominationInfos)
    {
      XfsDenominationList denominationList = new XfsDenominationList();
      IntPtr pDenominationInfo = Marshal.AllocHGlobal(Marshal.SizeOf(denominationList));
      UnsafeMethods.memset(pDenominationInfo, 0, (uint)Marshal.SizeOf(denominationList));
      denominationList.MaxSize = 61;
      denominationList.Size = (uint)denominationInfos.Length;
      denominationList.Items = new XfsDenominationInfo[61];

      for (int i = 0; i < denominationInfos.Length; i++)
      {
        denominationList.Items[i] = denominationInfos[i].ToStruct();
      }

      // fDeleteOld is false here because the target buffer was zeroed above and holds no earlier
      // structure.
      Marshal.StructureToPtr(denominationList, pDenominationInfo, false);

      int status = NativeLibWrapper.bnr_UpdateDenominations(pDenominationInfo);
      Marshal.FreeHGlobal(pDenominationInfo);
      // Only a negative status throws, and a non-negative status is returned.
      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);
      return status;
    }

    #endregion

    #region Capabilities

    /// <summary>
    /// The out parameter is read back from the buffer before the status is checked. The buffer is
    /// freed before any exception is thrown.
    /// </summary>
    public int GetCapabilities(out XfsCapabilities capabilities)
    {            
      XfsCapabilities returnCapabilities = new XfsCapabilities();
      IntPtr pCapabilities = Marshal.AllocHGlobal(Marshal.SizeOf(returnCapabilities));
      UnsafeMethods.memset(pCapabilities, 0, (uint)Marshal.SizeOf(returnCapabilities));

      returnCapabilities.positionCapabilitiesList.MaxSize = 2;

      var status = NativeLibWrapper.bnr_GetCapabilities(pCapabilities);
      capabilities = (XfsCapabilities)Marshal.PtrToStructure(pCapabilities, typeof(XfsCapabilities));
      Marshal.FreeHGlobal(pCapabilities);
      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);

      return status;
    }

    /// <summary>
    /// The buffer is zeroed before marshalling with fDeleteOld true. A non-negative status is
    /// returned.
    /// </summary>
    public int SetCapabilities(XfsCapabilities capabilities)
    {
      int structSize = Marshal.SizeOf(typeof(XfsCapabilities));
      IntPtr pCaps = Marshal.AllocHGlobal(structSize);
      UnsafeMethods.memset(pCaps, 0, (uint)structSize);
      Marshal.StructureToPtr(capabilities, pCaps, true);
      var status = NativeLibWrapper.bnr_SetCapabilities(pCaps);
      Marshal.FreeHGlobal(pCaps);

      if (status < 0)
        throw BnrExceptionFactory.CreateException(-status);

      return status;
    }

    #endregion

    #region Module

    /// <summary>
    /// Builds one array slot per reported module id. MAIN_MODULE_CLASS, SPINE_CLASS, CASHBOX_CLASS
    /// and BUNDLER_CLASS map to fixed types. BARCODE_READER_CLASS and ids outside the ranges below
    /// leave the slot null.
    /// </summary>
    Module.Module[] CreateModuleArray(ModuleIdListStruct moduleIdList)
    {
      Module.Module[] moduleArray = new Module.Module[moduleIdList.Size];

      for (int i = 0; i < moduleIdList.Size; i++)
      {
        Module.Module m = null;
        switch ((ModuleClass)moduleIdList.Modules[i].ModuleId)
        {
          case ModuleClass.MAIN_MODULE_CLASS:
            m = new MainModule();
            break;

          case ModuleClass.SPINE_CLASS:
            m = new BNRNativeWrapper.Module.Spine.Spine();
            break;

          case ModuleClass.CASHBOX_CLASS:
            m = new BNRNativeWrapper.Module.Cashbox.Cashbox();
            break;

          case ModuleClass.BUNDLER_CLASS:
            m = new BNRNativeWrapper.Module.Bundler.Bundler();
            break;

          case ModuleClass.BARCODE_READER_CLASS:
            // No class defined yet
            break;

          default:                        
            // An id above RECYCLER_CLASS and up to 918527 inclusive becomes a Recycler that
            // carries the full id. An id above LOADER_CLASS and up to 918783 inclusive becomes a
            // Loader. The recycler test runs first, so an id matching both ranges becomes a
            // Recycler.
            if ((int)moduleIdList.Modules[i].ModuleId <= 918527 && (int)moduleIdList.Modules[i].ModuleId > (int)ModuleClass.RECYCLER_CLASS)
              m = new BNRNativeWrapper.Module.Recycler.Recycler(moduleIdList.Modules[i].ModuleId);            
            else if ((int)moduleIdList.Modules[i].ModuleId <= 918783 && (int)moduleIdList.Modules[i].ModuleId > (int)ModuleClass.LOADER_CLASS)
              m = new BNRNativeWrapper.Module.Loader.Loader(moduleIdList.Modules[i].ModuleId);            
          break;
        }

        moduleArray[i] = m;
      }

      return moduleArray;
    }

    /// <summary>
    /// Reads the Modules property, which queries the driver on every call. It returns the first
    /// non-null module whose Id equals moduleType, or null when none matches.
    /// </summary>
    Module.Module GetModule(uint moduleType)
    {
      Module.Module[] modules = Modules;
      foreach (Module.Module module in modules)
      {
        if ((module != null) && module.Id == moduleType)
          return module;
      }
      return null;
       
    }

    #endregion

    #region Properties    

    #region Bill Accepted History

    /// <summary>
    /// Each read sets the list capacities (61 inlet, 4 loader, 10 recycle) and marshals them into a
    /// zeroed buffer. It then lets the driver fill the buffer and copies the result out. Any
    /// nonzero status throws after the buffer is freed.
    /// </summary>
    public BillAcceptanceHistory BillAcceptanceHistory
    {
      get
      {
        BillAcceptanceHistory history = new BillAcceptanceHistory();
        int size = Marshal.SizeOf(history);
        IntPtr pHistory = Marshal.AllocHGlobal(size);
        UnsafeMethods.memset(pHistory, 0, (uint)size);
        history.inletAcceptanceHistory.maxSize = 61;
        history.loaderAcceptanceHistory.maxSize = 4;
        history.recycleAcceptanceHistory.maxSize = 10;

        Marshal.StructureToPtr(history, pHistory, true);

        int status = NativeLibWrapper.bnr_GetBillAcceptanceHistory(pHistory);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pHistory);
          throw BnrExceptionFactory.CreateException(-status);
        }

        history = (BillAcceptanceHistory)Marshal.PtrToStructure(pHistory, typeof(BillAcceptanceHistory));
        Marshal.FreeHGlobal(pHistory);
        return history;
      }
    }
    #endregion

    #region Bill Dispense History

    /// <summary>
    /// Works like BillAcceptanceHistory with a single list of capacity 61. Any nonzero status
    /// throws.
    /// </summary>
    public BillDispenseHistory BillDispenseHistory
    {
      get
      {
        BillDispenseHistory history = new BillDispenseHistory();
        int size = Marshal.SizeOf(history);
        IntPtr pHistory = Marshal.AllocHGlobal(size);
        UnsafeMethods.memset(pHistory, 0, (uint)size);
        history.maxSize = 61;

        Marshal.StructureToPtr(history, pHistory, true);

        int status = NativeLibWrapper.bnr_GetBillDispenseHistory(pHistory);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pHistory);
          throw BnrExceptionFactory.CreateException(-status);
        }

        history = (BillDispenseHistory)Marshal.PtrToStructure(pHistory, typeof(BillDispenseHistory));
        Marshal.FreeHGlobal(pHistory);
        return history;
      }
    }
    #endregion

    #region Bundler

    /// <summary>
    /// Returns null when the driver reports no bundler module.
    /// </summary>
    public Bundler Bundler 
    {
      get { return (Bundler)GetModule((uint)ModuleClass.BUNDLER_CLASS); }
    }

    #endregion

    #region Cashbox

    public Cashbox Cashbox
    {
      get { return (Cashbox)GetModule((uint)ModuleClass.CASHBOX_CLASS); }
    }

    #endregion


    #region Cash Unit

    /// <summary>
    /// Capacities of 83 logical and 10 physical units are written before the query. The filled
    /// struct is copied out and converted into a CashUnit, and the buffer is freed only after the
    /// copy.
    /// </summary>
    public CashUnit.CashUnit CashUnit
    {
      get
      {
        XfsCashUnit cashUnit = new XfsCashUnit();
        int structSize = Marshal.SizeOf(cashUnit);
        
        IntPtr pCashUnitStruct = Marshal.AllocHGlobal(structSize);
        UnsafeMethods.memset(pCashUnitStruct, 0, (uint)structSize);
        cashUnit.LogicalCashUnitList.MaxSize = 83;
        cashUnit.PhysicalCashUnitList.MaxSize = 10;

        Marshal.StructureToPtr(cashUnit, pCashUnitStruct, true);

        int status = NativeLibWrapper.bnr_QueryCashUnit(pCashUnitStruct);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pCashUnitStruct);
          throw BnrExceptionFactory.CreateException(-status);
        }
        XfsCashUnit getCashUnit = (XfsCashUnit)Marshal.PtrToStructure(pCashUnitStruct, typeof(XfsCashUnit));
        CashUnit.CashUnit returnCashUnit = new CashUnit.CashUnit(ref getCashUnit);
        Marshal.FreeHGlobal(pCashUnitStruct);
        return returnCashUnit;
      }
    }

    #endregion

    #region Date Time

    /// <summary>
    /// The device time is a count of seconds since the start of 1970 in UTC. For example, 86400
    /// reads back as 1970-01-02 00:00:00 UTC.
    /// </summary>
    public unsafe DateTime DateTime
    {
      get
      {
        Int64 time = 0;
        var status = NativeLibWrapper.bnr_GetDateTime(&time);
        if (status != 0)
          throw BnrExceptionFactory.CreateException(-status);
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(time);        
      }
      set
      {
        DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The value is converted to UTC first. Convert.ToInt64 rounds any fractional seconds to
        // the nearest whole second.
        var status = NativeLibWrapper.bnr_SetDateTime(Convert.ToInt64((value.ToUniversalTime() - origin).TotalSeconds));
        if (status != 0)
          throw BnrExceptionFactory.CreateException(-status);
      }
    }

    #endregion

    #region Denominations

    /// <summary>
    /// Only a negative status throws, unlike the history and cash unit queries. The Size returned
    /// by the driver sets the array length, and each filled item is wrapped in a new
    /// XfsDenominationInfo.
    /// </summary>
    public XfsDenominationInfo[] Denominations
    {
      get
      {
        XfsDenominationList denominationList = new XfsDenominationList();
        IntPtr pDenominationList = Marshal.AllocHGlobal(Marshal.SizeOf(denominationList));
        UnsafeMethods.memset(pDenominationList, 0, (uint)Marshal.SizeOf(denominationList));
        denominationList.MaxSize = 61;

        Marshal.StructureToPtr(denominationList, pDenominationList, false);

        var status = NativeLibWrapper.bnr_QueryDenominations(pDenominationList);
        if (status < 0)
        {
          Marshal.FreeHGlobal(pDenominationList);
          throw BnrExceptionFactory.CreateException(-status);
        }

        denominationList = (XfsDenominationList)Marshal.PtrToStructure(pDenominationList, typeof(XfsDenominationList));
        Marshal.FreeHGlobal(pDenominationList);
        XfsDenominationInfo[] denominations = new XfsDenominationInfo[denominationList.Size];
        for (int i = 0; i < denominationList.Size; i++)
        {
          denominations[i] = new XfsDenominationInfo(ref denominationList.Items[i]);
        }

        return denominations;
      }
    }
    #endregion

    #region Main Module

    public MainModule MainModule
    {
      get { return (MainModule)GetModule((uint)ModuleClass.MAIN_MODULE_CLASS); }
    }

    #endregion

    #region Modules

    /// <summary>
    /// The whole list struct is returned by the driver into a zeroed buffer. It is copied out and
    /// freed before module objects are built, so the returned array does not depend on unmanaged
    /// memory.
    /// </summary>
    public Module.Module[] Modules
    {
      get
      {
        int structSize = Marshal.SizeOf(typeof(ModuleIdListStruct));
        IntPtr pModuleList = Marshal.AllocHGlobal(structSize);
        UnsafeMethods.memset(pModuleList, 0, (uint)structSize);

        int status = NativeLibWrapper.bnr_GetModules(pModuleList);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pModuleList);
          throw BnrExceptionFactory.CreateException(-status);
        }

        ModuleIdListStruct moduleIdList = (ModuleIdListStruct)Marshal.PtrToStructure(pModuleList, typeof(ModuleIdListStruct));
        Marshal.FreeHGlobal(pModuleList);

        return CreateModuleArray(moduleIdList);
      }
    }

    #endregion

    #region Spine

    public Spine Spine 
    {
      get { return (Spine)GetModule((uint)ModuleClass.SPINE_CLASS); }
    }

    #endregion

    #region Escrows

    /// <summary>
    /// Takes the full module id, not just the class constant. It returns null when no module has
    /// exactly that id.
    /// </summary>
    public BNRNativeWrapper.Module.Recycler.Recycler Recycler(uint moduleID)
    {
      return (BNRNativeWrapper.Module.Recycler.Recycler)GetModule(moduleID);
    }

    public BNRNativeWrapper.Module.Loader.Loader Loader(uint moduleID)
    {
      return (BNRNativeWrapper.Module.Loader.Loader)GetModule(moduleID);
    }


    #endregion

    #region Status

    /// <summary>
    /// Sets the position list capacity to 2 before the call. The Status object is built from the
    /// raw pointer, so it must be created before the buffer is freed.
    /// </summary>
    public Status Status
    {
      get
      {
        XfsCdrStatus xCdrStatus = new XfsCdrStatus();
        int size = Marshal.SizeOf(xCdrStatus);
        IntPtr pStatus = Marshal.AllocHGlobal(size);
        UnsafeMethods.memset(pStatus, 0, (uint)size);
        xCdrStatus.positionStatusList.MaxSize = 2;
        Marshal.StructureToPtr(xCdrStatus, pStatus, true);

        int status = NativeLibWrapper.bnr_GetStatus(pStatus);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pStatus);
          throw BnrExceptionFactory.CreateException(-status);
        }

        Status returnStatus = new Status(pStatus);
        Marshal.FreeHGlobal(pStatus);

        return returnStatus;
      }

    }

    /// <summary>
    /// Get the status of the current Operation
    /// </summary>
    public TransactionStatus TransactionStatus
    { 
      get
      {
        // The global:: qualifier names the global-namespace type for the unmanaged buffer layout,
        // which is distinct from the type this property returns.
        global::TransactionStatus xTrStatus = new global::TransactionStatus();
        int size = Marshal.SizeOf(xTrStatus);
        IntPtr pStatus = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(xTrStatus, pStatus, true);

        int status = NativeLibWrapper.bnr_GetTransactionStatus(pStatus);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pStatus);
          throw BnrExceptionFactory.CreateException(-status);
        }

        // Built from the pointer before FreeHGlobal, because the buffer is released straight
        // afterwards.
        TransactionStatus returnStatus = new TransactionStatus(pStatus);
        Marshal.FreeHGlobal(pStatus);

        return returnStatus;         
      }
    }

    public SystemStatusDetail SystemStatusOverviewDetail
    {
      get
      {
        SystemStatusOverviewStruct xSStatus = new SystemStatusOverviewStruct();
        int size = Marshal.SizeOf(xSStatus);
        // The marshalled struct must be exactly 540 bytes. Any other size is logged and throws
        // with code 0 before the driver is called.
        if (size != 540)
        {
          Console.WriteLine("Fatal Error: SystemStatusOverview size mistmatch {0}!=540", size);
          throw BnrExceptionFactory.CreateException(0);
        }
        IntPtr pStatus = Marshal.AllocHGlobal(size);
        UnsafeMethods.memset(pStatus, 0, (uint)size);
        // Capacity 16 is written into the struct before it is marshalled into the zeroed buffer.
        xSStatus.maxSize = 16;
        Marshal.StructureToPtr(xSStatus, pStatus, true);

        int status = NativeLibWrapper.bnr_GetSystemStatus(pStatus);
        if (status != 0)
        {
          Marshal.FreeHGlobal(pStatus);
          throw BnrExceptionFactory.CreateException(-status);
        }

        // Reads the detail from the buffer before it is freed.
        SystemStatusDetail sStatus = new SystemStatusDetail(pStatus);
        Marshal.FreeHGlobal(pStatus);

        return sStatus;
      }

    }
    #endregion



    #endregion

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    /// <summary>
    /// Only the explicit Dispose path calls Close. If Close throws, disposedValue stays false, so a
    /// later Dispose tries again. The finalizer path only sets the flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          Close();
        }

        disposedValue = true;
      }
    }

    /// <summary>
    /// Passes false, so the finalizer never calls Close or any other native function.
    /// </summary>
    ~Bnr()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(false);
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      
    }
    #endregion

    /// <summary>
    /// These fields hold the delegates handed to the native open calls for the object's lifetime,
    /// so the garbage collector cannot reclaim them while native code may still call back.
    /// </summary>
    private NativeIntermediateOccured _intermediateCallback = null;
    private NativeOperationCompleted _operationCompleteCallback = null;
    private NativeStatusOccured _statusCallback = null;
  }
}
