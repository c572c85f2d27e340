/*
 * Immutable records carrying a machine snapshot, per-process CPU figures and drive health, nested
 * so that HealthInfo holds its drives and MachineInfo holds its top processes.
 */
using System.Collections.Generic;

namespace PrisaVan;

internal sealed record MachineInfo(
	string ComputerName,
	string MacAddress,
	string OsDescription,
	string OsArchitecture,
	string ProcessArchitecture,
	int ProcessorCount,
	long UptimeSeconds,
	ulong TotalMemoryBytes,
	ulong AvailableMemoryBytes,
	double CpuLoadPercent,
	double SystemCpuLoadPercent,
	double AgentCpuLoadPercent,
	IReadOnlyList<ProcessCpuUsage> TopProcesses);

internal sealed record ProcessCpuUsage(
	string Name,
	int ProcessId,
	double CpuLoadPercent);

/// <summary>
/// The size and percentage fields are nullable, so a drive can be listed without figures, for
/// example one whose IsReady is false.
/// </summary>
internal sealed record DriveHealth(
	string Name,
	string DriveType,
	string Format,
	bool IsReady,
	long? TotalBytes,
	long? FreeBytes,
	double? FreePercent);

internal sealed record HealthInfo(
	string Status,
	IReadOnlyList<string> Warnings,
	IReadOnlyList<DriveHealth> Drives);
