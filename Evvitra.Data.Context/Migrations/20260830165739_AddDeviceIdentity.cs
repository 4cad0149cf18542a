using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Evvitra.Data.Context;

#nullable disable

namespace Evvitra.Data.Context.Migrations
{
    [DbContext(typeof(EvvitraCloudDbContext))]
    [Migration("20260830165739_AddDeviceIdentity")]
    /// <inheritdoc />
    public partial class AddDeviceIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) => EvvitraSchema.CreateDeviceIdentity(migrationBuilder);
    }
}
