/*
 * Extension methods copy a NoteData's fields into CashOrder and CashCount objects.
 */
using SCRLib;
using BRITEVEX.dotnet.device;

namespace RALTAVIK.dotnet.driver
{
    public static class helpers
    {
        /// <summary>
        /// Wraps Level and Channel in a single denomination item; Currency always gets 0 as its
        /// second argument.
        /// </summary>
        public static CashOrder ToLanviLinType(this NoteData value) => new CashOrder
        {
            Currency = new Currency(value.ISOCode, 0),
            Denomination = new Denomination(value.Value, value.Cashbox, new[]
            {
                new DenominationItem(value.Level, value.Channel)
            })
        };

        /// <summary>
        /// Uses only ISOCode, Value and Level; Cashbox and Channel are dropped.
        /// </summary>
        public static CashCount ToCashCount(this NoteData value) => new CashCount(
            new CashType(value.ISOCode, value.Value), value.Level);
    }
}
