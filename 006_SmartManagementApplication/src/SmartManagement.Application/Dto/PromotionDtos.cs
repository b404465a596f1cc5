/*
 * An immutable record holds a dated discount rate, optionally scoped to a product, product family
 * or customer family.
 */
using System.ComponentModel.DataAnnotations;

namespace SmartManagement.Application.Dto;

public sealed record PromotionDto(Guid Id, string Name, DateOnly StartDate, DateOnly EndDate, Guid? ProductId, Guid? ProductFamilyId, Guid? CustomerFamilyId, decimal DiscountRate);
