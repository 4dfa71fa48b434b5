/*
 * Immutable record with one computer's identity, hardware, user and operating system details.
 */
using System;

namespace Torvizo.Shared;

/// <summary>
/// Activation, install date and boot time are nullable, so they can be absent.
/// </summary>
public record PcInventory(
    string Computer, string User, string Manufacturer, string Model, string Serial,
    string Cpu, double RamGb, string Os, string OsVersion, int OsBuild, string OsEdition,
    bool? Activated, DateTimeOffset? InstallDate, DateTimeOffset? BootTime);
