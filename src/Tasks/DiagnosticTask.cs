/*
 * Periodically reports whether each managed station directory under the configured root holds a
 * recently written diagnostic file. When enabled, ExecuteAsync names the broker and starts the
 * base-class timer. On each tick, every subdirectory is visited recursively, and ManageDiagnostic
 * turns each one into a DiagnosticStatus or null. The collected statuses go out together in one
 * message. Failures are caught and logged at every level, so one bad directory or failed send does
 * not end the tick handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Tasks
{
    /// <inheritdoc/>
    internal class DiagnosticTask : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IStatusMap statusMap;

        private readonly IDiagnosticTaskConfig config;
        private readonly IServiceConfig serviceConfig;

        /// <summary>
        /// All four dependencies are required, so a null one fails construction instead of a later
        /// timer tick.
        /// </summary>
        public DiagnosticTask(IMessageBroker messageBroker, IStatusMap statusMap,IDiagnosticTaskConfig config, IServiceConfig serviceConfig)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));

            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.serviceConfig = serviceConfig ?? throw new ArgumentNullException(nameof(serviceConfig));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, the broker is disposed and no timer is started, so OnTimerElapsed
            // never runs from here.
            if (!config.Enabled)
            {
                messageBroker.Dispose();
                return Task.CompletedTask;
            }

            messageBroker.Name = GetType().Name;

            // config.Timer is handed to the base class, which calls OnTimerElapsed on each tick.
            StartTimer(config.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            try
            {
                // SearchOption.AllDirectories means nested folders are visited too, and each is
                // matched by its own last segment rather than its parent's.
                var directories = serviceConfig.RootPath.GetDirectories();
                var diagnostics = new List<DiagnosticStatus>();
                foreach (var path in directories)
                {
                    var result = ManageDiagnostic(path);
                    if (result != null)
                    {
                        diagnostics.Add(result);
                    }
                }

                if (diagnostics.Any())
                {
                    SendMessage(diagnostics);
                }
                else
                {
                    Logger.Warn("diagnostic not found");
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e);
            }
        }

        private DiagnosticStatus ManageDiagnostic(string path)
        {
            try
            {
                var id = path.GetDirectoryName();
                // The id comparison is exact and case-sensitive. An empty IdsToManage makes All
                // return true, so every directory is skipped.
                if (serviceConfig.IdsToManage.All(x => x != id))
                {
                    Logger.Debug("id not manage id=" + id);
                    return null;
                }

                var uid = statusMap.GetUid(id, serviceConfig.SystemUid);
                if (uid == null)
                {
                    Logger.Warn("Uid not found id=" + id + " path=" + path);
                    return null;
                }

                // The match is a substring test on each full path, and the first match in GetFiles
                // order is used.
                var fileName = path.GetFiles().FirstOrDefault(x => x.Contains(config.FileName));
                if (string.IsNullOrEmpty(fileName))
                {
                    Logger.Warn("diagnostic file not found id=" + id + " fileName=" + config.FileName);
                    // A missing file still produces a report with status 0 stamped with the
                    // current local time, so the asset is reported rather than dropped.
                    return new DiagnosticStatus
                    {
                        LastUpdateTime = Clock.Now.ToLocalTime(),
                        AssociatedAsset = uid,
                        Status = 0,
                        StatusTime = Clock.Now.ToLocalTime()
                    };
                }

                var lastWriteTime = File.GetLastWriteTime(fileName);

                var date = Clock.Now.ToLocalTime();

                var (status, time) = GetStatus(lastWriteTime, date, config.ToleranceCheck);
                return new DiagnosticStatus
                {
                    LastUpdateTime = time,
                    AssociatedAsset = uid,
                    Status = status,
                    StatusTime = time
                };
            }
            catch (Exception e)
            {
                Logger.Warn(e);
                return null;
            }
        }

        /// <summary>
        /// Status 1 means the file was written within secondsRange seconds of now, and the write
        /// time is reported. Status 2 reports now instead. For example, with a range of 60, a file
        /// written 45 s ago gives (1, write time), while 90 s ago gives (2, now). Math.Abs also
        /// accepts write times up to the range in the future.
        /// </summary>
        private static (int status, DateTime date) GetStatus(DateTime lastWriteTime, DateTime now, int secondsRange)
        {
            if (Math.Abs((now - lastWriteTime).TotalSeconds) <= secondsRange)
            {
                return (1, lastWriteTime);
            }
            else
            {
                return (2, now);
            }
        }

        private void SendMessage(List<DiagnosticStatus> diagnostics)
        {
            try
            {
                var collection = new DiagnosticStatusCollection(diagnostics);
                // When Send returns false, only a warning is logged and the collection is not
                // resent.
                if (messageBroker.Send(config.OutcomingQueue, collection))
                {
                    Logger.Debug("Sent diagnostic status. " + collection.ToStringLog());
                }
                else
                {
                    Logger.Warn("Diagnostic status has not been sent. " + collection.ToStringLog());
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e);
            }
        }
    }
}
