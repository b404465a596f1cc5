using SmartManagement.Application.Commands;
using SmartManagement.Application.Features.Dashboard.Queries;
using SmartManagement.Application.Features.Immobilisations.Queries;
using SmartManagement.Application.Features.Offers.Queries;
using SmartManagement.Application.Features.Purchases.Queries;
using SmartManagement.Application.Features.Sales.Queries;
using SmartManagement.Application.Features.Stock.Queries;
using SmartManagement.Application.Features.Treasury.Queries;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.KnowledgeBase;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

public sealed record NewCompanyRequest(
    string Name,
    string IceNumber,
    string Phone,
    string Email,
    string ExerciceLabel,
    DateTime ExerciceStart,
    DateTime ExerciceEnd);
