/*
 * Records the current model of LogContext: one GLog entity mapped to the GLog table, in the same
 * form as Init1's target model. EF Core compares it with the entity classes to work out the next
 * migration, so it must change whenever GLog's mapped properties change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Melrinix.Logger.Data;

namespace Melrinix.Logger.Migrations
{
    [DbContext(typeof(LogContext))]
    partial class LogContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.2")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

            modelBuilder.Entity("Melrinix.Logger.Models.GLog", b =>
                {
                    // The identity key is assigned by the database on insert.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Descriminator")
                        .IsRequired();

                    b.Property<System.DateTimeOffset>("HappenedAt");

                    b.Property<int>("Level");

                    b.Property<string>("Message")
                        .IsRequired();

                    b.Property<string>("Source")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("GLog");
                });
        }
    }
}
