using Microsoft.EntityFrameworkCore.Migrations;

namespace SmartManagement.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
