/*
 * Gives consumers access to shared service resources: database connection settings, the event
 * aggregator, email support and the user-defined field cache.
 */
using System.Data.Common;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem.Interfaces;

namespace ToolControlService
{
    public interface IServiceInfo
    {
        DbConnectionStringBuilder DbConnectionString { get; }

        IEventAggregator ServiceEventAggregator { get; }

        IEmailSupport EmailManager { get; }

        IUserDefinedFieldCacheProvider UserDefinedFieldCache { get; }
    }
}
