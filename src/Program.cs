/*
 * Wires the adapter into the shared service chassis. DependencyFactory registers both task
 * configurations, the service-wide configuration and the two hosted tasks. Main then passes that
 * factory's Instance to ServiceProgram.Main, which runs the process.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Config.Json;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging.Internal;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Config;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Tasks;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter
{
    internal class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        /// <inheritdoc/>
        protected override void OnInitialize()
        {
            this.RegisterConfig<IDiagnosticTaskConfig, DiagnosticTaskConfig>();
            this.RegisterConfig<IMeasurementTaskConfig, MeasurementTaskConfig>();
            
            // Both task constructors require IServiceConfig in addition to their own
            // configuration, and they throw if it is null.
            this.RegisterConfig<IServiceConfig, ServiceConfig>();

            this.RegisterService<DiagnosticTask>();
            this.RegisterService<MeasurementTask>();
        }
    }

    
    internal class Program
    {
        public static async Task Main()
        {
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
