/*
 * Catalog entry pairing a test name with the models that support it.
 */
using System.Collections.Generic;

namespace BRITEVEX.selftest
{
	public class HwTestItem
	{
		public string test;
		public List<string> hw;

		public HwTestItem()
        {
			test = string.Empty;
			hw = new List<string>();
        }
	}
}
