using System;
using System.Diagnostics;

namespace Benchmarks
{
    /// <summary>
    /// Benchmark class measure the benchmarking of the process using such negligable amount of the cpu 
    /// time and using the existing CLR APIs
    /// </summary>
    class BenchmarkTimer:IDisposable
    {
	    #region Properties
	    public double ElapsedMilliseconds
	    {
		    get
		    { 
			    return stopWatch.ElapsedMilliseconds;
		    }
	    }

	    Stopwatch stopWatch;
	    string benchmarkName;

	    #endregion
				
	    #region Public Methods

	    public BenchmarkTimer(string benchmarkName)
	    {
		    this.benchmarkName = benchmarkName;
		    stopWatch = Stopwatch.StartNew();
	    }

	    public void Dispose()
	    {
		    // Stop the watch
		    stopWatch.Stop();

		    // Write the stop watch with its elapsed time
		    ValmeTec.Devel.LogInfo(String.Format("Benchmark Stopwatch: {0} {1}ms", benchmarkName, stopWatch.ElapsedMilliseconds));
	    }

	    #endregion
    }
}
