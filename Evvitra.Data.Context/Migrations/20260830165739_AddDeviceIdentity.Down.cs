/*
 * Undoes the AddDeviceIdentity migration by dropping three tables from the tenants schema;
 * DropTable keeps no rows, so rolling back discards everything stored in them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Evvitra.Data.Context.Migrations
{
    /// <inheritdoc />
    public partial class AddDeviceIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "device_credentials",
                schema: "tenants");

            migrationBuilder.DropTable(
                name: "device_enrollments",
                schema: "tenants");

            // The devices table is dropped last, after the credential and enrollment tables.
            migrationBuilder.DropTable(
                name: "devices",
                schema: "tenants");
        }
    }
}
