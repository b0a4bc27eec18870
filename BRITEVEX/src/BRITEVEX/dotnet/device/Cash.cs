/*
 * Plain data classes for cash handling: denominations, counts, levels, routes, currencies,
 * thresholds and cash units. Each has settable properties, a parameterless constructor and, in
 * most cases, a convenience constructor. Their only logic is CashType's ToString and the derived
 * values on Threshold and CashUnit. CashUnit ties the others together by holding a Currency, a
 * Denomination with per-unit items and a Threshold.
 */
using System.Linq;

namespace BRITEVEX.dotnet.device
{
    /// <summary>A denomination: its currency and face value in cents.</summary>
    public class CashType
    {
        public CashType() { }
        public CashType(string currencyCode, int value)
        {
            CurrencyCode = currencyCode;
            Value = value;
        }

        public string CurrencyCode { get; set; }
        public int Value { get; set; }

        /// <summary>
        /// The value comes first, so new CashType("EUR", 500) prints "500 EUR".
        /// </summary>
        public override string ToString() => string.Format("{0} {1}", Value, CurrencyCode);
    }

    public class CashCount
    {
        public CashCount() { }
        public CashCount(CashType denomination, int count)
        {
            Denomination = denomination;
            Count = count;
        }

        public CashType Denomination { get; set; }
        public int Count { get; set; }
    }

    public class CashLevel
    {
        public CashLevel() { }
        /// <summary>
        /// unitName is optional and stays null when omitted.
        /// </summary>
        public CashLevel(CashType denomination, int level, string unitName = null)
        {
            Denomination = denomination;
            Level = level;
            UnitName = unitName;
        }

        public CashType Denomination { get; set; }
        public int Level { get; set; }
        public string UnitName { get; set; }
    }

    public class CashRoute
    {
        public CashRoute() { }
        public CashRoute(CashType denomination, CashUnitKind route)
        {
            Denomination = denomination;
            Route = route;
        }

        public CashType Denomination { get; set; }
        public CashUnitKind Route { get; set; }
    }

    /// <summary>Cash taken in or handed out by one operation.</summary>
    public class CashOrder
    {
        public Currency Currency { get; set; }
        public Denomination Denomination { get; set; }
    }

    public class Currency
    {
        public Currency() { }
        /// <summary>
        /// exponent defaults to 0 when omitted.
        /// </summary>
        public Currency(string currencyCode, int exponent = 0)
        {
            CurrencyCode = currencyCode;
            Exponent = exponent;
        }

        public string CurrencyCode { get; set; }
        public int Exponent { get; set; }
    }

    /// <summary>An amount and the counts that make it up, one item per unit.</summary>
    public class Denomination
    {
        public Denomination() { }
        /// <summary>
        /// Amount and Cashbox are stored as given; nothing checks them against Items.
        /// </summary>
        public Denomination(int amount, int cashbox, DenominationItem[] items)
        {
            Amount = amount;
            Cashbox = cashbox;
            Items = items;
        }

        public int Amount { get; set; }
        public int Cashbox { get; set; }
        public DenominationItem[] Items { get; set; }
    }

    public class DenominationItem
    {
        public DenominationItem() { }
        public DenominationItem(int count, int unit)
        {
            Count = count;
            Unit = unit;
        }

        public int Count { get; set; }
        public int Unit { get; set; }
    }

    /// <summary>
    /// DeltaFull subtracts Empty from Full: Empty 10 and Full 90 give 80, and a Full below Empty
    /// gives a negative result.
    /// </summary>
    public class Threshold
    {
        public Threshold() { }
        public Threshold(int empty, int full, int high, int low)
        {
            Empty = empty;
            Full = full;
            High = high;
            Low = low;
        }

        public int Empty { get; set; }
        public int Full { get; set; }
        public int High { get; set; }
        public int Low { get; set; }

        /// <summary>Room left between the empty and the full mark.</summary>
        public int DeltaFull => Full - Empty;
    }

    public class CashUnit
    {
        public Currency Currency { get; set; }
        /// <summary>
        /// FloatLevel sums only the positive item counts here and gives 0 when Denomination or its
        /// Items is null. For example, counts of 3, -1 and 5 give 8.
        /// </summary>
        public Denomination Denomination { get; set; }
        public CashUnitKind Kind { get; set; }
        public bool IsPhysical { get; set; }
        public string Name { get; set; }
        public CashUnitKind Route { get; set; }
        public CashUnitStatus Status { get; set; }
        /// <summary>
        /// Min reads Low from this threshold, so Low 5 gives 5, and it falls back to 0 when
        /// Threshold is null.
        /// </summary>
        public Threshold Threshold { get; set; }
        public CashUnitType Type { get; set; }
        public int UnitId { get; set; }

        /// <summary>Items present in the unit.</summary>
        public int FloatLevel => Denomination == null || Denomination.Items == null ? 0 : Denomination.Items.Where(x => x.Count > 0).Sum(x => x.Count);

        /// <summary>Level the unit keeps when it is emptied to float.</summary>
        public int Min => Threshold == null ? 0 : Threshold.Low;
    }
}
