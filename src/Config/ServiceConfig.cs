/*
 * Service-wide settings: a read-only interface over a bindable class. In the tests, RootPath holds
 * one folder per site id, and only ids listed in IdsToManage that have a status-map uid are
 * expected to be reported.
 */
namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Config
{
    public interface IServiceConfig
    {
        string RootPath { get; }
        string[] IdsToManage { get; }
        string SystemUid { get; }
        string LocalTimeZone { get; }
    }

    public class ServiceConfig : IServiceConfig
    {
        public string RootPath { get; set; }
        public string[] IdsToManage { get; set; }
        public string SystemUid { get; set; }
        public string LocalTimeZone { get; set; }
    }
}
