using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Evvitra.Data.Context.Migrations;

namespace Evvitra.Data.LocalContext.Migrations;

[DbContext(typeof(EvvitraLocalDbContext))]
[Migration("20260830165750_AddDeviceIdentity")]
public partial class AddDeviceIdentity : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) => EvvitraSchema.CreateDeviceIdentity(migrationBuilder);
}
