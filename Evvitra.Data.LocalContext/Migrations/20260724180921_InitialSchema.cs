using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Evvitra.Data.LocalContext.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Evvitra.Data.LocalContext.EvvitraLocalDbContext))]
    [Migration("20260724180921_InitialSchema")]
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) =>
            Evvitra.Data.Context.Migrations.EvvitraSchema.CreateInitialSchema(migrationBuilder);
    }
}
