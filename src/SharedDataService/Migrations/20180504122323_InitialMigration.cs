/*
 * Creates the first schema: a BinaryDocuments table and a JsonDocuments table whose columns match
 * the entity properties. Up builds both tables, Down drops them again, and BuildTargetModel
 * records the model this migration produces, which Entity Framework compares later model changes
 * against. The attributes bind the migration to the Db context and give the id under which it is
 * recorded as applied.
 */
using System;
using Peltara.Client.SharedDataService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Peltara.Client.SharedDataService.Migrations {
    [DbContext (typeof (Db))]
    [Migration ("20180504122323_InitialMigration")]
    public class InitialMigration : Migration {
        /// <summary>
        /// Key is required because it is the primary key. DateTime and Guid columns are also
        /// required, while MimeType and the int? expiry accept null.
        /// </summary>
        protected override void Up (MigrationBuilder migrationBuilder) {
            migrationBuilder.CreateTable (
                name : "BinaryDocuments",
                columns : table => new {
                    Key = table.Column<string> (maxLength : 500, nullable : false),
                    CreatedUtc = table.Column<DateTime> (nullable : false),
                    ExpiresUtc = table.Column<DateTime> (nullable : false),
                    Guid = table.Column<Guid> (nullable : false),
                    MimeType = table.Column<string> (nullable : true),
                    SlidingExpirationSeconds = table.Column<int> (nullable : true)
                },
                constraints : table => {
                    table.PrimaryKey ("PK_BinaryDocuments", x => x.Key);
                    // This unique Guid constraint mirrors HasAlternateKey in BinaryDocument, so
                    // inserting a second row with an existing Guid fails and each Guid maps to one
                    // file path.
                    table.UniqueConstraint ("AK_BinaryDocuments_Guid", x => x.Guid);
                });

            // JsonDocuments has only its Key primary key, and its nullable Value column has no
            // length limit set.
            migrationBuilder.CreateTable (
                name : "JsonDocuments",
                columns : table => new {
                    Key = table.Column<string> (maxLength : 500, nullable : false),
                    CreatedUtc = table.Column<DateTime> (nullable : false),
                    ExpiresUtc = table.Column<DateTime> (nullable : false),
                    SlidingExpirationSeconds = table.Column<int> (nullable : true),
                    Value = table.Column<string> (nullable : true)
                },
                constraints : table => { table.PrimaryKey ("PK_JsonDocuments", x => x.Key); });

        }

        /// <summary>
        /// Neither table references the other, so the drop order does not matter.
        /// </summary>
        protected override void Down (MigrationBuilder migrationBuilder) {
            migrationBuilder.DropTable (
                name : "BinaryDocuments");

            migrationBuilder.DropTable (
                name : "JsonDocuments");

        }

        /// <summary>
        /// Describes the same model as DbModelSnapshot, declaring both entities identically.
        /// </summary>
        protected override void BuildTargetModel (ModelBuilder modelBuilder) {
            modelBuilder
                .HasAnnotation ("ProductVersion", "2.0.2-rtm-10011");

            modelBuilder.Entity ("Peltara.Client.SharedDataService.Entities.BinaryDocument", b => {
                b.Property<string> ("Key")
                    .ValueGeneratedOnAdd ()
                    .HasMaxLength (500);

                b.Property<DateTime> ("CreatedUtc");

                b.Property<DateTime> ("ExpiresUtc");

                b.Property<Guid> ("Guid");

                b.Property<string> ("MimeType");

                b.Property<int?> ("SlidingExpirationSeconds");

                b.HasKey ("Key");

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

                b.HasKey ("Key");

                b.ToTable ("JsonDocuments");
            });
        }
    }
}
