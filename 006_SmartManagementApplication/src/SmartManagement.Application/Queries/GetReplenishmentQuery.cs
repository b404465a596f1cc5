/*
 * Declares an empty, parameterless query record for replenishment data.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Queries;

public sealed record GetReplenishmentQuery;
