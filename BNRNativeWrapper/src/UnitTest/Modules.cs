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
        private BNRNativeWrapper.Bnr _device;

        public Modules()
        {
            _device = new BNRNativeWrapper.Bnr();

            String strExeFilePath = Path.GetDirectoryName(new Uri(typeof(NativeWrapper).Assembly.CodeBase).LocalPath);
            Directory.SetCurrentDirectory(strExeFilePath);

            FileStream fScreen = new FileStream("TestResult.log", FileMode.Create);
            StreamWriter swScreen = new StreamWriter(fScreen);
            swScreen.AutoFlush = true;
            Console.SetOut(swScreen);
            Console.SetError(swScreen);

            Log.Log.WriteLine("BNRNativeWrapper.Module");
        }

        [Test]
        public void ModuleStatusStructs()
        {
            Log.Log.WriteLine("Checking ModuleStatus structs");
            int expected = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.Loader.LoaderStatusStruct));
            int expected2 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleStatusStruct));
            Assert.AreEqual(444, expected);
            Assert.AreEqual(544, expected2);
        }

      [Test]
        public void ReadGetModules()
        {
            Log.Log.WriteLine("Getting Modules");
            try
            {
                try
                {
                    _device.Open();

                    var modules = _device.Modules;
                    Log.Log.WriteLine("Got {0} modules", modules.Length);
                    foreach (var current in modules)
                    {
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
            int expected = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleIdListStruct));
            int expected2 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.BillCassetteExchangeHistoryStruct));
            int expected3 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleFailureHistoryStruct));
            int expected4 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleIdentificationStruct));
            int expected5 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ComponentStruct));
            int expected6 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.FullVersionStruct));
            int expected7 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.VersionRequirementStruct));
            int expected8 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.ModuleRestartHistoryStruct));
            int expected9 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.CashboxFailureHistoryStruct));
            int expected10 = Marshal.SizeOf(typeof(BNRNativeWrapper.Module.CashboxExchangeHistoryStruct));
            Assert.AreEqual(68, expected);
            Assert.AreEqual(12, expected2);
            Assert.AreEqual(16, expected3);
            Assert.AreEqual(16, expected7);
            Assert.AreEqual(18, expected6);
            Assert.AreEqual(350, expected5);
            Assert.AreEqual(7330, expected4);
            Assert.AreEqual(4, expected8);
            Assert.AreEqual(10, expected9);
            Assert.AreEqual(8, expected10);
        }
    }
}
