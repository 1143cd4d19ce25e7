// Stand-in for the maker's status map service (Braroro.Elvovia.TC.Libs.StatusMap, not published):
// the uid of each site is read from the setting StatusMap:<systemUid>:<id>.
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        string GetUid(string id, string systemUid);
    }

    public class ConfigStatusMap : IStatusMap
    {
        private readonly IConfiguration configuration;

        public ConfigStatusMap(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string GetUid(string id, string systemUid) => configuration[$"StatusMap:{systemUid}:{id}"];
    }
}
