/*
 * Checks that Utils.DeepCopy gives the copy its own array and list, and that copying leaves static
 * fields as they were.
 */
using System.Collections.Generic;
using Xunit;

namespace PelvaRex.Tests
{
    public class UtilsTests
    {
        private class Sample
        {
            public const string Kind = "样本";
            public static int Count;
            public int[] Values = { 1, 2 };
            public List<string> Names = new List<string> { "甲" };
        }

        [Fact]
        public void DeepCopy_CopiesArraysAndListsAndLeavesStaticFields()
        {
            Sample sample = new Sample();
            Sample.Count = 1;

            Sample copy = Utils.DeepCopy(sample);
            // Changing the source after the copy would show through if the copy shared its array
            // or list.
            sample.Values[0] = 9;
            sample.Names[0] = "乙";

            Assert.Equal(new[] { 1, 2 }, copy.Values);
            Assert.Equal(new[] { "甲" }, copy.Names);
            Assert.Equal(1, Sample.Count);
        }
    }
}
