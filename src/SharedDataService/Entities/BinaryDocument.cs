/*
 * Holds the database row for a stored binary item, keyed by Key, whose content lives in a file
 * named after its Guid. The Guid is an alternate key, so no two rows share a file.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Peltara.Framework.EFCore;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Peltara.Client.SharedDataService.Entities {
    public class BinaryDocument: IFluentMapping<BinaryDocument> {
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public Guid Guid { get; set; }

        [MaxLength(500)]
        public string Key { get; set; }

        public string MimeType { get; set; }
        public int? SlidingExpirationSeconds { get; set; }

        void IFluentMapping<BinaryDocument>.ConfigureEntity (EntityTypeBuilder<BinaryDocument> config) {
            config.HasKey (x => x.Key);
            config.HasAlternateKey (x => x.Guid);
        }

        internal string GetFilePath(){
            // A Guid 3f2a…-… gives <storage dir>/3f/3f2a…-…, so the first two hex digits pick one
            // of up to 256 subfolders.
            return Path.Combine(Config.FileStorageDir.FullName, Guid.ToString().Substring(0, 2), Guid.ToString());
        }
    }
}
