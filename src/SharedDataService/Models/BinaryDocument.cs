/*
 * Model for a binary payload with its MIME type and an expiry given as an ExpirationType plus a
 * number of seconds.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltara.Client.SharedDataService.Models
{
    public class BinaryDocument
    {
        public ExpirationType ExpirationType { get; set; }

        public int ExpirationSeconds { get; set; }

        public string MimeType { get; set; }

        public byte[] Data { get; set; }
    }
}
