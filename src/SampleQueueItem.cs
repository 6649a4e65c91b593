/*
 * Holds one user list's sample indexes, kept sorted, with value equality on the name and the
 * sorted list so that whole status snapshots can be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MassLynxSampleMonitor
{
    public class SampleQueueItem:IEquatable<SampleQueueItem>
    {
        private readonly List<int> sampleList=new List<int>();
        public string UserSPL { get; }
        public SampleQueueItem(string userSPL)
        {
            UserSPL = userSPL;
            sampleList = new List<int>();
        }
        /// <summary>
        /// Adds the inclusive range from start to end: 3 and 5 give a count of 3 and add 3, 4 and
        /// 5. An end one below start adds nothing. A lower end makes Range throw, which is
        /// swallowed, so again nothing is added.
        /// </summary>
        public void SampleAddRange(int startSample,int endSample)
        {
            try
            {
                SampleAddArray(Enumerable.Range(startSample, endSample - startSample + 1).ToArray());
            }
            catch { }
        }
        public void SampleAddArray(ICollection<int> sample_indexes)
        {
            // Sorting after each add keeps equality and hashing independent of the order in which
            // ranges arrive; duplicates are kept.
            sampleList.AddRange(sample_indexes);
            sampleList.Sort();
        }
        public bool Equals(SampleQueueItem? other)
        {
            return !ReferenceEquals(other, null) && UserSPL == other.UserSPL &&sampleList.SequenceEqual(other.sampleList);
        }
        public int[] SampleList => sampleList.ToArray();
        public override bool Equals(object? obj) =>
        obj is SampleQueueItem other && Equals(other);

        /// <summary>
        /// Combines the name and each index in sorted order, matching what Equals compares, so
        /// equal items hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (UserSPL?.GetHashCode() ?? 0);
                // 正确的集合嵌套处理
                foreach (int item in sampleList) // 用foreach遍历
                {
                    hash = hash * 31 + item.GetHashCode();
                }
                return hash;
            }
        }

        public static bool operator ==(SampleQueueItem? left, SampleQueueItem? right)
        {
            // 使用object类型比较，避免自定义运算符递归调用
            if (ReferenceEquals(left, right))
                return true;

            // 使用?.运算符处理可空类型比较
            return left?.Equals(right) ?? false;
        }

        // 不等运算符
        public static bool operator !=(SampleQueueItem? left, SampleQueueItem? right) =>
            !(left == right);
    }
}
