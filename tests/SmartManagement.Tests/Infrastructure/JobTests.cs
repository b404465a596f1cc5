using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Tests.Infrastructure;

/// <summary>One job a test, through the handlers and repositories on the in-memory database.</summary>
public class JobTests
{
    [Fact]
    public async Task Company_is_created_with_its_default_warehouse_and_listed()
    {
        var app = await AppHarness.StartAsync();
        var companies = await app.Send<GetCompaniesQuery, IReadOnlyList<CompanyDto>>(new GetCompaniesQuery());
        var company = Assert.Single(companies);
        Assert.Equal("Atlas SARL", company.Name);
        var warehouse = Assert.Single(await app.Send<GetWarehousesQuery, IReadOnlyList<WarehouseDto>>(new GetWarehousesQuery()));
        Assert.True(warehouse.IsDefault);
    }
}
