/*
 * Model pairing a JSON object value with an expiry described by an ExpirationType and a number of
 * seconds.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace Peltara.Client.SharedDataService.Models
{
    public class JsonDocument
    {
        public ExpirationType ExpirationType { get; set; }

        public int ExpirationSeconds { get; set; }

        public JObject Value { get; set; }
    }
}
