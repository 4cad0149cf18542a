using Microsoft.EntityFrameworkCore.Migrations;

namespace Evvitra.Data.LocalContext.Migrations;

public partial class AddDeviceIdentity : Migration
{
}
