using System.Diagnostics;
using System.Timers;

namespace TorneRex
{
    /// <summary>
    /// Periodically reports this process's CPU share and private memory as formatted strings.
    /// </summary>
    class ResourceStatistics
    {
        // Timer that measures the CPU usage and RAM at the given interval.
        private System.Timers.Timer _timer;
        // Particular performance counter for memory usage.
        private PerformanceCounter _ramCounter;

        // Needed for CPU measuring
        private TimeSpan _lastTotalProcessorTime; 
        private DateTime _lastMonitorTime;

        // Invokes the event and receives formatted strings with units.
        public event Action<string, string>? OnPerformanceUpdate;

        /// <summary>
        /// Initializes the timer with the given interval.
        /// It also prepares the CPU and RAM startup calculation.
        /// </summary>
        public ResourceStatistics(int intervalMilliseconds = 4000)
        {
            // Baseline readings, so the first tick measures from construction.
            _lastTotalProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
            _lastMonitorTime = DateTime.Now;

            _timer = new System.Timers.Timer(intervalMilliseconds);
            // Elapsed fires on a pool thread, so subscribers must marshal to the UI thread
            // themselves.
            _timer.Elapsed += TimerElapsed;
            _timer.AutoReset = true;
            _timer.Enabled = true;
            // The counter is created in the background. Until it exists, or if creation fails, the
            // RAM string is empty.
            InitPerformaceCounter();
        }
        /// <summary>
        /// Just runs its own dedicated thread for safety.
        /// </summary>
        private async void InitPerformaceCounter()
        {
            _ramCounter = await Task.Run(() =>
            {
                try
                {
                    return new PerformanceCounter(
                        "Process",
                        "Working Set - Private",
                        Process.GetCurrentProcess().ProcessName,
                        true);
                }
                catch { return null; }
            });
        }
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            var cpuUsageFormatted = GetCpuUsage();
            var ramUsageFormatted = GetRamUsage();

            OnPerformanceUpdate?.Invoke(cpuUsageFormatted, ramUsageFormatted);
        }
        /// <summary>
        /// Calculates the CPU usage of the process since the last tick.
        /// </summary>
        private string GetCpuUsage()
        {
            // 1. Get current state of the process timer (process only, meaning that it stops when PC is sleeping)
            using var currentProcess = Process.GetCurrentProcess();
            var currentTotalProcessorTime = currentProcess.TotalProcessorTime;
            var currentMonitorTime = DateTime.Now;

            // 2. Find the time difference between readings
            var elapsedTotalProcessorTime = currentTotalProcessorTime - _lastTotalProcessorTime;
            var elapsedMonitorTime = currentMonitorTime - _lastMonitorTime;

            // 3. Convert to ms: Process App Time / Real World Time / Total System Cores
            // This gives us the percentage of the total CPU capacity used
            double cpuUsage = (elapsedTotalProcessorTime.TotalMilliseconds / elapsedMonitorTime.TotalMilliseconds) / Environment.ProcessorCount;

            // 4. Update state for the next tick
            _lastTotalProcessorTime = currentTotalProcessorTime;
            _lastMonitorTime = currentMonitorTime;

            double percentage = cpuUsage * 100;
            return $"{percentage:F2}%";
        }
        private string GetRamUsage()
        {
            // The counter is null until it is initialized or when its creation failed.
            if (_ramCounter is null)
            {
                return string.Empty;
            }

            // The counter reports bytes. For example, 157286400 becomes "150.00 MB".
            float ramUsageBytesForWin = _ramCounter.NextValue();
            double ramUsageMb = ramUsageBytesForWin / (1024.0 * 1024.0);
            return $"{ramUsageMb:F2} MB";
        }
        public void Start()
        {
            _timer.Start();
        }
        public void Stop()
        {
            _timer.Stop();
        }
    }
}
