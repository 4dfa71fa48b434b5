using System;
using System.Collections.Generic;

namespace Torvizo.Shared;

// =====================================================================
//  Modello del “sei in salute?” di una postazione.
// =====================================================================

// --- aggiornamenti Windows ---------------------------------------------
public record UpdateHealth(
    DateTimeOffset? LastInstalled,   // quando è stato installato l’ultimo aggiornamento
    int? Pending,                    // quanti ne aspettano d’esser messi  (null = non so)
    bool RebootPending,              // serve il riavvio per completarli?
    DateTimeOffset? CheckedAt);      // quando l’agente ha fatto questo controllo

// Programma installato. Nome + eventuale versione/editore.
public record InstalledProgram(
    string Name,
    string? Version = null,
    string? Publisher = null);

// tutto il pacchetto che il PC invia
public record HealthReport(
    int V,
    DateTimeOffset At,
    string Agent,
    PcInventory? Pc,
    HealthTemps? Temps,
    List<DiskHealth>? Disks,
    List<VolumeHealth>? Volumes,
    BatteryHealth? Battery,
    EventSummary? Events,
    SecurityHealth? Security,
    BackupHealth? Backup,
    UpdateHealth? Updates,
    List<InstalledProgram>? Programs);

/// <summary>
/// Per-customer settings. A record built from Cliente alone is active, has GiorniSpento at 7 and
/// has no note.
/// </summary>
public record HealthSettings(
    string Cliente,
    bool Attivo = true,
    int GiorniSpento = 7,
    string? Note = null);

/// <summary>
/// Livello is a plain string, not an enum, so nothing here restricts it to a fixed set of
/// severities. Codice and Testo are free strings too.
/// </summary>
public record HealthProblem(
    string Codice,
    string Livello,
    string Testo);
