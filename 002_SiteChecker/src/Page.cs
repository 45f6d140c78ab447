/*
 * Pairs a page's URL with its HTML text as a positional record.
 */
namespace SiteChecker;

public sealed record Page(Uri Url, string Html);
