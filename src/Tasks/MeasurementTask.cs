/*
 * Periodically reads MAC detections for each managed station from that day's Access database and
 * publishes them as observed measurements. After ExecuteAsync starts the timer, each tick visits
 * every subdirectory of the root recursively. ManageMeasurement turns each directory into a list
 * of Measurement objects or null, and all lists are merged into one message. A directory is read
 * only if several conditions hold: its last segment is in IdsToManage, an .mdb file containing
 * today's stamp exists, the timer supplies a window start, and the status map yields a uid. Errors
 * are caught and logged at each level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Clock;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.Types;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Config;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Extensions;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository.Model;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Tasks
{
    /// <inheritdoc/>
    internal class MeasurementTask : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IStatusMap statusMap;

        private readonly IMeasurementTaskConfig config;
        private readonly IServiceConfig serviceConfig;

        public MeasurementTask(IMessageBroker messageBroker, IStatusMap statusMap, IMeasurementTaskConfig config,IServiceConfig serviceConfig)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));

            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.serviceConfig = serviceConfig ?? throw new ArgumentNullException(nameof(serviceConfig));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!config.Enabled)
            {
                messageBroker.Dispose();
                return Task.CompletedTask;
            }

            messageBroker.Name = GetType().Name;

            StartTimer(config.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            try
            {
                var directories = serviceConfig.RootPath.GetDirectories();
                var measurements = new List<Measurement>();
                foreach (var path in directories)
                {
                    var result = ManageMeasurement(path);
                    if (result != null)
                    {
                        measurements.AddRange(result);
                    }
                }

                if (measurements.Any())
                {
                    SendMessage(measurements);
                }
                else
                {
                    Logger.Warn("no Measurement found");
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e);
            }
        }
        private List<Measurement> ManageMeasurement(string path)
        {
            try
            {
                var date = Clock.Now.ToLocalTime();
                Logger.Debug($"LOGGER DATE {date}");
                // The stamp is the day and month, each padded to two digits, followed by the
                // four-digit year. So day 5 of month 3 gives "0503" plus the year.
                var dbName = $"{ConvertIntToString(date.Day)}{ConvertIntToString(date.Month)}{date.Year}";
                
                var id = path.GetDirectoryName();
                if (serviceConfig.IdsToManage.All(x => x != id))
                {
                    Logger.Debug("id not manage id=" + id);
                    return null;
                }

                // Only .mdb files directly inside this directory are searched, and the first whose
                // path contains the stamp is opened.
                var fileName = path.GetFiles("*.mdb").FirstOrDefault(x => x.Contains(dbName));
                if (fileName == null)
                {
                    Logger.Warn("db not found id=" + id + " dbName=" + dbName + " path=" + path);
                    return null;
                }

                // The query window runs from the expiration supplied by timer.Options up to now.
                // Without an expiration, the directory yields nothing.
                if (!timer.Options.TryGetExpiration(date, out var expiration))
                {
                    Logger.Warn("intervall not found");
                    return null;
                }

                var uid = statusMap.GetUid(id, serviceConfig.SystemUid);
                if (uid == null)
                {
                    Logger.Warn($"Uid not found start={expiration} end={date} id={id} dbName={dbName} path={path}");
                    return null;
                }

                // The context is disposed when the try block exits, including when an exception
                // sends control to the catch.
                using var context = new MyDbContext(fileName);
               
                 // Rows with DateTime between expiration and now inclusive are loaded into memory
                 // first, so the grouping runs in .NET rather than in the database. Each distinct
                 // MAC becomes one Measurement.
                 var list = context.MACRecords.Where(x=>x.DateTime>=expiration && x.DateTime <= date).ToList().GroupBy(x => x.Mac).Select(x =>
                 {
                   // The sample time comes from the group's first row in load order, converted to
                   // UTC. Rows are not sorted, so it need not be the earliest.
                   var dateTime = x.First().DateTime.ToUniversalTime();
                   // MeasurementTime takes Clock.Now as returned, while the query bound uses its
                   // local-time conversion. Each Measurement carries exactly one Sample.
                   return new Measurement
                   {
                     AssociatedAsset = uid,
                     MeasurementTime = Clock.Now,
                     Type = MeasurementType.Observed,
                     Samples = new List<Sample>
                     {
                       new Sample
                       {
                         Accuracy = 100,
                         Origin = new DataSource(DataSourceType.ExternalMessage, config.VehicleTag),
                         Type = new SampleTypeInfo(SampleType.MAC),
                         Period = timer.Options.Interval,
                         Value = x.Key,
                         SampleTime = dateTime
                       }
                     }
                   };
                 }).ToList();
                 
                 foreach (var rec in list){
                   Logger.Warn($"MEASUREMENTTIME {rec.MeasurementTime}");
                 }
                 
                 
                // An empty result returns null, so the caller adds nothing for this directory.
                if (list.Count == 0)
                {
                    Logger.Warn($"measure not found start={expiration} end={date} id={id} dbName={dbName} path={path}");
                    return null;
                }
                return list;
                   
            }
            catch (Exception e)
            {
                Logger.Warn(e);
                return null;
            }
        }
        
        /// <summary>
        /// Converts date into the zone named by serviceConfig.LocalTimeZone. FindSystemTimeZoneById
        /// throws if that id is unknown on the host.
        /// </summary>
        private DateTime GetLocalTimeZone(DateTime date)
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(serviceConfig.LocalTimeZone);
            return TimeZoneInfo.ConvertTime(date, timeZone);
        }
       
        private void SendMessage(List<Measurement> measurements)
        {
            try
            {
                var collection = new MeasurementCollection(measurements);
                // When Send returns false, a warning is logged and the measurements are not
                // resent.
                if (messageBroker.Send(config.OutcomingQueue, collection))
                {
                    Logger.Debug("Sent measurements status. " + collection.ToStringLog());
                }
                else
                {
                    Logger.Warn("measurement has not been sent. " + collection.ToStringLog());
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e);
            }
        }
        
        /// <summary>
        /// Pads values below 10 with one leading zero, so 7 gives "07" and 12 stays "12".
        /// </summary>
        private static string ConvertIntToString(int value)
        {
            if (value < 10)
            {
                return $"0{value}";
            }
             
            return value.ToString();
        }
        
        
    }
}
