// Stand-in for the maker's data models and their JSON serialisation (Braroro.Elvovia.* libraries, not published).
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.Types;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Types
{
    public enum MeasurementType { Observed }

    public enum SampleType { MAC }

    public enum DataSourceType { ExternalMessage }
}

namespace Braroro.Elvovia.TC.Libs.Json.Newtonsoft
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class DiagnosticStatus
    {
        public DateTime LastUpdateTime { get; set; }
        public string AssociatedAsset { get; set; }
        public int Status { get; set; }
        public DateTime StatusTime { get; set; }
    }

    public class Measurement
    {
        public string AssociatedAsset { get; set; }
        public DateTime MeasurementTime { get; set; }
        public MeasurementType Type { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class Sample
    {
        public int Accuracy { get; set; }
        public DataSource Origin { get; set; }
        public SampleTypeInfo Type { get; set; }
        public TimeSpan Period { get; set; }
        public string Value { get; set; }
        public DateTime SampleTime { get; set; }
    }

    public class DataSource
    {
        public DataSource(DataSourceType type, string id)
        {
            Type = type;
            Id = id;
        }

        public DataSourceType Type { get; }
        public string Id { get; }
    }

    public class SampleTypeInfo
    {
        public SampleTypeInfo(SampleType type)
        {
            Type = type;
        }

        public SampleType Type { get; }
    }

    public abstract class DataCollection<T>
    {
        protected DataCollection(List<T> items)
        {
            Items = items;
        }

        public List<T> Items { get; }

        public string ToStringLog() => this.ToJson();
    }

    public class DiagnosticStatusCollection : DataCollection<DiagnosticStatus>
    {
        public DiagnosticStatusCollection(List<DiagnosticStatus> items) : base(items) { }
    }

    public class MeasurementCollection : DataCollection<Measurement>
    {
        public MeasurementCollection(List<Measurement> items) : base(items) { }
    }
}
