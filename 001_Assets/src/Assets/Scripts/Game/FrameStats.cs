using System;
using System.Globalization;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace Solrivio.Game {
    /// <summary>
    /// title: Frame-time and renderer counter histogram
    /// summary: Owns one profiler recorder per render counter and a fixed-bin histogram per series. Sampling is allocation-free.
    /// </summary>
    public sealed class FrameStats : IDisposable {
        public const float DefaultWarmupSeconds = 1f;
        public const float FirstWindowSeconds = 2f;

        // Frame time is quantised on purpose. A million raw samples would be 8 MB and exist to answer questions like p95 that a hundred-microsecond bin answers exactly. Overflow lands in the last bin and is clamped by the maximum, so a spike is never hidden.
        private const int FrameBinCount = 2000;
        private const double FrameBinMs = 0.1;
        private const int CountBinCount = 4096;
        private const int ByteBinCount = 16384;
        private const double ByteBinSize = 64d;

        private readonly float _warmup;
        private readonly Histogram _frameMs = new Histogram(FrameBinCount, FrameBinMs);
        private readonly Counter _batches = new Counter(ProfilerCategory.Render, "Batches Count", CountBinCount, 1d, true);
        private readonly Counter _setPass = new Counter(ProfilerCategory.Render, "SetPass Calls Count", CountBinCount, 1d, true);
        private readonly Counter _drawCalls = new Counter(ProfilerCategory.Render, "Draw Calls Count", CountBinCount, 1d, true);
        private readonly Counter _triangles = new Counter(ProfilerCategory.Render, "Triangles Count", CountBinCount, 1000d, true);
        private readonly Counter _vertices = new Counter(ProfilerCategory.Render, "Vertices Count", CountBinCount, 1000d, true);
        private readonly Counter _shadowCasters = new Counter(ProfilerCategory.Render, "Shadow Casters Count", CountBinCount, 1d, false);
        private readonly Counter _gcPerFrame = new Counter(ProfilerCategory.Memory, "GC Allocated In Frame", ByteBinCount, ByteBinSize, false);
        private readonly Histogram _gpuMs = new Histogram(FrameBinCount, FrameBinMs);
        private readonly FrameTiming[] _timings = new FrameTiming[1];
        private readonly CounterProbe[] _renderProbes = {
            new CounterProbe("srp_batcher_draws", "SRP Batcher Draw Calls Count"),
            new CounterProbe("brg_draws", "BRG Draw Calls Count"),
            new CounterProbe("standard_draws", "Standard Draw Calls Count"),
            new CounterProbe("dynamic_batches", "Dynamic Batches Count"),
            new CounterProbe("static_batches", "Static Batches Count"),
            new CounterProbe("instanced_batches", "Instanced Batches Count")
        };

        private ProfilerRecorder _totalMemory;
        private ProfilerRecorder _gcMemory;
        private bool _memoryStarted;

        private long _gcMemoryFirst = -1L;
        private long _gcMemoryLast = -1L;
        private long _totalMemoryPeak;

        private int _gpuAttempts;
        private bool _gpuOff;
        private int _gpuBogus;
        private const int GpuAttemptsBeforeGivingUp = 120;
        private const double GpuMaxPlausibleMs = 1000d;

        /// <summary>Minutes ignored at the front of a soak, so the decay and slopes do not compare a cold start against steady play.</summary>
        public const int SoakSkipMinutes = 2;

        public const int MaxSoakMinutes = 600;

        // Fixed worst-case sizes; minutes past MaxSoakMinutes are not bucketed.
        private readonly int[] _minuteFrames = new int[MaxSoakMinutes];
        private readonly double[] _minuteSeconds = new double[MaxSoakMinutes];
        private readonly long[] _minuteGcFloor = new long[MaxSoakMinutes];
        private readonly long[] _minuteTotalFloor = new long[MaxSoakMinutes];

        public FrameStats(float warmupSeconds) {
            _warmup = warmupSeconds > 0f ? warmupSeconds : 0f;
            for (var i = 0; i < MaxSoakMinutes; i++) { _minuteGcFloor[i] = -1L; _minuteTotalFloor[i] = -1L; }
            try {
                _totalMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Used Memory");
                _gcMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory");
                _memoryStarted = true;
            } catch (Exception) {
                _memoryStarted = false;
            }
        }

        /// <summary>Frames and seconds counted after the warm-up.</summary>
        public int Frames { get; private set; }
        public double Seconds { get; private set; }

        public float WorstMs { get; private set; }
        public float WorstAtSeconds { get; private set; }
        public float FirstWindowWorstMs { get; private set; }
        public float LoadWorstMs { get; private set; }

        // Latest elapsed time seen, captured before the warm-up test.
        private float _lastElapsed;

        public void Sample(float dt, float elapsed) { Sample(dt, elapsed, elapsed); }

        public void Sample(float dt, float elapsed, float playElapsed) {
            var ms = dt * 1000f;
            if (playElapsed < 0f) {
                if (ms > LoadWorstMs) LoadWorstMs = ms;
            } else if (playElapsed <= FirstWindowSeconds && ms > FirstWindowWorstMs) {
                FirstWindowWorstMs = ms;
            }
            if (elapsed > _lastElapsed) _lastElapsed = elapsed;
            if (elapsed < _warmup) return;

            Frames++;
            Seconds += dt;
            _frameMs.Add(ms);
            if (ms > WorstMs) { WorstMs = ms; WorstAtSeconds = elapsed; }
            var minute = (int)(elapsed / SecondsPerMinute);
            var bucketed = minute >= 0 && minute < MaxSoakMinutes;
            if (bucketed) { _minuteFrames[minute]++; _minuteSeconds[minute] += dt; }

            _batches.Sample();
            _setPass.Sample();
            _drawCalls.Sample();
            _triangles.Sample();
            _vertices.Sample();
            _shadowCasters.Sample();
            _gcPerFrame.Sample();
            for (var i = 0; i < _renderProbes.Length; i++) _renderProbes[i].Sample();

            if (_memoryStarted) {
                if (_totalMemory.Valid) {
                    var total = _totalMemory.LastValue;
                    if (total > _totalMemoryPeak) _totalMemoryPeak = total;
                    if (bucketed && total > 0L && (_minuteTotalFloor[minute] < 0L || total < _minuteTotalFloor[minute])) _minuteTotalFloor[minute] = total;
                }
                if (_gcMemory.Valid) {
                    var heap = _gcMemory.LastValue;
                    if (_gcMemoryFirst < 0L) _gcMemoryFirst = heap;
                    _gcMemoryLast = heap;
                    if (bucketed && heap > 0L && (_minuteGcFloor[minute] < 0L || heap < _minuteGcFloor[minute])) _minuteGcFloor[minute] = heap;
                }
            }
            SampleGpu();
        }

        private void SampleGpu() {
            if (_gpuOff) return;
            // Timings trail the CPU, so a frame with no data yet is a miss, not a zero.
            FrameTimingManager.CaptureFrameTimings();
            double cpu = 0d;
            if (FrameTimingManager.GetLatestTimings((uint)1, _timings) >= 1) cpu = _timings[0].gpuFrameTime;
            if (cpu > 0d && cpu <= GpuMaxPlausibleMs) { _gpuMs.Add(cpu); }
            else {
                // A non-zero reading above a second is not the GPU; it is counted rather than silently dropped.
                if (cpu > GpuMaxPlausibleMs) _gpuBogus++;
                _gpuAttempts++;
                if (_gpuMs.Count == 0 && _gpuAttempts >= GpuAttemptsBeforeGivingUp) _gpuOff = true;
            }
        }

        const float SecondsPerMinute = 60f;

        public double AverageFps => Seconds > 0d ? Frames / Seconds : 0d;
        public double MeanMs => _frameMs.Mean;
        public double P50Ms => _frameMs.Percentile(0.5);
        public double P95Ms => _frameMs.Percentile(0.95);
        public double P99Ms => _frameMs.Percentile(0.99);
        public double P999Ms => _frameMs.Percentile(0.999);

        /// <summary>Mean frame time of the slowest 1%.</summary>
        public double OnePercentLowMs => _frameMs.MeanOfWorst(0.01);
        public double OnePercentLowFps {
            get { var ms = OnePercentLowMs; return ms > 0d ? GpuMaxPlausibleMs / ms : 0d; }
        }

        /// <summary>NaN where no memory recorder is available. Never reported as zero, which would look like a pass.</summary>
        public double TotalMemoryPeakMb { get { return _memoryStarted && _totalMemory.Valid && _totalMemoryPeak > 0L ? _totalMemoryPeak / (1024d * 1024d) : double.NaN; } }

        /// <summary>Heap above the first measured frame, i.e. a leak that is still growing when the soak ends. NaN where no GC recorder exists or no reading was taken.</summary>
        public double HeapGrowthMb {
            get {
                if (!_memoryStarted || !_gcMemory.Valid || _gcMemoryFirst < 0L) return double.NaN;
                return (_gcMemoryLast - _gcMemoryFirst) / (1024d * 1024d);
            }
        }

        /// <summary>NaN where the platform gives no GPU frame timing. Reported as na, never as zero, which would look like a pass.</summary>
        public double GpuP95Ms { get { return _gpuMs.Count > 0L ? _gpuMs.Percentile(0.95) : double.NaN; } }
        public double GpuMaxMs { get { return _gpuMs.Count > 0L ? _gpuMs.Max : double.NaN; } }

        /// <summary>Whole minutes of elapsed time, floored and capped at MaxSoakMinutes.</summary>
        public int SoakFullMinutes {
            get { var time = (int)(_lastElapsed / SecondsPerMinute); return time > MaxSoakMinutes ? MaxSoakMinutes : time; }
        }

        /// <summary>Average fps of one minute; 0 when the minute has no frames, NaN outside the soak range.</summary>
        public double FpsOfMinute(int minute) {
            if (minute < 0 || minute >= MaxSoakMinutes) return double.NaN;
            return _minuteSeconds[minute] > 0d ? _minuteFrames[minute] / _minuteSeconds[minute] : 0d;
        }

        public double SoakFirstFps { get { return SoakFullMinutes < SoakSkipMinutes + 2 ? double.NaN : FpsOfMinute(SoakSkipMinutes); } }
        public double SoakLastFps { get { return SoakFullMinutes < SoakSkipMinutes + 2 ? double.NaN : FpsOfMinute(SoakFullMinutes - 1); } }

        /// <summary>Percent drop from the first counted soak minute to the last full one; NaN when either is missing or the first is not positive.</summary>
        public double FpsDecayPct {
            get {
                var first = SoakFirstFps;
                var last = SoakLastFps;
                if (double.IsNaN(first) || double.IsNaN(last) || first <= 0d) return double.NaN;
                return 100d * (first - last) / first;
            }
        }

        /// <summary>Fragmentation creeps and a leak climbs, so the heap series is not monotonic and endpoints are the wrong estimator for it. One slope per series, fitted over the minutes that have a reading.</summary>
        public static double LeastSquaresSlope(long[] values, int from, int to) {
            if (values == null) return double.NaN;
            if (from < 0) from = 0;
            if (to > values.Length) to = values.Length;
            int count = 0;
            double sx = 0d, sy = 0d, sxx = 0d, sxy = 0d;
            for (var i = from; i < to; i++) {
                if (values[i] < 0L) continue;
                double x = i, y = values[i];
                count++; sx += x; sy += y; sxx += x * x; sxy += x * y;
            }
            if (count < 3) return double.NaN;
            double denominator = count * sxx - sx * sx;
            return denominator > 0d ? (count * sxy - sx * sy) / denominator : double.NaN;
        }
        public double HeapSlopeMbPerMin { get { return LeastSquaresSlope(_minuteGcFloor, SoakSkipMinutes, SoakFullMinutes) / (1024d * 1024d); } }
        /// <summary>Managed plus native. "GC Used Memory" is managed heap only; Total Used Memory sees both.</summary>
        public double TotalSlopeMbPerMin { get { return LeastSquaresSlope(_minuteTotalFloor, SoakSkipMinutes, SoakFullMinutes) / (1024d * 1024d); } }

        public void Write(StringBuilder sb) {
            Num(sb, "frames", Frames);
            Num(sb, "seconds", Seconds, 2);
            Num(sb, "avg_fps", AverageFps, 1);
            Num(sb, "mean_ms", MeanMs, 3);
            Num(sb, "p50_ms", P50Ms, 2);
            Num(sb, "p95_ms", P95Ms, 2);
            Num(sb, "p99_ms", P99Ms, 2);
            Num(sb, "p999_ms", P999Ms, 2);
            Num(sb, "low1_ms", OnePercentLowMs, 2);
            Num(sb, "low1_fps", OnePercentLowFps, 1);
            Num(sb, "worst_ms", WorstMs, 2);
            Num(sb, "worst_at_s", WorstAtSeconds, 2);
            Num(sb, "first_2s_worst_ms", FirstWindowWorstMs, 2);
            Num(sb, "load_worst_ms", LoadWorstMs, 2);
            _batches.Write(sb, "batches");
            _setPass.Write(sb, "setpass");
            _drawCalls.Write(sb, "draws");
            _triangles.Write(sb, "tris");
            _vertices.Write(sb, "verts");
            _shadowCasters.Write(sb, "shadowcasters");
            _gcPerFrame.Write(sb, "gc_bytes");
            Maybe(sb, "total_mem_mb", TotalMemoryPeakMb, 1);
            Maybe(sb, "heap_growth_mb", HeapGrowthMb, 2);
            Maybe(sb, "gpu_p95_ms", GpuP95Ms, 2);
            Maybe(sb, "gpu_max_ms", GpuMaxMs, 2);
            // How many frame timings were physically impossible and discarded. 0 is the healthy answer; non-zero means the driver fed nonsense and the GPU figures above used only plausible samples.
            Num(sb, "gpu_bogus", _gpuBogus);
            WriteLiveProbes(sb);
            WriteSoak(sb);
        }

        private void WriteSoak(StringBuilder sb) {
            var n = SoakFullMinutes;
            Num(sb, "soak_minutes", n);
            Num(sb, "soak_skip_min", SoakSkipMinutes);
            Maybe(sb, "fps_first_min", SoakFirstFps, 1);
            Maybe(sb, "fps_last_min", SoakLastFps, 1);
            Maybe(sb, "fps_decay_pct", FpsDecayPct, 2);
            Maybe(sb, "heap_slope_mb_min", HeapSlopeMbPerMin, 3);
            Maybe(sb, "total_slope_mb_min", TotalSlopeMbPerMin, 3);
            Series(sb, "soak_fps", n, m => FpsOfMinute(m), 1);
            Series(sb, "soak_heap_mb", n, m => _minuteGcFloor[m] < 0L ? double.NaN : _minuteGcFloor[m] / (1024d * 1024d), 3);
            Series(sb, "soak_total_mb", n, m => _minuteTotalFloor[m] < 0L ? double.NaN : _minuteTotalFloor[m] / (1024d * 1024d), 3);
        }

        static void Series(StringBuilder sb, string key, int count, Func<int, double> value, int decimals) {
            sb.Append(key).Append('=');
            if (count <= 0) { sb.Append("none "); return; }
            var format = "F" + decimals.ToString(CultureInfo.InvariantCulture);
            for (var i = 0; i < count; i++) {
                if (i > 0) sb.Append(',');
                var reading = value(i);
                // A minute with no data prints as the token na, which keeps the series one entry per minute.
                if (double.IsNaN(reading) || double.IsInfinity(reading)) sb.Append("na");
                else sb.Append(reading.ToString(format, CultureInfo.InvariantCulture));
            }
            sb.Append(' ');
        }

        /// <summary>One human-readable line; null until the soak is long enough to judge.</summary>
        public string SoakSummary() {
            var n = SoakFullMinutes;
            if (n < SoakSkipMinutes + 2) return null;
            return string.Format(CultureInfo.InvariantCulture,
                "soak minutes {0} heap floor slope {1:F3} MB/min after minute {2} (total {3:F3}), fps minute {2} {4:F1} last {5:F1} decay {6:F2}%",
                n, HeapSlopeMbPerMin, SoakSkipMinutes, TotalSlopeMbPerMin, SoakFirstFps, SoakLastFps, FpsDecayPct);
        }

        /// <summary>Which renderer counters this device actually fills, so an empty counter and a measured zero can be told apart.</summary>
        void WriteLiveProbes(StringBuilder sb) {
            sb.Append("render_counters_live=");
            var n = 0;
            for (var i = 0; i < _renderProbes.Length; i++) {
                if (!_renderProbes[i].SawData) continue;
                if (n > 0) sb.Append(',');
                sb.Append(_renderProbes[i].Key);
                n++;
            }
            if (n == 0) sb.Append("none");
            sb.Append(' ');
        }

        static void Num(StringBuilder sb, string key, double value, int decimals) {
            sb.Append(key).Append('=').Append(value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).Append(' ');
        }

        static void Num(StringBuilder sb, string key, int value) {
            sb.Append(key).Append('=').Append(value.ToString(CultureInfo.InvariantCulture)).Append(' ');
        }

        static void Maybe(StringBuilder sb, string key, double value, int decimals) {
            if (double.IsNaN(value) || double.IsInfinity(value)) { sb.Append(key).Append("=na "); return; }
            Num(sb, key, value, decimals);
        }

        public void Dispose() {
            _batches.Dispose();
            _setPass.Dispose();
            _drawCalls.Dispose();
            _triangles.Dispose();
            _vertices.Dispose();
            _shadowCasters.Dispose();
            _gcPerFrame.Dispose();
            for (var i = 0; i < _renderProbes.Length; i++) _renderProbes[i].Dispose();
            if (_memoryStarted) { _totalMemory.Dispose(); _gcMemory.Dispose(); _memoryStarted = false; }
        }

        /// <summary>
        /// title: Fixed-bin histogram
        /// summary: O(1) add, bins sized up-front. Percentile walks the bins once. A million samples costs nothing and needs no storage that grows.
        /// </summary>
        sealed class Histogram {
            readonly int[] _counts;
            readonly double _binSize;
            long _count;
            double _sum;
            double _max;

            public Histogram(int bins, double binSize) { _counts = new int[bins]; _binSize = binSize; }

            public long Count => _count;
            public double Mean => _count > 0L ? _sum / _count : 0d;
            public double Max => _max;

            public void Add(double value) {
                _count++;
                _sum += value;
                if (value > _max) _max = value;
                var bin = (int)(value / _binSize);
                if (bin < 0) bin = 0; else if (bin >= _counts.Length) bin = _counts.Length - 1;
                _counts[bin]++;
            }

            public double Percentile(double fraction) {
                if (_count <= 0L) return 0d;
                var target = (long)Math.Ceiling(fraction * _count);
                if (target < 1L) target = 1L;
                long seen = 0L;
                for (var i = 0; i < _counts.Length; i++) {
                    seen += _counts[i];
                    if (seen < target) continue;
                    // Report the upper edge of the bin, so the figure errs towards the worse frame rather than the flattering one.
                    if (i == _counts.Length - 1) return _max;
                    var edge = (i + 1) * _binSize;
                    return edge < _max ? edge : _max;
                }
                return _max;
            }

            /// <summary>Mean of the worst fraction, each bin charged at its centre and the last bin at the true maximum.</summary>
            public double MeanOfWorst(double fraction) {
                if (_count <= 0L) return 0d;
                var target = (long)Math.Ceiling(fraction * _count);
                if (target < 1L) target = 1L;
                long seen = 0L;
                double sum = 0d;
                for (var i = _counts.Length - 1; i >= 0 && seen < target; i--) {
                    var hits = _counts[i];
                    if (hits <= 0) continue;
                    var wanted = (long)hits;
                    if (seen + wanted > target) wanted = target - seen;
                    var centre = i == _counts.Length - 1 ? _max : (i + 0.5) * _binSize;
                    sum += centre * wanted;
                    seen += wanted;
                }
                return seen > 0L ? sum / seen : 0d;
            }
        }

        /// <summary>
        /// title: Per-frame counter
        /// summary: Wraps one ProfilerRecorder. If the stat does not exist on this Unity version or platform, it disables itself and reports nothing rather than lying.
        /// </summary>
        sealed class Counter : IDisposable {
            ProfilerRecorder _recorder;
            readonly Histogram _bins;
            readonly double _scale;
            readonly bool _zeroIsImpossible;
            bool _started;

            public Counter(ProfilerCategory category, string statName, int bins, double unitsPerBin, bool zeroIsImpossible) {
                _bins = new Histogram(bins, 1d);
                _scale = unitsPerBin;
                _zeroIsImpossible = zeroIsImpossible;
                try {
                    _recorder = ProfilerRecorder.StartNew(category, statName);
                    _started = true;
                } catch (Exception) {
                    _started = false;
                }
            }

            public bool Valid => _started && _recorder.Valid;

            /// <summary>
            /// title: Count measured
            /// summary: Whether this counter saw data worth reporting. For a counter where zero is impossible, an all-zero series is read as "not supported" rather than "zero work done".
            /// </summary>
            public bool Measured => Valid && _bins.Count > 0L && (!_zeroIsImpossible || _bins.Max > 0d);

            public void Sample() {
                if (!Valid) return;
                _bins.Add(_recorder.LastValue / _scale);
            }

            public void Write(StringBuilder sb, string key) {
                if (!Measured) { sb.Append(key).Append("_p95=na ").Append(key).Append("_max=na "); return; }
                Num(sb, key + "_p95", _bins.Percentile(0.95) * _scale, 0);
                Num(sb, key + "_max", _bins.Max * _scale, 0);
            }

            public void Dispose() { if (!_started) return; _recorder.Dispose(); _started = false; }
        }

        /// <summary>
        /// title: Latch-on presence probe
        /// summary: For counters that legitimately read zero on most builds (SRP Batcher, BRG) and only measure when the feature is live. Latched on the first non-zero sample, because reading only the last frame races the recorder.
        /// </summary>
        sealed class CounterProbe : IDisposable {
            public string Key { get; private set; }
            ProfilerRecorder _recorder;
            bool _started;
            public bool SawData { get; private set; }

            public CounterProbe(string key, string statName) {
                Key = key;
                try {
                    _recorder = ProfilerRecorder.StartNew(ProfilerCategory.Render, statName);
                    _started = true;
                } catch (Exception) {
                    _started = false;
                }
            }

            public void Sample() {
                if (SawData || !_started || !_recorder.Valid) return;
                if (_recorder.LastValue != 0L) SawData = true;
            }

            public void Dispose() { if (!_started) return; _recorder.Dispose(); _started = false; }
        }
    }
}
