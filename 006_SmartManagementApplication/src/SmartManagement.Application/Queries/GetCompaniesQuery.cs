using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Lists every registered company.</summary>
public sealed record GetCompaniesQuery;
