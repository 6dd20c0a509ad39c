/*
 * Holds one snapshot of an asynchronous management job: its instance id, texts, start time,
 * progress, error code and state, plus a task type and schedule time that the client sets.
 * Equality and hashing use only the instance id (case-insensitive), state, error code and percent
 * complete. Because the struct is also its own IEqualityComparer, any value, even
 * default(AsyncTask), can be handed to a dictionary or set as the comparer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    // http://msdn.microsoft.com/en-us/library/hh850061(v=vs.85).aspx

    public struct AsyncTask : IEquatable<AsyncTask>, IEqualityComparer<AsyncTask>
    {
        #region Constructor

        public AsyncTask(string instanceId, string name, string description, string errorDescription, DateTime started, 
            ushort percentComplete, ushort errorCode, JobState jobState)
            : this()
        {
            // A null or empty id goes to ExceptionPolicy.RaiseException rather than being thrown
            // directly here.
            if (string.IsNullOrEmpty(instanceId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid instance id", "instanceId"));

            InstanceId = instanceId;
            Name = name;
            Description = description;
            ErrorDescription = errorDescription;
            ErrorCode = errorCode;
            Started = started;
            PercentComplete = percentComplete;
            ErrorCode = errorCode;
            JobState = jobState;
        }

        #endregion

        #region Members

        /// <summary>
        /// The constructor does not set this, so it stays null unless assigned later.
        /// </summary>
        public string ClassName { get; set; }

        public string InstanceId { get; set; }

        public string Name 
        { 
            get; 
            set; 
        }

        public string Description { get; set; }

        public string ErrorDescription { get; set; }

        public DateTime Started { get; set; }

        public ushort PercentComplete { get; set; }

        public ushort ErrorCode { get; set; }

        public JobState JobState { get; set; }

        public bool IsRunning 
        { 
            get 
            { 
                return this.JobState == JobState.Running; 
            } 
        }

        public bool HasErrors 
        {
            get
            {
                // Either condition is enough, so a Completed job with ErrorCode 5 still counts as
                // having errors.
                return this.JobState == JobState.Exception ||
                       ErrorCode != 0;
            }
        }

        #endregion

        #region Additional Properties added by the client

        public TaskType TaskType { get; set; }

        public DateTime Scheduled { get; set; }

        #endregion

        #region Description

        public string GetEffectiveDescription()
        {
            return Description;
        }

        #endregion

        #region Static and Const

        /// <summary>
        /// Running and any other state not listed return false.
        /// </summary>
        public static bool IsComplete(JobState state)
        {
            return state == JobState.Completed ||
                   state == JobState.Terminated ||
                   state == JobState.Killed ||
                   state == JobState.Exception;
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Name, descriptions, times and the client fields are ignored, so ids "JOB1" and "job1"
        /// with the same state, code and percent compare equal.
        /// </summary>
        public bool Equals(AsyncTask other)
        {
            return string.Equals(InstanceId, other.InstanceId, StringComparison.OrdinalIgnoreCase) &&
                   JobState == other.JobState &&
                   ErrorCode == other.ErrorCode &&
                   PercentComplete == other.PercentComplete;
        }

        public override bool Equals(object obj)
        {
            // A struct never equals null, so this yields false.
            if (obj == null)
                return base.Equals(obj);

            // Any other type gives false.
            if (!(obj is AsyncTask))
            {
                return false;
            }

            return Equals((AsyncTask) obj);
        }

        public override int GetHashCode()
        {
            // The case-insensitive hash matches Equals, so "JOB1" and "job1" hash alike before
            // being XORed with the other three fields.
            return (InstanceId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(InstanceId)) ^
                   JobState.GetHashCode() ^
                   ErrorCode ^
                   PercentComplete;
        }

        public static bool operator ==(AsyncTask task1, AsyncTask task2)
        {
            return task1.Equals(task2);
        }

        public static bool operator !=(AsyncTask task1, AsyncTask task2)
        {
            return !task1.Equals(task2);
        }

        #endregion

        #region IEqualityComparer

        public bool Equals(AsyncTask x, AsyncTask y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(AsyncTask obj)
        {
            return obj.GetHashCode();
        }

        #endregion
    }
}
