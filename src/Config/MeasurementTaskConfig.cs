/*
 * Settings for the measurement task. They are read through IMeasurementTaskConfig, and the class
 * keeps setters for binding. The tests expect VehicleTag to come back as each sample's Origin Id
 * and the timer interval as its Period.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Config
{
    public interface IMeasurementTaskConfig
    {
        bool Enabled { get; }
        TimerOptions Timer { get; }
        string VehicleTag { get; }
        string OutcomingQueue { get; }
    }

    public class MeasurementTaskConfig : IMeasurementTaskConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
        public string VehicleTag { get; set; }
        public string OutcomingQueue { get; set; }
    }
}
