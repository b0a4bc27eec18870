/*
 * Runs hardware self-tests through one shared manager. The catalog comes from the JSON that the
 * Selftest script prints for "--helpjson", and it is filtered by the upper-cased model name set in
 * WithModelName, which must be called before GetAvailableTests or IsSupported can match anything.
 * RunTest checks every requested name against that catalog and then starts a background loop. The
 * loop runs each test in turn, tallies its passes and failures, and raises testCompleteEvent after
 * each one; a final STOPPED or ERROR event follows when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRITEVEX.selftest
{

	/// <summary>
	/// Per-test tallies kept across iterations; the same object is handed to every event for that
	/// test, so subscribers see the running totals.
	/// </summary>
	public class TestCounters
	{
		public string test;
		public ulong npass;
		public ulong nfail;
		public bool lastpass;

		public TestCounters()
        {
			test = null;
			npass = 0;
			nfail = 0;
			lastpass = false;
        }

		public void UpdateCounters(bool ispass)
        {
			if (ispass) npass++;
			else nfail++;
		    lastpass = ispass;
        }

	}
	public class TestCompleteEventArgs
    {
		public string status;
		public int counter;
		/// <summary>
		/// Zero means run until stopped; the final event carries zero for both counter and
		/// iterations.
		/// </summary>
		public int iterations;
		public List<TestCounters> testlist;

		public TestCompleteEventArgs(string status, int counter, int iterations)
        {
			this.status = status;
			this.counter = counter;
			this.iterations = iterations;
			testlist = new List<TestCounters>();
		}

		public void AddResult(TestCounters testitem)
        {
			testlist.Add(testitem);
        }
	}

	public delegate void TestCompleteEvent(object sender, TestCompleteEventArgs e);
	public class SelfTestManager
	{

		public event TestCompleteEvent testCompleteEvent;

		private List<TestCounters> _testList = new List<TestCounters>();

		private Selftest _hwSelfTest;
		private List<HwTestItem> _testCatalog;
		private Task _runnerTask;
		private string _modelName;
		private CancellationTokenSource _cancellationToken;


		private SelfTestManager()
		{
			_hwSelfTest = new Selftest();
			_testCatalog = new List<HwTestItem>();

		}

		/// <summary>
		/// Double-checked locking: volatile keeps a second thread from seeing a half-built
		/// instance.
		/// </summary>
		private static volatile SelfTestManager _Instance;

		private static object _SyncRoot = new Object();

		public static SelfTestManager Instance
		{
			get
			{ 

				if (_Instance == null)
				{
					lock (_SyncRoot)
					{
						if (_Instance == null)
							_Instance = new SelfTestManager();
					}
				}
				return _Instance;
			}
		}

		public bool WithModelName(string modelname)
        {
			// Catalog hw entries are compared exactly, so model "x1" matches only an entry "X1".
			_modelName = modelname.ToUpper();

			// The catalog loads once; later calls only change the model used for filtering.
			if (_testCatalog.Count == 0)
            {
					if (!LoadHWTestCatalog())
						return false;
            }
			return true;
        }

		public bool LoadHWTestCatalog()
        {

			string json;

			if (!_hwSelfTest.RunTest("--helpjson", out json))
				return false;
			
			_testCatalog = Newtonsoft.Json.JsonConvert.DeserializeObject<List<HwTestItem>>(json);
			return true;
		}

		public bool GetAvailableTests(out List<HwTestItem> tests) 
		{
			tests = new List<HwTestItem>();
			tests = _testCatalog.Where(e => e.hw.Contains(_modelName)).ToList();
			return true;
		}

		public bool IsSupported(string testname)
        {
			return _testCatalog.Where(e => e.hw.Contains(_modelName) && e.test == testname).ToList().Count > 0;
		}

		private void TestRunner(int iterations,CancellationToken ct)
		{
			// An empty list ends at once, but the continuation still raises STOPPED.
			if (_testList.Count == 0) return;
			
			// With iterations 3, count runs 0, 1, 2 and is reported as 1, 2, 3; with 0 the loop
			// only ends on cancellation.
			for (var count = 0; (count < iterations) || (iterations == 0); count++)
            {
				foreach (var testItem in _testList.ToList())
				{
					bool pass;
					string log;
					pass = _hwSelfTest.RunTest(testItem.test, out log);
					testItem.UpdateCounters(pass);

					var eventArgs = new TestCompleteEventArgs("RUNNING", count + 1, iterations);
					eventArgs.AddResult(testItem);
					testCompleteEvent?.Invoke(this,eventArgs);

					Task.Yield();
					// Cancellation is checked only after a test finishes, so a script already
					// running completes first.
					if (ct.IsCancellationRequested)
					{
						return;
					}
				}
            }		
		}

		public bool StopTestRunner()
		{
			if (IsRunning())
			{
				_cancellationToken.Cancel();
				// The wait covers the continuation too, including its one-second delay and final
				// event.
				return _runnerTask.Wait(5000);
			}

			return false;
		}

		public bool IsRunning()
        {
			// _runnerTask is the continuation, so a run counts as active until the final event has
			// been raised.
			return (_runnerTask != null && !_runnerTask.IsCompleted);
        }
		public bool RunTest(List<string> testlist,int iteration,out string output)
        {
			output = "";
			if (IsRunning())
				return false;

			_testList = new List<TestCounters>();
			foreach(var testitem in testlist)
            {
				// The first unsupported name aborts the call and nothing starts.
				if (!IsSupported(testitem))
                {
					output = string.Format("UNSUPPORTED_TEST [{0}]", testitem);
					return false;
				}
				_testList.Add(new TestCounters { test = testitem });
			}
			
			// Each run needs a fresh source, because a cancelled one stays cancelled.
			_cancellationToken = new CancellationTokenSource();

			_runnerTask = Task.Run(() =>
			{
				TestRunner(iteration, _cancellationToken.Token);

			}).ContinueWith(antecedent=> 
			{
				Task.Yield();
				Task.Delay(1000).Wait();
				// A run that ended by an exception, e.g. a script that cannot be started, reports ERROR.
				var eventArgs = new TestCompleteEventArgs(antecedent.IsFaulted ? "ERROR" : "STOPPED", 0, 0);
				testCompleteEvent?.Invoke(this,eventArgs);

			} );
			
			return true;
		}
	}
}
