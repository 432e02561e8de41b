/*
 * Records Entity Framework's picture of the current model for Db, which migration tooling compares
 * with the entity classes to work out what a new migration must change. It matches
 * InitialMigration's target model exactly, so while the entities are unchanged no schema change is
 * pending.
 */
using System;
using Peltara.Client.SharedDataService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Peltara.Client.SharedDataService.Migrations {
    [DbContext (typeof (Db))]
    class DbModelSnapshot : ModelSnapshot {
        protected override void BuildModel (ModelBuilder modelBuilder) {
            modelBuilder
                .HasAnnotation ("ProductVersion", "2.0.2-rtm-10011");

            modelBuilder.Entity ("Peltara.Client.SharedDataService.Entities.BinaryDocument", b => {
                // Both entities use their string Key as the primary key, capped at 500 characters
                // by the MaxLength attribute.
                b.Property<string> ("Key")
                    .ValueGeneratedOnAdd ()
                    .HasMaxLength (500);

                b.Property<DateTime> ("CreatedUtc");

                b.Property<DateTime> ("ExpiresUtc");

                b.Property<Guid> ("Guid");

                b.Property<string> ("MimeType");

                b.Property<int?> ("SlidingExpirationSeconds");

                b.HasKey ("Key");

                // Mirrors HasAlternateKey in BinaryDocument.ConfigureEntity, which the database
                // enforces through the AK_BinaryDocuments_Guid unique constraint.
                b.HasAlternateKey ("Guid");

                b.ToTable ("BinaryDocuments");
            });

            modelBuilder.Entity ("Peltara.Client.SharedDataService.Entities.JsonDocument", b => {
                b.Property<string> ("Key")
                    .ValueGeneratedOnAdd ()
                    .HasMaxLength (500);

                b.Property<DateTime> ("CreatedUtc");

                b.Property<DateTime> ("ExpiresUtc");

                b.Property<int?> ("SlidingExpirationSeconds");

                b.Property<string> ("Value");

                // JsonDocument has no alternate key, matching its ConfigureEntity.
                b.HasKey ("Key");

                b.ToTable ("JsonDocuments");
            });
        }
    }
}
