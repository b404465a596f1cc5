/*
 * Carries product import lines, a dry-run flag and an optional stock date.
 */
using System;
using System.Collections.Generic;

namespace SmartManagement.Application.Commands;

public sealed record ImportProductsCommand(
    IReadOnlyList<ProductImportLine> Lines,
    bool DryRun = false,
    DateTime? StockDate = null);
