// Stand-in for the host product's MqUtilsNET profiler: times nested steps and logs each one.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MqUtilsNET
{
    public class Profiler
    {
        private readonly bool _enabled;
        private readonly Stack<KeyValuePair<string, Stopwatch>> _steps = new Stack<KeyValuePair<string, Stopwatch>>();
        private readonly Stopwatch _total = Stopwatch.StartNew();

        public Profiler(bool enabled)
        {
            _enabled = enabled;
        }

        public void Start(string step)
        {
            _steps.Push(new KeyValuePair<string, Stopwatch>(step, Stopwatch.StartNew()));
        }

        public void Stop()
        {
            if (_steps.Count == 0) return;
            var step = _steps.Pop();
            if (_enabled)
                MqEventLog.LogInformation(step.Key + " took " + step.Value.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Trace);
        }

        public void Finish()
        {
            while (_steps.Count > 0) Stop();
            if (_enabled)
                MqEventLog.LogInformation("Profiled run took " + _total.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Trace);
        }
    }
}
