/*
 * Immutable record holding a name, IceNumber, phone, email, and an exercice label with its start
 * and end dates.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

public sealed record NewCompanyRequest(
    string Name,
    string IceNumber,
    string Phone,
    string Email,
    string ExerciceLabel,
    DateTime ExerciceStart,
    DateTime ExerciceEnd);
