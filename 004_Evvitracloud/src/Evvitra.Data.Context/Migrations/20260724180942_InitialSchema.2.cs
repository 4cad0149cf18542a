using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Evvitra.Data.Context.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EvvitraCloudDbContext))]
    [Migration("20260724180942_InitialSchema")]
    public partial class InitialSchema : Migration
    {
    }
}
