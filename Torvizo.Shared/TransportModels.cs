/*
 * Immutable records carry device health data: current status, time-stamped measurement points,
 * problem events, a combined monthly bundle per computer, and report branding.
 */
using System;
using System.Collections.Generic;
namespace Torvizo.Shared;
public record HealthStatus( string DeviceId, HealthSettings Impostazioni, string Livello, List<HealthProblem> Problemi, DateTimeOffset? UltimoRapporto, string Computer );
/// <summary>
/// Cta and Gta default to null, so callers may omit them.
/// </summary>
public record HealthPoint( DateTimeOffset T, float? Ct, float? Ca, float? Gt, float? Cl, float? Rp, Dictionary<string,double> Lib, DateTimeOffset? Cta=null, DateTimeOffset? Gta=null );
public record ProblemEvent( string Codice, string Livello, string Testo, DateTimeOffset Dal, DateTimeOffset? Al, DateTimeOffset? Visto );
/// <summary>
/// Groups one computer's status, latest report, points, problems and commands in a single value.
/// </summary>
public record MonthlyPc( HealthStatus Status, HealthReport Latest, List<HealthPoint> Points, List<ProblemEvent> Problems, List<CommandEntry> Commands );
public record ReportBrand( string LogoSvg, string Footer );
