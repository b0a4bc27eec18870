using System;
using System.Collections.Generic;
using System.Linq;
using BRITEVEX.dotnet.device;

namespace Helpers.DispenseAlgorithmHelper
{
    public static class DispenseAlgorithmHelper
    {
        /// <summary>Most combinations tried while looking for an exact split.</summary>
        private const int MAX_STEPS = 100000;

        /// <summary>Routes whose units take cash in but never pay it out.</summary>
        private static readonly CashUnitKind[] NotPayingRoutes =
        {
            CashUnitKind.None, CashUnitKind.CashOut, CashUnitKind.Cashbox, CashUnitKind.Overflow,
            CashUnitKind.UnsortedCashbox, CashUnitKind.BANKNOTES, CashUnitKind.BillReject,
        };

        /// <summary>
        /// Splits amount over the physical, paying units of the currency within their stock,
        /// largest denomination first; when that leaves a rest it searches smaller counts of the
        /// larger denominations for an exact split. notDispensable is the part left unpaid.
        /// One level per unit used, in the order the units are given.
        /// </summary>
        public static IEnumerable<CashLevel> ToOptimized(CashUnit[] cashUnits, int amount, string currency, out int notDispensable)
        {
            var units = (cashUnits ?? new CashUnit[0]).Where(x => x != null && x.IsPhysical && x.Denomination != null && x.Denomination.Amount > 0
                && x.FloatLevel > 0 && !NotPayingRoutes.Contains(x.Route)
                && (string.IsNullOrEmpty(currency) || x.Currency == null || string.Equals(x.Currency.CurrencyCode, currency, StringComparison.OrdinalIgnoreCase))).ToList();

            var values = units.Select(x => x.Denomination.Amount).Distinct().OrderByDescending(x => x).ToArray();
            var stock = values.Select(v => units.Where(x => x.Denomination.Amount == v).Sum(x => x.FloatLevel)).ToArray();

            var best = new int[values.Length];
            var bestRest = Math.Max(amount, 0);
            var counts = new int[values.Length];
            var steps = 0;
            Search(values, stock, counts, 0, Math.Max(amount, 0), ref steps, best, ref bestRest);

            var result = new List<CashLevel>();
            for (int i = 0; i < values.Length; i++)
            {
                var left = best[i];
                foreach (var unit in units.Where(x => x.Denomination.Amount == values[i]))
                {
                    if (left == 0) break;
                    var take = Math.Min(left, unit.FloatLevel);
                    result.Add(new CashLevel(new CashType(unit.Currency?.CurrencyCode ?? currency, values[i]), take, unit.Name));
                    left -= take;
                }
            }

            notDispensable = amount - result.Sum(x => x.Level * x.Denomination.Value);
            return result;
        }

        /// <summary>Depth-first over the denominations, the largest count first; stops at the first exact split.</summary>
        private static void Search(int[] values, int[] stock, int[] counts, int index, int rest, ref int steps, int[] best, ref int bestRest)
        {
            if (rest < bestRest)
            {
                bestRest = rest;
                Array.Copy(counts, best, counts.Length);
            }
            if (rest == 0 || index == values.Length || bestRest == 0) return;

            for (int n = Math.Min(stock[index], rest / values[index]); n >= 0 && bestRest > 0 && steps < MAX_STEPS; n--)
            {
                steps++;
                counts[index] = n;
                Search(values, stock, counts, index + 1, rest - n * values[index], ref steps, best, ref bestRest);
            }
            counts[index] = 0;
        }

        /// <summary>The levels summed per denomination.</summary>
        public static IEnumerable<CashCount> ToCashCount(IEnumerable<CashLevel> cashLevels)
        {
            return (cashLevels ?? Enumerable.Empty<CashLevel>())
                .GroupBy(x => new { x.Denomination.CurrencyCode, x.Denomination.Value })
                .Select(g => new CashCount(new CashType(g.Key.CurrencyCode, g.Key.Value), g.Sum(x => x.Level)))
                .ToList();
        }
    }
}
