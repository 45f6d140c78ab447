/*
 * Holds one registry company as an immutable positional record, with SIC fields defaulting empty.
 */
using System.Text.RegularExpressions;

namespace SiteChecker;

public sealed record RegistryCompany(string Number, string Name, string Status, string Address, string Postcode, string Match, string SicCodes = "", string SectorAssessment = "");
