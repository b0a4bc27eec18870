/*
 * NUnit fixture that pins the unmanaged sizes of the module-related structs and reads module data
 * from a live device. The constructor creates the device wrapper, moves the working directory to
 * the folder holding the test assembly, and redirects console output and error into TestResult.log
 * there. ModuleStatusStructs and ReadModuleStructs only call Marshal.SizeOf and need no hardware.
 * ReadGetModules opens the device, reads and logs every property of each non-null module, and
 * closes the device in a finally block whether or not anything failed.
 */
using System;
using NUnit.Framework;
using BNRNativeWrapper.Helpers;
using System.IO;
using System.Runtime.InteropServices;
using Log = Helpers.Log;

namespace UnitTest
{
    [TestFixture]
    public class Modules
    {
        /// <summary>
        /// Shared by the tests, but only ReadGetModules uses it, and that test opens and closes the
        /// device itself, so no state carries over between test runs.
        /// </summary>
        private BNRNativeWrapper.Bnr _device;

        public Modules()
        {
            _device = new BNRNativeWrapper.Bnr();

            // CodeBase is a URI, so Uri.LocalPath turns it into a file path and GetDirectoryName
            // strips the file name, leaving the assembly's folder.
            String strExeFilePath = Path.GetDirectoryName(new Uri(typeof(NativeWrapper).Assembly.CodeBase).LocalPath);
            // The relative file name "TestResult.log" below resolves against this directory, so
            // the log is written next to the test assembly.
            Directory.SetCurrentDirectory(strExeFilePath);

            // FileMode.Create truncates any earlier log, so each fixture construction starts a
            // fresh file.
            FileStream fScreen = new FileStream("TestResult.log", FileMode.Create);
            StreamWriter swScreen = new StreamWriter(fScreen);
            // AutoFlush pushes every write straight to the file, so the log is complete up to the
            // point where a run stops.
            swScreen.AutoFlush = true;
            Console.SetOut(swScreen);
            Console.SetError(swScreen);

            Log.Log.WriteLine("BNRNativeWrapper.Module");
        }

        [Test]
        public void ModuleStatusStructs()
        {
            Log.Log.WriteLine("Checking ModuleStatus structs");
            // Marshal.SizeOf reports the unmanaged size produced by the StructLayout and MarshalAs
            // attributes; if a field, pack value or array length changes, the total moves and the
            // assertion fails before any native call can misread memory.
            int loaderStatusSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.Loader.LoaderStatusStruct));
            int moduleStatusSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleStatusStruct));
            Assert.AreEqual(444, loaderStatusSize);
            Assert.AreEqual(544, moduleStatusSize);
        }

      [Test]
        public void ReadGetModules()
        {
            Log.Log.WriteLine("Getting Modules");
            // The outer try/finally sits around Open as well, so Close runs even when Open itself
            // throws.
            try
            {
                try
                {
                    _device.Open();

                    var modules = _device.Modules;
                    Log.Log.WriteLine("Got {0} modules", modules.Length);
                    foreach (var current in modules)
                    {
                        // Null entries in the Modules array are skipped rather than treated as
                        // failures.
                        if (current != null)
                        {
                            Log.Log.WriteLine(current.ToString());

                            var status = current.Status;
                            Log.Log.WriteLine("Status: {0}", status);

                            // Not supported against XLF, UBA etc.
                            try
                            {
                                var cashType = current.CashType;
                                if (cashType != null)
                                {
                                    Log.Log.WriteLine("CashType: {0}", cashType);
                                    TestHelpers.CheckCashTypeValidity(cashType);
                                }
                            }
                            catch (Exception) { }  // Not supported against XLF, UBA etc.
                            var cassetteExchangeHistory = current.BillCassetteExchangeHistory;
                            Log.Log.WriteLine("BillCassetteExchangeHistory: {0}", cassetteExchangeHistory);


                            var identification = current.Identification;
                            Log.Log.WriteLine("Identification: {0}", identification);

                            // Same pattern as CashType: a failure reading FailureHistory is
                            // ignored, while the other properties are read unguarded and any
                            // exception they raise fails the test.
                            try
                            {
                                var failureHistory = current.FailureHistory;
                                Log.Log.WriteLine("FailureHistory: {0}", failureHistory);
                            }
                            catch (Exception) { } // Not supported
                            var restartHistory = current.RestartHistory;
                            Log.Log.WriteLine("RestartHistory: {0}", restartHistory);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The full exception text goes to the log before it is rethrown, so the
                    // failure cause survives in TestResult.log even though the test also fails.
                    Log.Log.WriteLine("ERROR - {0}", e.ToString());
                    throw e;
                }
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void ReadModuleStructs()
        {
            Log.Log.WriteLine("Checking Module structs");
            // Same approach as ModuleStatusStructs, applied to the other module structs; each
            // expected number is the exact unmanaged byte count that the layout attributes must
            // produce.
            int moduleIdListSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleIdListStruct));
            int exchangeHistorySize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.BillCassetteExchangeHistoryStruct));
            int failureHistorySize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleFailureHistoryStruct));
            int identificationSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleIdentificationStruct));
            int componentSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ComponentStruct));
            int fullVersionSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.FullVersionStruct));
            int versionRequirementSize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.VersionRequirementStruct));
            int restartHistorySize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleRestartHistoryStruct));
            int cashboxFailureHistorySize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.CashboxFailureHistoryStruct));
            int cashboxExchangeHistorySize = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.CashboxExchangeHistoryStruct));
            Assert.AreEqual(68, moduleIdListSize);
            Assert.AreEqual(12, exchangeHistorySize);
            Assert.AreEqual(16, failureHistorySize);
            Assert.AreEqual(16, versionRequirementSize);
            Assert.AreEqual(18, fullVersionSize);
            Assert.AreEqual(350, componentSize);
            Assert.AreEqual(7330, identificationSize);
            Assert.AreEqual(4, restartHistorySize);
            Assert.AreEqual(10, cashboxFailureHistorySize);
            Assert.AreEqual(8, cashboxExchangeHistorySize);
        }
    }
}
