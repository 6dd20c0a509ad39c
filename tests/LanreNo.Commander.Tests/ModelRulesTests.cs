/*
 * Checks the ordering and equality rules of two model types. Platform versions sort by major, then
 * minor, then service pack, and a missing service pack counts as zero. Asynchronous tasks are
 * equal when their identifier (ignoring case), state, error and progress match, whatever their
 * name, description or time.
 */
using System;
using System.Collections.Generic;
using LanreNo.Commander.ManagementObjectModel;
using Xunit;

namespace LanreNo.Commander.Tests
{
    public class ModelRulesTests
    {
        [Fact]
        public void PlatformVersionsOrderByMajorThenMinorThenServicePack()
        {
            var versions = new List<PlatformVersionInfo>
            {
                new PlatformVersionInfo(6, 2), new PlatformVersionInfo(6, 1, 2), new PlatformVersionInfo(5, 9, 9), new PlatformVersionInfo(6, 1)
            };
            // Sort uses the versions' own comparison: 5.9.9 comes first because its major of 5 is
            // lowest, and 6.1.0 comes before 6.1.2 on the service pack.
            versions.Sort();
            Assert.Equal(new[] { "5.9.9", "6.1.0", "6.1.2", "6.2.0" },
                versions.ConvertAll(v => v.MajorVersion + "." + v.MinorVersion + "." + v.ServicePack));
            Assert.True(new PlatformVersionInfo(6, 3) == new PlatformVersionInfo(6, 3, 0));
            Assert.False(new PlatformVersionInfo(6, 3).Equals((object)null));
            Assert.False(new PlatformVersionInfo(6, 3).Equals("6.3"));
        }

        [Fact]
        public void AsyncTasksCompareByIdStateErrorAndProgressOnly()
        {
            var running = new AsyncTask("Job-1", "Start", "one", null, DateTime.Now, 50, 0, JobState.Running);
            var same = new AsyncTask("JOB-1", "Other name", "two", null, DateTime.Now.AddHours(1), 50, 0, JobState.Running);
            Assert.True(running == same);
            Assert.Equal(running.GetHashCode(), same.GetHashCode());
            Assert.True(running != new AsyncTask("Job-1", "Start", "one", null, DateTime.Now, 60, 0, JobState.Running));
            Assert.True(running.IsRunning);
            Assert.False(running.HasErrors);
            // A task at progress 100 in the Completed state still reports errors when its seventh
            // argument is nonzero.
            Assert.True(new AsyncTask("Job-1", null, null, null, DateTime.Now, 100, 32768, JobState.Completed).HasErrors);
            Assert.True(AsyncTask.IsComplete(JobState.Exception));
            Assert.False(AsyncTask.IsComplete(JobState.Running));
            Assert.False(running.Equals("Job-1"));
            Assert.Throws<ArgumentException>(() => new AsyncTask("", null, null, null, DateTime.Now, 0, 0, JobState.New));
        }
    }
}
