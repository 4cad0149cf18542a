/*
 * Undoes the device-identity schema by dropping three tables from the tenants schema, child-like
 * tables first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Evvitra.Data.LocalContext.Migrations;

/// <inheritdoc />
public partial class AddDeviceIdentity : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped before Devices, so any foreign key from here to Devices is gone before that
        // table goes.
        migrationBuilder.DropTable(
            name: "DeviceCredentials",
            schema: "tenants");

        migrationBuilder.DropTable(
            name: "DeviceEnrollments",
            schema: "tenants");

        // Devices goes last.
        migrationBuilder.DropTable(
            name: "Devices",
            schema: "tenants");
    }
}
