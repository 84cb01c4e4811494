// Stand-in for the Loupe (Gibraltar) telemetry agent: telemetry is off, so metrics are declared but
// nothing is recorded or sent.
using System;

namespace Gibraltar.Agent.Metrics
{
    public enum SummaryFunction
    {
        Count,
        Sum,
        Average,
        RunningAverage,
        RunningSum
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class EventMetricAttribute : Attribute
    {
        public EventMetricAttribute(string metricsSystem, string metricCategoryName, string metricCounterName)
        {
            this.MetricsSystem = metricsSystem;
            this.MetricCategoryName = metricCategoryName;
            this.MetricCounterName = metricCounterName;
        }

        public string MetricsSystem { get; }
        public string MetricCategoryName { get; }
        public string MetricCounterName { get; }
        public string Caption { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    public sealed class EventMetricValueAttribute : Attribute
    {
        public EventMetricValueAttribute(string name, SummaryFunction summaryFunction)
        {
            this.Name = name;
            this.SummaryFunction = summaryFunction;
        }
        public EventMetricValueAttribute(string name, SummaryFunction summaryFunction, string unitCaption) : this(name, summaryFunction)
        {
            this.UnitCaption = unitCaption;
        }

        public string Name { get; }
        public SummaryFunction SummaryFunction { get; }
        public string UnitCaption { get; }
        public string Caption { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Unlike the Loupe agent, whose Write records a sample from the members that these attributes
    /// mark on the object's type, this stub's Write ignores its argument.
    /// </summary>
    public static class EventMetric
    {
        /// <summary>
        /// Telemetry is off: the sample is dropped.
        /// </summary>
        public static void Write(object metricData)
        {
        }
    }
}
