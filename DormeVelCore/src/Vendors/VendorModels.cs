/*
 * Immutable records describe a vendor week and directory, screenshot bytes with their content
 * type, and submission items and results.
 */
using System;
using System.Collections.Generic;

namespace DormeVel.Core.Vendors;

public sealed record VendorWeek(DateTimeOffset ResetAt, string Status);

public sealed record VendorDirectory(VendorWeek Week, IReadOnlyList<VendorInfo> Vendors);

public sealed record VendorScreenshot(byte[] Data, string ContentType);

/// <summary>
/// Screenshot is nullable, so an item may be submitted without one.
/// </summary>
public sealed record VendorSubmissionItem(VendorItem Item, int? Screenshot);

public sealed record VendorSubmissionResult(long Id, string Status, int Items, int Matched);
