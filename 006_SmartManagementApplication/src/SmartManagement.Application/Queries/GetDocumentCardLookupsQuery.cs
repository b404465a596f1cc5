/*
 * Declares a lookup query whose only input is a ThirdType side.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

public sealed record GetDocumentCardLookupsQuery(ThirdType Side);
