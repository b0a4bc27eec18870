using System.Diagnostics;
using NUnit.Framework;
using BRITEVEX.selftest;

namespace HWTest_Unit
{
	[TestFixture]
	class UnitTest_HWTest
	{
		/// <summary>
		/// A single Selftest is shared by every test in the fixture, since the runner builds the
		/// fixture once.
		/// </summary>
		private Selftest selftest;

		[OneTimeSetUp]
        public  void StartTest()
        {
			// Trace output from RunTest goes to the console so the script output appears in the
			// test log.
			Trace.Listeners.Add(new ConsoleTraceListener());
        }

		public UnitTest_HWTest()
		{
			selftest = new Selftest();
		}
		[Test]
		public void testRAM()
		{
			string output;
			selftest.RunTest("test_USB CLS", out output);

		}
		[Test]
		public void helpJson()
        {
			string output;
			selftest.RunTest("--helpjson", out output);
		}

		[OneTimeTearDown]
		public void EndTest()
        {
			Trace.Flush();
        }
		
	}
}
