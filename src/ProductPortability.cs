/*
 * Immutable records that describe a product transfer package: a manifest, product records that
 * each carry a category with names in three languages, and image bytes keyed by string; preview
 * rows pair a product with a result text.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace RetailManager.Desktop;

public sealed record ProductTransferCategory(
    string Id,
    string EnglishName,
    string RussianName,
    string ArabicName,
    string IconKey);

/// <summary>
/// The two alternative names default to null, so positional construction may omit them.
/// </summary>
public sealed record ProductTransferRecord(
    string Name,
    ProductTransferCategory Category,
    decimal Purchase,
    decimal Selling,
    bool Active,
    string ImageEntry,
    string? AlternativeName1 = null,
    string? AlternativeName2 = null);

public sealed record ProductTransferManifest(
    string Format,
    int FormatVersion,
    string Application,
    DateTime ExportedAt,
    int ProductCount);

/// <summary>
/// Products and Images are typed as read-only interfaces, so consumers cannot add or remove entries
/// through them.
/// </summary>
public sealed record ProductTransferPackage(
    ProductTransferManifest Manifest,
    IReadOnlyList<ProductTransferRecord> Products,
    IReadOnlyDictionary<string, byte[]> Images);

public sealed record ProductImportPreviewRow(ProductTransferRecord Product, string Result);
