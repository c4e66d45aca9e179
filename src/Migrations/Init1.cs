/*
 * Migration that creates the GLog table to match the GLog entity: a bigint identity Id as primary
 * key and five required columns. Up creates the table and Down drops it with all its rows.
 * BuildTargetModel records the model this migration was built from, so later migrations can be
 * compared against it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using Melrinix.Logger.Data;

namespace Melrinix.Logger.Migrations
{
    [DbContext(typeof(LogContext))]
    [Migration("20211212115739_Init1")]
    public partial class Init1 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "GLog",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    Descriminator = table.Column<string>(nullable: false),
                    HappenedAt = table.Column<DateTimeOffset>(nullable: false),
                    Level = table.Column<int>(nullable: false),
                    Message = table.Column<string>(nullable: false),
                    Source = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, and deleting records by id depends on it.
                    table.PrimaryKey("PK_GLog", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored log that has not yet been uploaded.
            migrationBuilder.DropTable(
                name: "GLog");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.2")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

            modelBuilder.Entity("Melrinix.Logger.Models.GLog", b =>
                {
                    // ValueGeneratedOnAdd lets SQL Server assign Id, so new GLog objects leave it
                    // at zero until they are saved.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Descriminator")
                        .IsRequired();

                    b.Property<DateTimeOffset>("HappenedAt");

                    // Level is stored as the integer value of the LogLevel enum, so reordering the
                    // enum changes what existing rows mean.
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
