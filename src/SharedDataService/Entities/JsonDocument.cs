/*
 * Database row for a string value stored under a key of at most 500 characters, with creation and
 * expiry times and an optional sliding expiration in seconds.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Peltara.Client.SharedDataService.Entities {
    public class JsonDocument : IFluentMapping<JsonDocument> {
        [MaxLength(500)]
        public string Key { get; set; }

        public string Value { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public int? SlidingExpirationSeconds { get; set; }

        void IFluentMapping<JsonDocument>.ConfigureEntity (EntityTypeBuilder<JsonDocument> config) {
            // Key alone is the primary key, so each key holds one value.
            config.HasKey (x => x.Key);
        }
    }
}
