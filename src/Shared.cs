/*
 * Shared helpers: a filter over key/value pairs that can also match bare values, progress
 * callbacks, and a bitmask test. MultiProcess spreads one callback's 0–100 range over weighted
 * steps. Call AddProcess once per step, then call NextProcess before each step reports.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quest.Shared
{
    public enum ProviderPlatforms
    {
        MsSql
    }
}

namespace Quest.Shared.Filtering
{
    /// <summary>
    /// When useCommon is false, values added without a key are stored but never matched by
    /// Contains.
    /// </summary>
    public class FilterList<TKey, TValue>(bool useCommon)
    {
        private readonly HashSet<TValue> common = new HashSet<TValue>();
        private readonly HashSet<(TKey, TValue)> keyed = new HashSet<(TKey, TValue)>();

        public void Add(TValue value) => common.Add(value);

        public void Add(TKey key, TValue value) => keyed.Add((key, value));

        public bool Contains(TKey key, TValue value) => (useCommon && common.Contains(value)) || keyed.Contains((key, value));
    }
}

namespace Quest.Shared.Processing
{
    public interface ICallBack
    {
        bool IsAborted { get; }
        void BeginProcess();
        void EndProcess();
        void SendPercentCallBack(int percent);
    }

    public class CallBack : ICallBack
    {
        public bool IsAborted { get; set; }
        public int Percent { get; private set; }
        public void BeginProcess() => Percent = 0;
        public void EndProcess() => Percent = 100;
        public void SendPercentCallBack(int percent) => Percent = percent;

        /// <summary>
        /// Passed by ref, so a null caller variable becomes a new CallBack that records the
        /// reported percent.
        /// </summary>
        public static void InitCallBack(ref ICallBack callback)
        {
            if (ReferenceEquals(callback, null))
                callback = new CallBack();
        }
    }

    public enum MultiProcessTypes
    {
        MultiStep
    }

    /// <summary>
    /// Splits one callback's progress into weighted steps; the current step's percent is sent on
    /// as its share of the whole.
    /// </summary>
    public class MultiProcess : ICallBack
    {
        private readonly ICallBack callback;
        private readonly List<int> weights = new List<int>();
        /// <summary>
        /// Starts at -1, so sending a percent before NextProcess indexes weights[-1] and throws.
        /// </summary>
        private int step = -1;

        public MultiProcess(MultiProcessTypes type, ICallBack callback)
        {
            this.callback = callback;
        }

        public bool IsAborted => callback.IsAborted;
        public void AddProcess(int weight) => weights.Add(weight);
        public void BeginProcess() => callback.BeginProcess();
        public void EndProcess() => callback.EndProcess();

        /// <summary>
        /// Earlier steps count as complete. With weights 1 and 3, step 1 at 50 percent gives (1*100
        /// + 3*50) / 4 = 62, since integer division drops the fraction.
        /// </summary>
        public void SendPercentCallBack(int percent) =>
            callback.SendPercentCallBack((weights.Take(step).Sum() * 100 + weights[step] * percent) / weights.Sum());

        public ICallBack NextProcess()
        {
            step++;
            return new StepCallBack(this);
        }

        /// <summary>
        /// Begin and End report 0 and 100 of the current step rather than reaching the outer
        /// callback, so the overall percent keeps rising across steps.
        /// </summary>
        private sealed class StepCallBack(MultiProcess process) : ICallBack
        {
            public bool IsAborted => process.IsAborted;
            public void BeginProcess() => process.SendPercentCallBack(0);
            public void EndProcess() => process.SendPercentCallBack(100);
            public void SendPercentCallBack(int percent) => process.SendPercentCallBack(percent);
        }
    }

    public static class BitWorker
    {
        /// <summary>
        /// True only when every mask bit is set: value 6 with mask 2 is true, with mask 5 it is
        /// false, and mask 0 is always true.
        /// </summary>
        public static bool ContainsBitMask(int value, int mask) => (value & mask) == mask;
    }
}
