/*
 * Settings for the diagnostic task. The interface gives read-only access, and the class has
 * setters so configuration binding can fill it, as the tests'
 * DiagnosticTaskConfig__Timer__Interval environment variable does.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Config
{
    public interface IDiagnosticTaskConfig
    {
        bool Enabled { get; }
        TimerOptions Timer { get; }
        string FileName { get; }
        int ToleranceCheck { get; }
        string OutcomingQueue { get; }
    }

    public class DiagnosticTaskConfig : IDiagnosticTaskConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
        public string FileName { get; set; }
        public int ToleranceCheck { get; set; }
        public string OutcomingQueue { get; set; }
    }
}
