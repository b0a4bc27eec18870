/*
 * Runs the hardware-test script through Selftest under NUnit. It checks that a test name
 * containing a space runs and is echoed back, and that "--helpjson" returns a JSON array. Setup
 * points HWTEST_USB_DIR at a temporary folder holding one file, and it routes Trace output to the
 * console.
 */
using System.Diagnostics;
using NUnit.Framework;
using BRITEVEX.selftest;

namespace HWTest_Unit
{
	[TestFixture]
	class UnitTest_HWTest
	{
		private Selftest selftest;

		[OneTimeSetUp]
        public  void StartTest()
        {
			Trace.Listeners.Add(new ConsoleTraceListener());
			// The hardware-test stand-in lists the USB devices of this folder: one device.
			var usb = System.IO.Directory.CreateTempSubdirectory().FullName;
			System.IO.File.WriteAllText(System.IO.Path.Combine(usb, "1-1"), "");
			System.Environment.SetEnvironmentVariable("HWTEST_USB_DIR", usb);
        }

		public UnitTest_HWTest()
		{
			selftest = new Selftest();
		}
		[Test]
		public void testUSB()
		{
			string output;
			// Passing output as the message shows the script's text when the run fails.
			Assert.IsTrue(selftest.RunTest("test_USB CLS", out output), output);
			StringAssert.Contains("USB CLS", output);

		}
		[Test]
		public void helpJson()
        {
			string output;
			Assert.IsTrue(selftest.RunTest("--helpjson", out output), output);
			StringAssert.StartsWith("[", output);
		}

		[OneTimeTearDown]
		public void EndTest()
        {
			Trace.Flush();
        }
		
	}
}
