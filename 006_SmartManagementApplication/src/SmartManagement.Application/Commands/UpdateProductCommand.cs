/*
 * Declares the product update command: the product id, an optional Etag and the full set of values
 * reused from the create command.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

public sealed record UpdateProductCommand(Guid Id, string? Etag, CreateProductCommand Values);
